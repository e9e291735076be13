namespace ObraBex.Infrastructure.Net;

/// <summary>
/// A transfer delivered no byte within <see cref="DownloadOptions.StallTimeout"/>. It counts as a
/// connectivity failure, and a transfer that made progress before stalling resumes.
/// </summary>
public sealed class DownloadStalledException : IOException
{
    public DownloadStalledException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
