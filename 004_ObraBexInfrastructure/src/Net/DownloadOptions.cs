namespace ObraBex.Infrastructure.Net;

/// <summary>
/// Tunes how <see cref="AssetDownloader"/> fetches files.
/// Bound from the <c>Downloads</c> configuration section.
/// </summary>
public sealed class DownloadOptions
{
    /// <summary>The configuration section these options read from.</summary>
    public const string SectionName = "Downloads";

    /// <summary>
    /// Maximum number of files downloaded in parallel.
    /// </summary>
    public int MaxConcurrency { get; set; } = 8;

    /// <summary>Attempts per file before the download gives up on it.</summary>
    public int MaxAttempts { get; set; } = 3;

    /// <summary>
    /// How long a file transfer may go without delivering a byte before it
    /// is treated as stalled. A connection that stops sending without
    /// closing would otherwise hang an update forever.
    /// </summary>
    public TimeSpan StallTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Times a single file may be re-requested starting where its partial
    /// file ends, without counting against <see cref="MaxAttempts"/>.
    /// </summary>
    public int MaxResumes { get; set; } = 20;

    /// <summary>Pause between retries of a single file.</summary>
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Longest wait a server's <c>Retry-After</c> header may impose before
    /// the next attempt; longer is treated as an outage of its own.
    /// </summary>
    public TimeSpan MaxRetryAfter { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Consecutive file failures tolerated before the whole update is
    /// abandoned as a lost connection.
    /// </summary>
    public int ConnectivityFailureLimit { get; set; } = 12;

    /// <summary>
    /// Largest file that may be fetched when the server reports no length.
    /// Keeps a misbehaving response from filling the disk.
    /// </summary>
    public long MaxUnknownSizeBytes { get; set; } = 256L * 1024 * 1024;

    /// <summary>
    /// Extra room, in bytes, required beyond the files' own size before a
    /// download is allowed to start.
    /// </summary>
    public long DiskSpaceMarginBytes { get; set; } = 64L * 1024 * 1024;

    /// <summary>
    /// Upper bound between two progress reports. Per-chunk reporting would
    /// flood the UI thread.
    /// </summary>
    public TimeSpan ProgressInterval { get; set; } = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// Window over which <see cref="Core.Models.DownloadProgress.BytesPerSecond"/>
    /// is measured — a moving average, because instantaneous transfer rate
    /// jitters far more than a human can read.
    /// </summary>
    public TimeSpan RateWindow { get; set; } = TimeSpan.FromSeconds(3);
}
