using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace ObraBex.Minecraft.Installation;

/// <summary>
/// A Maven artifact reference — <c>group:artifact:version[:classifier][@extension]</c>.
/// <para>
/// Minecraft library names are Maven coordinates, and the same value decides two different
/// things: where the file comes from (a repository URL) and where it is kept (a directory
/// path). Deriving one from the other is how this file stays dumb about specific libraries
/// while still knowing that <c>org.lwjgl.lwjgl:lwjgl:3.3.3:natives-linux</c> is
/// <c>org/lwjgl/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3-natives-linux.jar</c>.
/// </para>
/// </summary>
public sealed record MavenCoordinate(
    string Group,
    string Artifact,
    string Version,
    string? Classifier,
    string Extension)
{
    /// <summary>The classifier prefix that marks a native-library archive.</summary>
    public const string NativesClassifierPrefix = "natives-";

    /// <summary>
    /// True when this artifact carries compiled native code for a particular platform.
    /// </summary>
    public bool IsNatives => Classifier is not null
        && Classifier.StartsWith(NativesClassifierPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The architecture a natives classifier targets, or null for an ordinary artifact.
    /// <para>
    /// LWJGL ships one classifier per architecture (<c>natives-linux-arm64</c>) as well as
    /// the older single-architecture form (<c>natives-linux</c>, which means x86_64).
    /// </para>
    /// </summary>
    public string? NativesArchitecture
    {
        get
        {
            if (!IsNatives)
            {
                return null;
            }

            // IsNatives guarantees a classifier. The prefix test ignores case, so slicing by the
            // prefix length also works for "NATIVES-linux".
            string suffix = Classifier![NativesClassifierPrefix.Length..];
            // Only the first dash after the prefix separates OS from architecture.
            // "natives-linux-arm64" gives the suffix "linux-arm64" and the architecture "arm64".
            int dash = suffix.IndexOf('-', StringComparison.Ordinal);

            // "natives-linux" with no arch suffix is the original common case: x86_64.
            if (dash < 0)
            {
                // This applies to any classifier without an architecture suffix, whatever its OS
                // part, so "natives-windows" is also treated as x86_64.
                return "x86_64";
            }

            string arch = suffix[(dash + 1)..];

            // Normalize architecture spellings to the canonical set
            // (x86_64 | arm64 | x86 | arm32).
            return arch.ToLowerInvariant() switch
            {
                "x86" or "i386" => "x86",
                "arm64" or "aarch64" => "arm64",
                "arm" or "arm32" => "arm32",
                "x64" or "amd64" or "x86_64" => "x86_64",
                _ => arch,
            };
        }
    }

    /// <summary>
    /// The artifact identity without its version: <c>group:artifact[:classifier]</c>. Two
    /// coordinates with the same key are the same library at different versions.
    /// </summary>
    public string Key => Classifier is null
        ? $"{Group}:{Artifact}"
        : $"{Group}:{Artifact}:{Classifier}";

    /// <summary>
    /// Parses <c>group:artifact:version[:classifier][@extension]</c>. The extension defaults
    /// to <c>jar</c>.
    /// </summary>
    public static bool TryParse(string? value, [NotNullWhen(true)] out MavenCoordinate? coordinate)
    {
        coordinate = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string coordinatePart = value.Trim();
        string extension = "jar";

        // Everything after the last '@' is the extension, so "g:a:1@zip" gives "zip". A trailing
        // '@' leaves an empty extension and is rejected.
        int at = coordinatePart.LastIndexOf('@');
        if (at >= 0)
        {
            extension = coordinatePart[(at + 1)..];
            coordinatePart = coordinatePart[..at];
            if (extension.Length == 0)
            {
                return false;
            }
        }

        // Exactly three or four non-blank segments are accepted, so "g:a", "g:a:1:c:d" and "g::1"
        // all fail. Only the whole string is trimmed; spaces inside a segment survive into the
        // path.
        string[] segments = coordinatePart.Split(':');
        if (segments.Length is < 3 or > 4 || segments.Any(string.IsNullOrWhiteSpace))
        {
            return false;
        }

        coordinate = new MavenCoordinate(
            Group: segments[0],
            Artifact: segments[1],
            Version: segments[2],
            Classifier: segments.Length == 4 ? segments[3] : null,
            Extension: extension);
        return true;
    }

    /// <summary>Parses a coordinate, throwing rather than returning a flag.</summary>
    public static MavenCoordinate Parse(string value) =>
        TryParse(value, out MavenCoordinate? coordinate)
            ? coordinate
            : throw new FormatException($"'{value}' is not a valid Maven coordinate.");

    /// <summary>
    /// The on-disk (and in-URL) repository path: each Maven component becomes a directory,
    /// the file is named <c>artifact-version[-classifier].extension</c>.
    /// </summary>
    public string ToPath()
    {
        StringBuilder path = new();
        // Only the group's dots become directories; dots in the artifact and version stay.
        // "org.lwjgl:lwjgl:3.3.3" becomes "org/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3.jar".
        path.Append(Group.Replace('.', '/'))
            .Append('/').Append(Artifact)
            .Append('/').Append(Version)
            .Append('/').Append(Artifact)
            .Append('-').Append(Version);

        if (Classifier is not null)
        {
            path.Append('-').Append(Classifier);
        }

        // The extension is used as parsed and is checked only for being non-empty; the path's
        // safety is judged later by SafeRelativePath.
        return path.Append('.').Append(Extension).ToString();
    }

    /// <summary>The canonical textual form, parseable by <see cref="Parse"/>.</summary>
    public override string ToString() => Classifier is null
        ? $"{Group}:{Artifact}:{Version}"
        : $"{Group}:{Artifact}:{Version}:{Classifier}";
}
