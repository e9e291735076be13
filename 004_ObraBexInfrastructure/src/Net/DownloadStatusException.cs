/*
 * An HttpRequestException that also keeps the reason phrase and an optional Retry-After delay,
 * which DownloadFailure.FromStatus uses for its messages and retry timing.
 */
using System.Net;

namespace ObraBex.Infrastructure.Net;

sealed class DownloadStatusException(
    HttpStatusCode statusCode,
    string reasonPhrase,
    TimeSpan? retryAfter)
    : HttpRequestException($"HTTP {(int)statusCode} {reasonPhrase}", inner: null, statusCode)
{
    public HttpStatusCode Status { get; } = statusCode;
    public string ReasonPhrase { get; } = reasonPhrase;
    public TimeSpan? RetryAfter { get; } = retryAfter;
}
