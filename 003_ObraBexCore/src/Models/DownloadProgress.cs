namespace ObraBex.Core.Models;

/// <summary>A snapshot of one download or verification operation.</summary>
/// <param name="Operation">What the operation is, e.g. "Installing Minecraft".</param>
/// <param name="CurrentFile">The file in flight, or null.</param>
/// <param name="CompletedBytes">Bytes done so far.</param>
/// <param name="TotalBytes">Bytes expected in all.</param>
/// <param name="FilesCompleted">Files done so far.</param>
/// <param name="FilesTotal">Files in the operation.</param>
/// <param name="BytesPerSecond">The moving transfer rate.</param>
/// <param name="IsVerification">True when files already present are being checked, not fetched.</param>
public sealed record DownloadProgress(
    string Operation,
    string? CurrentFile,
    long CompletedBytes,
    long TotalBytes,
    int FilesCompleted,
    int FilesTotal,
    double BytesPerSecond,
    bool IsVerification = false);
