/*
 * Turns an exception raised while downloading a request into a DownloadFailure. The failure holds
 * a kind, a message that names the host or destination file, and, for some HTTP statuses, a retry
 * delay. From picks a case by exception type. It sends exceptions that carry a status code to
 * FromStatus and other HttpRequestExceptions to FromHttp. Callers can read IsRetryable to decide
 * whether to try again, and RetryAfter for how long to wait.
 */
using System.Net;
using ObraBex.Core.Services;

namespace ObraBex.Infrastructure.Net;

readonly record struct DownloadFailure(
    DownloadFailureKind Kind,
    string Message,
    TimeSpan? RetryAfter = null)
{
    /// <summary>
    /// These are compared against IOException.HResult in From to pick out disk-full and sharing or
    /// lock cases; any other IOException reaches the general transient arm.
    /// </summary>
    const int ErrorDiskFull = unchecked((int)0x80070070);
    const int ErrorHandleDiskFull = unchecked((int)0x80070027);
    const int ErrorSharingViolation = unchecked((int)0x80070020);
    const int ErrorLockViolation = unchecked((int)0x80070021);

    /// <summary>
    /// DiskFull and Permanent failures are not retryable, while a Verification failure is.
    /// </summary>
    public bool IsRetryable => Kind is DownloadFailureKind.Transient or DownloadFailureKind.Connectivity or DownloadFailureKind.Verification;

    public static DownloadFailure From(Exception exception, DownloadRequest request)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(request);
        var host = request.Url.Host;
        // Arm order matters: DownloadStatusException derives from HttpRequestException, so it must
        // come first or FromStatus is never reached, and the filtered IOException arms must come
        // before the unfiltered one.
        return exception switch
        {
            DownloadStatusException status => FromStatus(status, host),
            DownloadStalledException => new DownloadFailure(
                DownloadFailureKind.Connectivity,
                exception.Message),
            HttpRequestException http => FromHttp(http, host),
            InvalidDataException data => new DownloadFailure(DownloadFailureKind.Verification, data.Message),
            IOException io when io.HResult is ErrorHandleDiskFull or ErrorDiskFull => new DownloadFailure(
                DownloadFailureKind.DiskFull,
                "the disk is full. Free up some space and try again"),
            IOException io when io.HResult is ErrorSharingViolation or ErrorLockViolation => new DownloadFailure(
                DownloadFailureKind.Permanent,
                Path.GetFileName(request.DestinationFullPath) + " is in use by another program. Close Minecraft and try again"),
            UnauthorizedAccessException => new DownloadFailure(
                DownloadFailureKind.Permanent,
                "the launcher is not allowed to write " + request.DestinationFullPath),
            IOException io => new DownloadFailure(
                DownloadFailureKind.Transient,
                $"the connection to {host} was interrupted ({io.Message})"),
            _ => new DownloadFailure(DownloadFailureKind.Transient, exception.Message),
        };
    }

    static DownloadFailure FromStatus(DownloadStatusException status, string host)
    {
        var code = (int)status.Status;
        // TrimEnd removes the trailing space when ReasonPhrase is empty, giving for example "host
        // answered 503".
        var generic = $"{host} answered {code} {status.ReasonPhrase}".TrimEnd();
        // Examples: 404 becomes Permanent with its own text, 429 and 503 become Transient and keep
        // the server's RetryAfter, and 400 falls to the last arm as Permanent with the generic
        // text.
        return status.Status switch
        {
            HttpStatusCode.NotFound => new DownloadFailure(
                DownloadFailureKind.Permanent,
                host + " does not have this file (404 Not Found)"),
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => new DownloadFailure(
                DownloadFailureKind.Permanent,
                $"{host} refused to provide this file ({code})"),
            HttpStatusCode.RequestTimeout
                or (HttpStatusCode)425
                or HttpStatusCode.TooManyRequests => new DownloadFailure(
                    DownloadFailureKind.Transient,
                    generic,
                    status.RetryAfter),
            _ when code >= 500 => new DownloadFailure(
                DownloadFailureKind.Transient,
                generic,
                status.RetryAfter),
            _ => new DownloadFailure(DownloadFailureKind.Permanent, generic),
        };
    }

    static DownloadFailure FromHttp(HttpRequestException http, string host)
    {
        // Name-resolution, connection and secure-connection errors become Connectivity and the
        // rest become Transient, so every failure built here counts as retryable.
        return http.HttpRequestError switch
        {
            HttpRequestError.NameResolutionError => new DownloadFailure(
                DownloadFailureKind.Connectivity,
                "could not reach " + host + ". Check your internet connection"),
            HttpRequestError.ConnectionError => new DownloadFailure(
                DownloadFailureKind.Connectivity,
                "could not connect to " + host + ". Check your internet connection"),
            HttpRequestError.SecureConnectionError => new DownloadFailure(
                DownloadFailureKind.Connectivity,
                "a secure connection to " + host + " could not be established. If you are on public Wi-Fi, sign in to it in your browser first; also check that your clock is correct"),
            HttpRequestError.ResponseEnded => new DownloadFailure(
                DownloadFailureKind.Transient,
                "the connection to " + host + " was interrupted"),
            _ => new DownloadFailure(
                DownloadFailureKind.Transient,
                $"the request to {host} failed ({http.Message})"),
        };
    }
}
