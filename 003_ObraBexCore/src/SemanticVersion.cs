/*
 * Parses and orders SemVer-style version strings. TryParse first cuts build metadata off at the
 * first '+', then a prerelease off at the first '-', and then requires exactly three numeric
 * parts; Parse wraps it and throws FormatException. CompareTo drives Equals and the ==, !=, <= and
 * >= operators, so two versions that differ only in build metadata are equal and hash alike.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace ObraBex.Core;

/// <summary>
/// A <c>major.minor.patch[-prerelease][+build]</c> version, ordered as SemVer orders versions: a
/// prerelease sorts below its release and build metadata plays no part in ordering or equality.
/// </summary>
public sealed class SemanticVersion : IComparable<SemanticVersion>, IEquatable<SemanticVersion>
{
    /// <summary>
    /// Private, so TryParse is the only way an instance is made and every instance has passed its
    /// checks.
    /// </summary>
    private SemanticVersion(int major, int minor, int patch, string? prerelease, string? build)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        Prerelease = prerelease;
        Build = build;
    }

    public int Major { get; }

    public int Minor { get; }

    public int Patch { get; }

    /// <summary>The dot-separated prerelease identifiers, or null for a release.</summary>
    public string? Prerelease { get; }

    /// <summary>Build metadata, kept for display only.</summary>
    public string? Build { get; }

    /// <summary>Parses a version, returning false for anything that is not one.</summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out SemanticVersion? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var rest = text.Trim();
        string? build = null;
        // Build is cut first, so a '-' inside build metadata is never read as a prerelease:
        // "1.0.0+x-y" gives build "x-y" and no prerelease.
        var plus = rest.IndexOf('+');
        if (plus >= 0)
        {
            build = rest[(plus + 1)..];
            rest = rest[..plus];
            // Build identifiers may have leading zeros, so numericRule is off here.
            if (!AreIdentifiers(build, numericRule: false))
            {
                return false;
            }
        }

        string? prerelease = null;
        // Only the first '-' splits; later dashes stay in the prerelease, so "1.2.3-rc-1" gives
        // prerelease "rc-1".
        var dash = rest.IndexOf('-');
        if (dash >= 0)
        {
            prerelease = rest[(dash + 1)..];
            rest = rest[..dash];
            if (!AreIdentifiers(prerelease, numericRule: true))
            {
                return false;
            }
        }

        var parts = rest.Split('.');
        if (parts.Length != 3
            || !TryParseNumber(parts[0], out var major)
            || !TryParseNumber(parts[1], out var minor)
            || !TryParseNumber(parts[2], out var patch))
        {
            return false;
        }

        version = new SemanticVersion(major, minor, patch, prerelease, build);
        return true;
    }

    /// <summary>Parses a version, throwing <see cref="FormatException"/> when it is not one.</summary>
    public static SemanticVersion Parse(string text) =>
        TryParse(text, out var version)
            ? version
            : throw new FormatException($"'{text}' is not a valid version (major.minor.patch expected).");

    /// <summary>
    /// NumberStyles.None rejects signs and spaces, and a part past int.MaxValue makes int.TryParse
    /// return false, so it is refused.
    /// </summary>
    private static bool TryParseNumber(string part, out int value)
    {
        value = 0;
        // Digits only, and no leading zero except for zero itself.
        return part.Length > 0
            && part.All(char.IsAsciiDigit)
            && (part.Length == 1 || part[0] != '0')
            && int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// An empty identifier fails, as in "1.0.0-rc..1" or a trailing "-". The numeric rule refuses
    /// "01" only when the identifier is all digits, so "0a" passes.
    /// </summary>
    private static bool AreIdentifiers(string text, bool numericRule)
    {
        foreach (var identifier in text.Split('.'))
        {
            if (identifier.Length == 0 || !identifier.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            {
                return false;
            }

            if (numericRule && identifier.Length > 1 && identifier[0] == '0' && identifier.All(char.IsAsciiDigit))
            {
                return false;
            }
        }

        return true;
    }

    public int CompareTo(SemanticVersion? other)
    {
        // Any version sorts above null.
        if (other is null)
        {
            return 1;
        }

        var result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Patch.CompareTo(other.Patch);
        if (result != 0)
        {
            return result;
        }

        // When both are releases the expression gives 1 - 1 = 0, so they are equal.
        if (Prerelease is null || other.Prerelease is null)
        {
            // A release sorts above any of its prereleases.
            return (Prerelease is null ? 1 : 0) - (other.Prerelease is null ? 1 : 0);
        }

        // Identifiers are compared pair by pair: "rc.2" < "rc.10" numerically, and "alpha.1" <
        // "alpha.beta" because numeric sorts first. When every shared pair is equal, the shorter
        // list wins, so "alpha" < "alpha.1".
        var left = Prerelease.Split('.');
        var right = other.Prerelease.Split('.');
        for (var i = 0; i < Math.Min(left.Length, right.Length); i++)
        {
            var leftNumeric = long.TryParse(left[i], NumberStyles.None, CultureInfo.InvariantCulture, out var leftNumber);
            var rightNumeric = long.TryParse(right[i], NumberStyles.None, CultureInfo.InvariantCulture, out var rightNumber);
            result = (leftNumeric, rightNumeric) switch
            {
                (true, true) => leftNumber.CompareTo(rightNumber),
                // Numeric identifiers sort below alphanumeric ones.
                (true, false) => -1,
                (false, true) => 1,
                _ => string.CompareOrdinal(left[i], right[i]),
            };
            if (result != 0)
            {
                // Math.Sign turns an ordinal string difference such as 5 into 1, so callers always
                // see -1, 0 or 1.
                return Math.Sign(result);
            }
        }

        return left.Length.CompareTo(right.Length);
    }

    /// <summary>
    /// Equality is ordering equality, so Build never takes part.
    /// </summary>
    public bool Equals(SemanticVersion? other) => other is not null && CompareTo(other) == 0;

    public override bool Equals(object? obj) => obj is SemanticVersion other && Equals(other);

    /// <summary>
    /// Build is left out of the hash so that versions Equals treats as equal hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch, Prerelease);

    /// <summary>The canonical text: <c>1.2.3</c>, <c>1.2.3-rc.1</c> or <c>1.2.3-rc.1+build</c>.</summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}")
        + (Prerelease is null ? string.Empty : "-" + Prerelease)
        + (Build is null ? string.Empty : "+" + Build);

    public static bool operator ==(SemanticVersion? left, SemanticVersion? right) =>
        left is null ? right is null : left.Equals(right);

    public static bool operator !=(SemanticVersion? left, SemanticVersion? right) => !(left == right);

    public static bool operator <=(SemanticVersion? left, SemanticVersion? right) => Compare(left, right) <= 0;

    public static bool operator >=(SemanticVersion? left, SemanticVersion? right) => Compare(left, right) >= 0;

    /// <summary>
    /// Null sorts below any version, and two nulls compare equal.
    /// </summary>
    private static int Compare(SemanticVersion? left, SemanticVersion? right) =>
        left is null ? (right is null ? 0 : -1) : left.CompareTo(right);
}
