using ObraBex.Core.IO;
using ObraBex.Core.Models;
using ObraBex.Core.Services;

namespace ObraBex.Content;

/// <summary>What is on disk, as far as planning is concerned.</summary>
/// <param name="Sha256">
/// Only ever populated when the file is verified against the disk rather
/// than just stat'ed; <see langword="null" /> on the common, incremental
/// path.
/// </param>
public readonly record struct ProbedFile(
    bool Exists,
    long Size,
    FileHash? Sha256)
{
    /// <summary>The probe for a path absent from disk.</summary>
    public static ProbedFile Missing => new(false, 0L, null);
}

/// <summary>
/// The decision at the heart of the launcher.
/// </summary>
/// <remarks>
/// Given what we said we installed last time, what is on disk now, and what
/// the manifest says it should be, classify every file. A path whose
/// recorded hash differs from the manifest was laid down for another
/// version and is replaced. Otherwise a no-op check costs one stat per file:
/// a file that is present but at the wrong size is damaged. The check that
/// stat cannot make, a same size file whose bytes differ, is full
/// verification, which compares the hash read from disk.
///
/// The planner is pure: it touches no I/O. The orchestrator probes the disk
/// and hands the result in, which keeps every branch of this logic testable
/// without a filesystem. None of the removals it plans are applied here.
/// </remarks>
public static class ContentPlanner
{
    public static ContentSyncPlan Plan(
        ContentManifest manifest,
        ContentState? previous,
        IReadOnlyDictionary<string, ProbedFile> disk,
        bool fullVerification)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(disk);

        var installed = previous ?? ContentState.Empty;
        var changes = new List<ManagedFileChange>();
        // This uses the same ordinal, case-insensitive comparison as ContentState.Find, so a path
        // that differs only in case is neither re-added nor treated as an orphan.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in manifest.Files)
        {
            var container = file.Path.Value;
            seen.Add(container);

            var probe = disk.TryGetValue(container, out var found)
                ? found
                : ProbedFile.Missing;
            // A path absent from the previous state gets a null entry, which skips the replace
            // check and falls through to the size or hash check.
            var action = Decide(file, installed.Find(container), probe,
                fullVerification);

            if (action is not ManagedFileAction.None)
            {
                changes.Add(new ManagedFileChange(action, file, container));
            }
        }

        // Anything the last install laid down that this manifest no longer
        // lists.
        foreach (var previously in installed.Files)
        {
            if (seen.Contains(previously.Path))
            {
                continue;
            }

            // An orphan is planned for removal when it has no probe at all or when its probe says
            // it exists. Only a probe that reports it absent skips it, because there is nothing
            // left to remove.
            if (!disk.TryGetValue(previously.Path, out var probe)
                || probe.Exists)
            {
                changes.Add(new ManagedFileChange(
                    ManagedFileAction.RemoveOrphan, null, previously.Path));
            }
        }

        // Only actions that need the manifest file's bytes are counted. Orphans carry no file and
        // add nothing. For example, one 10-byte download plus one 5-byte quarantine gives 15.
        var bytes = changes
            .Where(c => c.Action is ManagedFileAction.Download
                or ManagedFileAction.Replace
                or ManagedFileAction.Quarantine)
            .Sum(c => c.File?.SizeInBytes ?? 0);

        return new ContentSyncPlan(changes, bytes);
    }

    private static ManagedFileAction Decide(
        ManagedFile file,
        ContentStateFile? installed,
        ProbedFile probe,
        bool fullVerification)
    {
        // A missing file is downloaded whatever the recorded state or verification mode says.
        if (!probe.Exists)
        {
            return ManagedFileAction.Download;
        }

        // The last install laid down a different version of this path.
        if (installed is not null
            && !string.Equals(installed.Sha256, file.Hash.Value,
                StringComparison.OrdinalIgnoreCase))
        {
            return ManagedFileAction.Replace;
        }

        if (fullVerification)
        {
            // A probe with no hash counts as a mismatch. Full verification therefore needs the
            // orchestrator to hash every present file, or all of them will be quarantined.
            return probe.Sha256 is { } actual && actual.Matches(file.Hash)
                ? ManagedFileAction.None
                : ManagedFileAction.Quarantine;
        }

        // The incremental trust: without verification only the size is
        // checked, at stat cost.
        if (probe.Size != file.SizeInBytes)
        {
            return ManagedFileAction.Quarantine;
        }

        return ManagedFileAction.None;
    }

    /// <summary>
    /// The state produced by fully applying <paramref name="manifest"/>.
    /// </summary>
    public static ContentState StateAfter(
        ContentManifest manifest, DateTimeOffset appliedUtc)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // The recorded files follow the manifest exactly, so anything not listed drops out of the
        // next plan's orphan scan.
        return new ContentState(
            appliedUtc,
            manifest.GeneratedUtc,
            manifest.Files.Select(f => new ContentStateFile(
                    f.Path.Value,
                    f.Hash.Value,
                    f.SizeInBytes,
                    f.Version))
                .ToArray());
    }
}
