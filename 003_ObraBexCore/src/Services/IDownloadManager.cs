using ObraBex.Core.Models;

namespace ObraBex.Core.Services;

/// <summary>Fetches files into place, verified.</summary>
public interface IDownloadManager
{
    /// <summary>One result per request, in request order.</summary>
    Task<IReadOnlyList<DownloadResult>> DownloadAsync(
        IReadOnlyList<DownloadRequest> requests,
        string operation,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
