using ObraBex.Core.Models;

namespace ObraBex.Core.Services;

/// <summary>A verified launcher release offered by the update feed.</summary>
public sealed record LauncherUpdateInfo(
    SemanticVersion Version,
    IReadOnlyList<LauncherUpdateFile> Files,
    string? ReleaseNotes,
    DateTimeOffset PublishedUtc);

/// <summary>A release downloaded, verified and waiting in <paramref name="Directory"/>.</summary>
public sealed record StagedUpdate(LauncherUpdateInfo Update, string Directory);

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
