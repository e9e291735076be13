/*
 * Declares fetching the pack's content manifest from a URL and reading the installed content's
 * timestamp. It also declares syncing a manifest, optionally with full verification, which returns
 * a plan.
 */
using ObraBex.Core.Models;

namespace ObraBex.Core.Services;

/// <summary>The pack's signed content manifest and the files it lists.</summary>
public interface IManifestService
{
    Task<ContentManifest> FetchAsync(Uri manifestUrl, CancellationToken cancellationToken = default);

    Task<DateTimeOffset?> GetInstalledContentTimestampAsync(CancellationToken cancellationToken = default);

    Task<ContentSyncPlan> SyncAsync(
        ContentManifest manifest,
        bool fullVerification,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
