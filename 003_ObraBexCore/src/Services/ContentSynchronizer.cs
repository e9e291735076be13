using ObraBex.Core.IO;
using ObraBex.Core.Models;

namespace ObraBex.Core.Services;
/// <summary>Why the launcher decided to touch (or keep, or quarantine) a file — useful both
/// for showing progress and for tests.</summary>
public sealed record ManagedFileChange(ManagedFileAction Action, ManagedFile File, string RelativePath);

/// <summary>What one synchronisation pass intends to do, before it does it (so the player can
/// be told "downloading 312 MB" rather than the launcher just going quiet).</summary>
public sealed record ContentSyncPlan(IReadOnlyList<ManagedFileChange> Changes, long TotalDownloadBytes)
{
    /// <summary>
    /// True for any change, not just downloads.
    /// </summary>
    public bool HasWork => Changes.Count > 0;
    /// <summary>
    /// Only the three actions that fetch the file count here; removing an orphan can
    /// still make HasWork true while this sequence is empty.
    /// </summary>
    public IEnumerable<ManagedFileChange> Downloads =>
        Changes.Where(c => c.Action is ManagedFileAction.Download or ManagedFileAction.Replace or ManagedFileAction.Quarantine);
}
