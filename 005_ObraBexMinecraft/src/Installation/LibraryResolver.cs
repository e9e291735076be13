using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ObraBex.Core.IO;
using ObraBex.Minecraft.Meta;
using ObraBex.Minecraft.Rules;

namespace ObraBex.Minecraft.Installation;

/// <summary>
/// One library after rule filtering and path resolution — everything needed to download it
/// and to put it on the classpath or unpack it, with nothing left to interpret.
/// </summary>
public sealed record ResolvedLibrary(
    MavenCoordinate Coordinate,
    SafeRelativePath Path,
    Uri Url,
    FileHash? Hash,
    long Size)
{
    /// <summary>Whether this is a natives archive.</summary>
    public bool IsNatives => Coordinate.IsNatives;
}

/// <summary>
/// A library that was considered and excluded, kept so that the reason a launch looks
/// wrong is visible rather than silent.
/// </summary>
public sealed record SkippedLibrary(string Name, string Reason);

/// <summary>
/// The outcome of resolving a version's libraries for one environment.
/// </summary>
/// <param name="Libraries">Everything that applies, in the order it was declared.</param>
/// <param name="NativesToExtract">The platform-suited natives archives — the subset that
/// need unpacking before launch.</param>
/// <param name="Skipped">Libraries excluded because of rejected metadata, with
/// reasons.</param>
public sealed record LibraryResolution(
    IReadOnlyList<ResolvedLibrary> Libraries,
    IReadOnlyList<ResolvedLibrary> NativesToExtract,
    IReadOnlyList<SkippedLibrary> Skipped)
{
    /// <summary>The libraries that belong on the classpath — every resolved library.</summary>
    public IEnumerable<ResolvedLibrary> Classpath => Libraries;

    /// <summary>All natives archives, including those for architectures this machine does not use.</summary>
    public IEnumerable<ResolvedLibrary> Natives => Libraries.Where(l => l.IsNatives);
}

/// <summary>
/// Turns a version's library list into concrete, safe download targets for one environment.
/// <para>
/// This is deliberately separate from <see cref="RuleEvaluator"/>: that class answers yes
/// or no, this class produces the actual paths — and rejects the metadata rather than
/// trusting it, because those paths are written under the instance directory and a name
/// this file did not anticipate must not be able to escape it.
/// </para>
/// <para>
/// Nothing here touches the network or the filesystem.
/// </para>
/// </summary>
public static class LibraryResolver
{
    /// <summary>
    /// Resolves every library that applies in <paramref name="environment"/>.
    /// </summary>
    public static LibraryResolution Resolve(VersionMetadata metadata, LaunchEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(environment);

        List<ResolvedLibrary> libraries = [];
        List<SkippedLibrary> skipped = [];
        HashSet<string> seenKeys = new(StringComparer.OrdinalIgnoreCase);

        foreach (Library library in metadata.Libraries)
        {
            // Rule filtering runs before parsing and the duplicate check, so a library meant for
            // another platform is dropped without a skip entry. A disallowed earlier declaration
            // therefore cannot shadow an allowed later one with the same key.
            if (!RuleEvaluator.Allows(library.Rules, environment))
            {
                continue;
            }

            if (!MavenCoordinate.TryParse(library.Name, out MavenCoordinate? coordinate))
            {
                skipped.Add(new SkippedLibrary(library.Name, "not a valid Maven coordinate"));
                continue;
            }

            // The same library may be declared more than once; the first declaration wins.
            if (!seenKeys.Add(coordinate.Key))
            {
                // The key leaves out the version and is compared case-insensitively, so "a:b:1"
                // followed by "A:B:2" keeps only the first. Because duplicates are dropped before
                // path checks, a later unsafe duplicate is never reported as skipped.
                continue;
            }

            if (!TryResolve(library, coordinate, out ResolvedLibrary? resolved, out string reason))
            {
                skipped.Add(new SkippedLibrary(library.Name, reason));
                continue;
            }

            libraries.Add(resolved);
        }

        // The native libraries chosen for this machine are matched only on the normalized
        // architecture, compared case-insensitively with environment.OsArch. The operating-system
        // part of the classifier plays no part here, so OS filtering depends on the rules. An
        // unrecognized architecture spelling only matches an identical OsArch.
        List<ResolvedLibrary> natives = libraries
            .Where(l => l.IsNatives
                && string.Equals(l.Coordinate.NativesArchitecture, environment.OsArch,
                    StringComparison.OrdinalIgnoreCase))
            .ToList();

        return new LibraryResolution(libraries, natives, skipped);
    }

    private static bool TryResolve(
        Library library,
        MavenCoordinate coordinate,
        [NotNullWhen(true)] out ResolvedLibrary? resolved,
        out string reason)
    {
        resolved = null;

        DownloadEntry? artifact = library.Downloads?.Artifact;

        // The relative path is the artifact's own "path" when the metadata gives one,
        // otherwise the Maven-derived path. Either way it is validated before use.
        string relativePath = artifact?.Path ?? coordinate.ToPath();
        // An explicit artifact path gets the same validation as a derived one, so metadata cannot
        // point outside the instance directory either way.
        if (!SafeRelativePath.TryCreate(relativePath, out SafeRelativePath? safePath, out string? pathError))
        {
            reason = $"unsafe path '{relativePath}': {pathError}";
            return false;
        }

        // The download URL comes from two places in decreasing order of authority:
        // an explicit artifact URL, or a repository base plus the Maven path.
        Uri? url = artifact?.Url;
        if (url is null && library.Url is not null)
        {
            string baseUrl = library.Url.ToString();
            if (!baseUrl.EndsWith('/'))
            {
                baseUrl += "/";
            }

            // The composed URL always uses the Maven-derived path, even when the artifact declares
            // a different "path".
            if (!Uri.TryCreate(new Uri(baseUrl), coordinate.ToPath(), out Uri? composed))
            {
                reason = $"could not build a download URL from base '{library.Url}'";
                return false;
            }

            url = composed;
        }

        if (url is null)
        {
            reason = "no download URL and no Maven repository base";
            return false;
        }

        string? sha1 = artifact?.Sha1 ?? library.Sha1;
        // A missing or malformed SHA-1 yields a null hash, not a skip. The artifact's checksum
        // takes precedence over the library-level one.
        FileHash? hash = FileHash.TryParse(HashAlgorithmKind.Sha1, sha1, out FileHash parsed) ? parsed : null;

        // Size is 0 when neither the artifact nor the library gives one.
        resolved = new ResolvedLibrary(
            Coordinate: coordinate,
            Path: safePath,
            Url: url,
            Hash: hash,
            Size: artifact?.Size ?? library.Size ?? 0);

        reason = string.Empty;
        return true;
    }
}
