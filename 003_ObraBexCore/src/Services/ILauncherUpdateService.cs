/*
 * Declares the launcher's self-update: the current version and a staging directory, checking for a
 * release, staging it with progress, finding a staged one, marking a version failed and discarding
 * what is staged.
 */
using ObraBex.Core.Models;

namespace ObraBex.Core.Services;

/// <summary>The launcher's own updates.</summary>
public interface ILauncherUpdateService
{
    SemanticVersion CurrentVersion { get; }

    string StagingDirectory { get; }

    Task<LauncherUpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default);

    Task<StagedUpdate> StageAsync(
        LauncherUpdateInfo update,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<StagedUpdate?> FindStagedAsync(CancellationToken cancellationToken = default);

    Task MarkFailedAsync(SemanticVersion version, CancellationToken cancellationToken = default);

    void DiscardStaged();
}
