using System.Text.RegularExpressions;
using ObraBex.Minecraft.Meta;

namespace ObraBex.Minecraft.Rules;

/// <summary>
/// Evaluates Mojang's OS/feature rules (<see cref="Rule"/>) against a <see cref="LaunchEnvironment"/>.
/// </summary>
public static class RuleEvaluator
{
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// No rules means allowed; otherwise each matching rule either allows or disallows, and the last answer stands. When no
    /// rule matches, the answer is disallowed.
    /// </summary>
    public static bool Allows(IReadOnlyList<Rule>? rules, LaunchEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        if (rules is null || rules.Count is 0)
        {
            return true;
        }

        // Starting from false means a list whose rules all miss denies; a lone "allow osx" rule
        // gives false on Windows.
        var allowed = false;
        foreach (var rule in rules)
        {
            // Non-matching rules leave the answer untouched, so order matters: an unconditional
            // allow followed by "disallow osx" is false on macOS and true elsewhere.
            if (Matches(rule, environment))
            {
                allowed = rule.IsAllow;
            }
        }

        return allowed;
    }

    /// <summary>
    /// One rule against the environment: its OS conditions and its feature flags must all match.
    /// </summary>
    public static bool Matches(Rule rule, LaunchEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(environment);

        return MatchesOs(rule.Os, environment) && MatchesFeatures(rule.Features, environment);
    }

    private static bool MatchesOs(OsRule? os, LaunchEnvironment environment)
    {
        if (os is null)
        {
            return true;
        }

        // A missing name or arch matches any host, and the comparison ignores case.
        if (os.Name is not null && !string.Equals(os.Name, environment.OsName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (os.Arch is not null && !string.Equals(os.Arch, environment.OsArch, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // When both the regex and the range are present, both must match.
        if (os.Version is not null && !MatchesLegacyVersionPattern(os.Version, environment.OsVersion))
        {
            return false;
        }

        return MatchesVersionRange(os.VersionRange, environment.OsVersion);
    }

    // Older manifests carry a regex matched against the OS version string, for example "^10\\.".
    private static bool MatchesLegacyVersionPattern(string pattern, Version osVersion)
    {
        try
        {
            // Version.ToString prints only the defined parts, so Version(10, 0, 19045) is tested
            // as "10.0.19045".
            return Regex.IsMatch(osVersion.ToString(), pattern, RegexOptions.CultureInvariant, RegexTimeout);
        }
        catch (RegexMatchTimeoutException)
        {
            // Never-hang guarantee: an adversarial manifest regex can never stall evaluation.
            return false;
        }
        catch (ArgumentException)
        {
            // A malformed manifest pattern means the rule does not match rather than crashing the pipeline.
            return false;
        }
    }

    private static bool MatchesVersionRange(VersionRange? range, Version osVersion)
    {
        if (range is null)
        {
            return true;
        }

        // Min is inclusive. A Min that does not parse is ignored rather than failing the rule.
        if (range.Min is not null && TryParseVersion(range.Min, out var min) && Compare(osVersion, min) < 0)
        {
            return false;
        }

        // Max is exclusive: with Max "11.0", 10.0.19045 matches but 11.0.22000 does not. An
        // unparsable Max is ignored.
        return range.Max is null || !TryParseVersion(range.Max, out var max) || Compare(osVersion, max) < 0;
    }

    private static int Compare(Version left, Version right)
    {
        // Pad so "10.0" and "10.0.0" compare equal, exactly what people mean when they compare operating-system versions.
        var result = left.Major.CompareTo(right.Major);
        if (result != 0)
        {
            return result;
        }

        result = left.Minor.CompareTo(right.Minor);
        if (result != 0)
        {
            return result;
        }

        // An undefined Build or Revision is -1; without clamping to 0, 10.0 would sort before
        // 10.0.0.
        result = Math.Max(left.Build, 0).CompareTo(Math.Max(right.Build, 0));

        return result is not 0 ? result : Math.Max(left.Revision, 0).CompareTo(Math.Max(right.Revision, 0));
    }

    private static bool TryParseVersion(string value, out Version version)
        => Version.TryParse(value, out version!);

    private static bool MatchesFeatures(IReadOnlyDictionary<string, bool>? required, LaunchEnvironment environment)
    {
        if (required is null || required.Count is 0)
        {
            return true;
        }

        // An expected false is met by an absent flag, so {"x": false} matches an environment with
        // no features.
        foreach (var (feature, expected) in required)
        {
            // A flag that is not set counts as false.
            if ((environment.Features.TryGetValue(feature, out var actual) && actual) != expected)
            {
                return false;
            }
        }

        return true;
    }
}
