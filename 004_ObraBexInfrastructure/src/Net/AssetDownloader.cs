/*
 * Fetches a batch of files and puts one result in each request's slot, in request order. Files
 * flagged VerifyExisting are hashed first under a progress wrapper marked as verification. A file
 * whose hash fails, or that is missing or the wrong size, is then fetched in parallel once free
 * disk space has been checked. Each fetch writes a .part file whose name comes from the
 * destination path, verifies it, and moves it into place. A shared Batch counts consecutive
 * connectivity failures and, once they reach the limit, cancels every transfer still in flight.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ObraBex.Core.IO;
using ObraBex.Core.Models;
using ObraBex.Core.Services;

namespace ObraBex.Infrastructure.Net;

/// <summary>
/// Fetches files into place through the <c>obrabex-downloads</c> client. A file already present
/// is kept when its size matches (or, with <see cref="DownloadRequest.VerifyExisting"/>, its hash);
/// the rest are fetched a few at a time into <c>.part</c> files and moved into place only once
/// their size and hash check out. Failures are classified by <see cref="DownloadFailure"/>, retried
/// within their budgets, and a transfer that made progress resumes where it stopped.
/// </summary>
public sealed class AssetDownloader : IDownloadManager
{
    /// <summary>The named HTTP client file downloads go through.</summary>
    public const string HttpClientName = "obrabex-downloads";

    /// <summary>
    /// One size used for every file stream and read buffer in this class.
    /// </summary>
    private const int BufferSize = 81920;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly LauncherPaths _paths;
    private readonly DownloadOptions _options;
    private readonly ILogger<AssetDownloader> _logger;

    public AssetDownloader(
        IHttpClientFactory httpClientFactory,
        LauncherPaths paths,
        IOptions<DownloadOptions> options,
        ILogger<AssetDownloader> logger)
    {
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        _httpClientFactory = httpClientFactory;
        _paths = paths;
        _options = options.Value;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DownloadResult>> DownloadAsync(
        IReadOnlyList<DownloadRequest> requests,
        string operation,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requests);
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);

        // Each result is written by index, so concurrent workers never share a slot. Every slot is
        // filled before the method returns normally, which is why the array is returned with
        // null-forgiveness.
        var results = new DownloadResult?[requests.Count];
        // A MaxConcurrency of 0 or less becomes 1, so the downloads still run one at a time.
        var concurrency = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, _options.MaxConcurrency),
            CancellationToken = cancellationToken,
        };

        // Files that only need their hash checked are read first, reported as verification.
        var toVerify = Enumerable.Range(0, requests.Count)
            .Where(i => requests[i].VerifyExisting && requests[i].ExpectedHash is not null && File.Exists(requests[i].DestinationFullPath))
            .ToHashSet();
        // The verification total is the bytes on disk rather than ExpectedSize, because those
        // bytes are what gets hashed.
        if (toVerify.Count > 0)
        {
            var verifying = new DownloadProgressTracker(
                operation, toVerify.Count, toVerify.Sum(i => SizeOnDisk(requests[i].DestinationFullPath)),
                progress is null ? null : new VerificationProgress(progress), _options);
            await Parallel.ForEachAsync(toVerify, concurrency, async (i, token) =>
            {
                var request = requests[i];
                verifying.FileStarted(request.DisplayName);
                // On a mismatch the slot stays null, and the loop below sends the file to be
                // fetched again. FileCompleted runs either way.
                if (await MatchesHashAsync(request.DestinationFullPath, request.ExpectedHash!.Value, verifying, token).ConfigureAwait(false))
                {
                    results[i] = new DownloadResult(request, true, null);
                }

                verifying.FileCompleted(null);
            }).ConfigureAwait(false);
            verifying.Complete();
        }

        // A file whose hash did not match is fetched again; one present at the right size is kept.
        var pending = new List<int>();
        for (var i = 0; i < requests.Count; i++)
        {
            if (results[i] is not null)
            {
                continue;
            }

            // A file that failed its hash is fetched even if its size looks right. Any other file
            // is fetched only when it is missing or the wrong size.
            if (toVerify.Contains(i) || !IsPresent(requests[i]))
            {
                pending.Add(i);
            }
            else
            {
                results[i] = new DownloadResult(requests[i], true, null);
            }
        }

        // Every slot is already a success here.
        if (pending.Count == 0)
        {
            DownloadLog.NothingToDo(_logger, operation, requests.Count);
            return results!;
        }

        // A size of 0 or less counts as 0, so the total is a lower bound. TransferAsync grows the
        // tracker's total for those files as their bytes arrive.
        var totalBytes = pending.Sum(i => Math.Max(0, requests[i].ExpectedSize));
        DownloadLog.Starting(_logger, operation, pending.Count, totalBytes);

        // When space runs short, every pending file fails with the same message and nothing is
        // fetched.
        if (!HasRoomFor(totalBytes, out var spaceError))
        {
            foreach (var i in pending)
            {
                results[i] = new DownloadResult(requests[i], false, spaceError);
            }

            DownloadLog.Finished(_logger, operation, requests.Count - pending.Count, pending.Count);
            return results!;
        }

        Directory.CreateDirectory(_paths.Downloads);
        var tracker = new DownloadProgressTracker(operation, pending.Count, totalBytes, progress, _options);
        // Batch is linked to the caller's token, so cancelling either one stops transfers.
        using var batch = new Batch(_options.ConnectivityFailureLimit, cancellationToken);
        try
        {
            await Parallel.ForEachAsync(pending, concurrency, async (i, _) =>
            {
                // The caller's token is passed rather than the loop's, so FetchAsync can tell
                // caller cancellation from batch abandonment.
                results[i] = await FetchAsync(requests[i], tracker, batch, cancellationToken).ConfigureAwait(false);
                tracker.FileCompleted(null);
            }).ConfigureAwait(false);
        }
        finally
        {
            // The tracker is completed even when a fetch throws, for example on cancellation.
            tracker.Complete();
        }

        if (batch.AbandonReason is { } reason)
        {
            DownloadLog.BatchAbandoned(_logger, operation, reason);
        }

        DownloadLog.Finished(_logger, operation, results.Count(r => r!.Succeeded), results.Count(r => !r!.Succeeded));
        return results!;
    }

    /// <summary>Present and trusted without a download: the size matches, or is not known.</summary>
    private static bool IsPresent(DownloadRequest request)
    {
        // With an ExpectedSize of 0 or less, any existing file is accepted. With 1024 expected, a
        // 1000-byte file is not.
        var info = new FileInfo(request.DestinationFullPath);
        return info.Exists && (request.ExpectedSize <= 0 || info.Length == request.ExpectedSize);
    }

    /// <summary>
    /// A missing file counts as 0, which FetchAsync takes as starting from the first byte.
    /// </summary>
    private static long SizeOnDisk(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    private bool HasRoomFor(long bytes, out string error)
    {
        error = string.Empty;
        try
        {
            Directory.CreateDirectory(_paths.Downloads);
            // Free space is read on the drive holding the downloads folder, where the .part files
            // are written.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_paths.Downloads))!);
            // The configured margin is added to the bytes needed. The message below uses integer
            // division, so sizes are shown in whole MB.
            var required = bytes + _options.DiskSpaceMarginBytes;
            if (drive.AvailableFreeSpace >= required)
            {
                return true;
            }

            DownloadLog.NotEnoughSpace(_logger, drive.Name, required, drive.AvailableFreeSpace);
            error = $"there is not enough free disk space: {required / (1024 * 1024)} MB is needed and {drive.AvailableFreeSpace / (1024 * 1024)} MB is free";
            return false;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // A drive that cannot be measured is not a reason to refuse the download.
            return true;
        }
    }

    /// <summary>One file, through its retry and resume budgets.</summary>
    private async Task<DownloadResult> FetchAsync(
        DownloadRequest request, DownloadProgressTracker tracker, Batch batch, CancellationToken cancellationToken)
    {
        // A non-resumable request deletes any leftover part, so it starts at byte 0.
        var part = PartPath(request);
        if (!request.Resumable)
        {
            File.Delete(part);
        }

        tracker.FileStarted(request.DisplayName);
        // attempt and resumes are separate budgets: MaxAttempts and MaxResumes.
        var attempt = 0;
        var resumes = 0;
        while (true)
        {
            // A file that starts or loops after abandonment returns a failure without a request.
            // If the caller cancelled as well, it throws instead.
            if (batch.AbandonReason is { } abandoned)
            {
                cancellationToken.ThrowIfCancellationRequested();
                return new DownloadResult(request, false, "the download was abandoned: " + abandoned);
            }

            // The part's current length is where this try resumes.
            var offset = SizeOnDisk(part);
            try
            {
                if (offset > 0)
                {
                    DownloadLog.Resuming(_logger, request.DisplayName, offset);
                }

                // The batch token is used so that abandonment also stops a transfer already
                // running.
                await TransferAsync(request, part, offset, tracker, batch.Token).ConfigureAwait(false);
                await VerifyPartAsync(request, part, attempt + 1, batch.Token).ConfigureAwait(false);
                Directory.CreateDirectory(Path.GetDirectoryName(request.DestinationFullPath)!);
                // The destination is replaced only after the part has passed verification, so a
                // damaged file there is overwritten by a checked one.
                File.Move(part, request.DestinationFullPath, overwrite: true);
                // A success resets the batch's count of consecutive connectivity failures.
                batch.Succeeded();
                return new DownloadResult(request, true, null);
            }
            catch (OperationCanceledException) when (batch.Token.IsCancellationRequested)
            {
                // A cancellation that is not an abandonment is the caller's and is rethrown. An
                // abandonment loops back to the check above, which returns the failure.
                if (batch.AbandonReason is null)
                {
                    throw;
                }
            }
            catch (Exception exception)
            {
                // DownloadFailure.From gives the kind, the retry flag, the Retry-After and the
                // message used below.
                var failure = DownloadFailure.From(exception, request);
                if (failure.Kind == DownloadFailureKind.Connectivity)
                {
                    batch.ConnectivityFailed(failure.Message);
                }

                // Progress made before the failure is kept and resumed, outside the attempt budget.
                var progressed = SizeOnDisk(part) > offset;
                // Verification failures are excluded because VerifyPartAsync has already deleted
                // the part. Example: 40 MB arrive before a reset, so the loop restarts at once
                // from that offset, with no delay and no attempt used.
                if (failure.IsRetryable && failure.Kind != DownloadFailureKind.Verification && progressed
                    && request.Resumable && resumes < _options.MaxResumes)
                {
                    resumes++;
                    DownloadLog.WillResume(_logger, request.DisplayName, SizeOnDisk(part));
                    continue;
                }

                // A connectivity failure is counted by the batch alone, so a flaky link does not
                // use up the file's attempts; the batch abandons at ConnectivityFailureLimit.
                if (failure.Kind != DownloadFailureKind.Connectivity)
                {
                    attempt++;
                }

                DownloadLog.AttemptFailed(_logger, request.DisplayName, attempt, failure.Message);
                // The partial bytes of a non-resumable file are dropped, so its next attempt
                // starts from zero.
                if (!request.Resumable)
                {
                    File.Delete(part);
                }

                // A server that asks for a longer wait than MaxRetryAfter is having an outage.
                var outage = failure.RetryAfter > _options.MaxRetryAfter;
                if (!failure.IsRetryable || attempt >= _options.MaxAttempts || outage)
                {
                    // The wait the server asked for is added only when the failure was retryable,
                    // since otherwise the outage did not decide the failure.
                    var message = outage && failure.IsRetryable
                        ? $"{failure.Message} (the server asked to wait {failure.RetryAfter!.Value.TotalSeconds:F0} s)"
                        : failure.Message;
                    DownloadLog.Failed(_logger, request.DisplayName, message);
                    return new DownloadResult(request, false, message);
                }

                try
                {
                    // The server's Retry-After wins over RetryDelay. Because the wait uses the
                    // batch token, abandonment ends it early. The empty catch then lets the loop
                    // return the abandoned result, while caller cancellation still propagates.
                    await Task.Delay(failure.RetryAfter ?? _options.RetryDelay, batch.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (batch.AbandonReason is not null)
                {
                }
            }
        }
    }

    /// <summary>Appends the file's bytes, from <paramref name="offset"/>, to the partial file.</summary>
    private async Task TransferAsync(
        DownloadRequest request, string part, long offset, DownloadProgressTracker tracker, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, request.Url);
        if (offset > 0)
        {
            // This asks for the bytes from offset to the end.
            message.Headers.Range = new RangeHeaderValue(offset, null);
        }

        var client = _httpClientFactory.CreateClient(HttpClientName);
        // ResponseHeadersRead lets the body stream, and the wait for headers is bounded by the
        // stall timeout.
        using var response = await WithinStallTimeoutAsync(
            token => client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token),
            request, cancellationToken).ConfigureAwait(false);

        // 416 on a resume means the part already holds every byte; verification decides.
        if (offset > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // The partial file already holds every byte; verification decides.
            return;
        }

        if (!response.IsSuccessStatusCode)
        {
            // The parsed Retry-After travels with the exception, so the retry loop can honour it.
            throw new DownloadStatusException(response.StatusCode, response.ReasonPhrase ?? string.Empty, RetryAfter(response));
        }

        // Only 206 appends. A 200 answer to a range resets offset to 0, and FileMode.Create
        // truncates the part.
        var append = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (offset > 0 && !append)
        {
            // The server ignored the range and sends the whole file again.
            offset = 0;
        }

        var length = response.Content.Headers.ContentLength;
        var sizeKnown = request.ExpectedSize > 0;
        // The cap is Content-Length if sent, else the remaining expected bytes, else
        // MaxUnknownSizeBytes. Expected 1000 at offset 400 with no Content-Length gives 600.
        var limit = length ?? (sizeKnown ? request.ExpectedSize - offset : _options.MaxUnknownSizeBytes);
        if (length is null && !sizeKnown && limit <= 0)
        {
            throw new InvalidDataException($"{request.Url.Host} sent {request.DisplayName} without stating its size.");
        }

        // Offset 400 plus Content-Length 700 makes 1100, which does not equal 1000 expected, so
        // the file is refused before any byte is written.
        if (length is not null && sizeKnown && offset + length.Value != request.ExpectedSize)
        {
            throw new InvalidDataException(
                $"{request.Url.Host} offered {request.DisplayName} at {offset + length.Value} bytes, but {request.ExpectedSize} were expected");
        }

        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
        var buffer = new byte[BufferSize];
        long received = 0;
        while (true)
        {
            // Each read gets its own stall timeout, so a slow but steady body is fine and only
            // silence fails.
            var read = await WithinStallTimeoutAsync(
                token => body.ReadAsync(buffer, token).AsTask(), request, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            received += read;
            // The check comes before the write, so bytes past the cap never reach the part.
            if (received > limit)
            {
                throw new InvalidDataException(length is null && !sizeKnown
                    ? $"{request.Url.Host} sent more than {_options.MaxUnknownSizeBytes} bytes for {request.DisplayName} without stating its size"
                    : $"{request.Url.Host} sent more of {request.DisplayName} than it should have");
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            // growTotal only for files of unknown size, whose bytes were not in the starting
            // total.
            tracker.AddBytes(read, growTotal: !sizeKnown);
        }

        if (length is not null && received < length)
        {
            // A body shorter than Content-Length leaves its bytes in the part, so a retry can
            // resume from there.
            throw new HttpRequestException(HttpRequestError.ResponseEnded, $"the connection to {request.Url.Host} was interrupted");
        }
    }

    /// <summary>Runs one network step, turning silence longer than the stall timeout into a stall.</summary>
    private async Task<T> WithinStallTimeoutAsync<T>(
        Func<CancellationToken, Task<T>> step, DownloadRequest request, CancellationToken cancellationToken)
    {
        // The linked source is cancelled by either the caller's token or the timer.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        stall.CancelAfter(_options.StallTimeout);
        try
        {
            return await step(stall.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the timer fired and the caller's token was not cancelled, so a
            // stall is never confused with cancellation.
            throw new DownloadStalledException(
                $"{request.Url.Host} stopped sending {request.DisplayName} for {_options.StallTimeout.TotalSeconds:F0} s", exception);
        }
    }

    private static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        if (header?.Delta is { } delta)
        {
            return delta;
        }

        // A Retry-After date already in the past gives zero, and no header gives null.
        return header?.Date is { } date ? TimeSpan.FromTicks(Math.Max(0, (date - DateTimeOffset.UtcNow).Ticks)) : null;
    }

    /// <summary>Checks the partial file's size and hash; a mismatch discards it.</summary>
    private async Task VerifyPartAsync(DownloadRequest request, string part, int attempt, CancellationToken cancellationToken)
    {
        var size = SizeOnDisk(part);
        var sizeWrong = request.ExpectedSize > 0 && size != request.ExpectedSize;
        // The hash is read only when the size is right. Without an ExpectedHash, the size is the
        // only check.
        var hashWrong = !sizeWrong && request.ExpectedHash is { } expected
            && !await MatchesHashAsync(part, expected, null, cancellationToken).ConfigureAwait(false);
        if (sizeWrong || hashWrong)
        {
            // The bad part is deleted so that the next attempt starts from zero.
            File.Delete(part);
            DownloadLog.VerificationFailed(_logger, request.DisplayName, attempt);
            throw new InvalidDataException(sizeWrong
                ? $"{request.DisplayName} arrived at {size} bytes, but {request.ExpectedSize} were expected"
                : $"{request.DisplayName} did not match its published {request.ExpectedHash!.Value.Algorithm} digest");
        }
    }

    private static async Task<bool> MatchesHashAsync(
        string path, FileHash expected, DownloadProgressTracker? tracker, CancellationToken cancellationToken)
    {
        // Any algorithm other than Sha1 is hashed with SHA-256.
        using var hash = IncrementalHash.CreateHash(
            expected.Algorithm == HashAlgorithmKind.Sha1 ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256);
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        var buffer = new byte[BufferSize];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            // Progress is counted only in the upfront verification phase; part checks pass null.
            tracker?.AddBytes(read);
        }

        return expected.Matches(hash.GetHashAndReset());
    }

    /// <summary>
    /// One partial file per destination: <c>r-</c> marks one kept to resume later.
    /// </summary>
    private string PartPath(DownloadRequest request)
    {
        // The first 16 hex characters of the destination's SHA-256 keep same-named files in
        // different folders apart, and map the same destination to the same part on a later run so
        // it can resume.
        var key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(request.DestinationFullPath)))[..16];
        // Resumable and non-resumable requests for one destination use different part names.
        var prefix = request.Resumable ? "r-" : string.Empty;
        return Path.Combine(_paths.Downloads, $"{prefix}{key}-{Path.GetFileName(request.DestinationFullPath)}.part");
    }

    /// <summary>Verification snapshots are the tracker's, marked as verification.</summary>
    private sealed class VerificationProgress(IProgress<DownloadProgress> inner) : IProgress<DownloadProgress>
    {
        /// <summary>
        /// The record copy sets IsVerification while keeping every other field of the tracker's
        /// snapshot.
        /// </summary>
        public void Report(DownloadProgress value) => inner.Report(value with { IsVerification = true });
    }

    /// <summary>The batch's shared state: consecutive connectivity failures and abandonment.</summary>
    private sealed class Batch(int connectivityFailureLimit, CancellationToken cancellationToken) : IDisposable
    {
        /// <summary>
        /// Cancelling this source stops every transfer in the batch, and through the link the
        /// caller's cancellation reaches it too.
        /// </summary>
        private readonly CancellationTokenSource _source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        private int _consecutiveFailures;

        public CancellationToken Token => _source.Token;

        public string? AbandonReason { get; private set; }

        /// <summary>
        /// Interlocked because parallel workers update the count.
        /// </summary>
        public void Succeeded() => Interlocked.Exchange(ref _consecutiveFailures, 0);

        public void ConnectivityFailed(string reason)
        {
            // The count is consecutive across all files: with a limit of 3, three connectivity
            // failures with no success between them abandon the batch. The first reason to reach
            // the limit is kept.
            if (Interlocked.Increment(ref _consecutiveFailures) >= connectivityFailureLimit && AbandonReason is null)
            {
                AbandonReason = reason;
                _source.Cancel();
            }
        }

        public void Dispose() => _source.Dispose();
    }
}
