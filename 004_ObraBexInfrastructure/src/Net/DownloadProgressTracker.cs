using System.Diagnostics;
using ObraBex.Core.Models;

namespace ObraBex.Infrastructure.Net;

/// <summary>
/// Turns the stream of byte and file completions coming off concurrent
/// downloads into the throttled snapshots an interface can show: running
/// totals, the file currently in flight and a moving transfer rate.
/// </summary>
/// <remarks>
/// One tracker per operation. Worker tasks call the <c>Add</c> and
/// <c>FileStarted</c>/<c>FileCompleted</c> methods; the sink only sees
/// snapshots spaced by the configured progress interval, plus forced ones.
/// </remarks>
internal sealed class DownloadProgressTracker
{
    private readonly string _operation;
    private readonly int _totalFiles;
    private readonly IProgress<DownloadProgress>? _sink;
    private readonly DownloadOptions _options;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Lock _gate = new();

    private long _completedBytes;
    private long _totalBytes;
    private int _completedFiles;
    private string? _currentFile;

    private TimeSpan _sampleTakenAt;
    private long _sampleBytes;
    private double _bytesPerSecond;
    private bool _hasReported;
    private TimeSpan _lastReportAt;

    /// <param name="sink">Where snapshots go; null makes the tracker a no-op.</param>
    public DownloadProgressTracker(
        string operation,
        int totalFiles,
        long totalBytes,
        IProgress<DownloadProgress>? sink,
        DownloadOptions options)
    {
        _operation = operation;
        _totalFiles = totalFiles;
        _totalBytes = totalBytes;
        _sink = sink;
        _options = options;
    }

    /// <summary>
    /// Counts bytes as they arrive. When the real size of a file turns out
    /// to differ from the estimate the total is grown, since the bar would
    /// otherwise reach 100% before the download does.
    /// </summary>
    public void AddBytes(long count, bool growTotal = false)
    {
        if (growTotal)
            Interlocked.Add(ref _totalBytes, count);

        Interlocked.Add(ref _completedBytes, count);
        ReportIfDue();
    }

    /// <summary>
    /// Forces a report so the file count never lags behind a completion, regardless of the
    /// interval.
    /// </summary>
    public void FileCompleted(string? nextFile)
    {
        Interlocked.Increment(ref _completedFiles);
        Volatile.Write(ref _currentFile, nextFile);
        Report(force: true);
    }

    public void FileStarted(string file)
    {
        Volatile.Write(ref _currentFile, file);
        ReportIfDue();
    }

    /// <summary>
    /// Reports the last state unconditionally so a busy screen still shows
    /// the true final percentage.
    /// </summary>
    public void Complete()
    {
        Volatile.Write(ref _currentFile, null);
        Report(force: true);
    }

    private void ReportIfDue()
    {
        if (_sink is null)
            return;

        // Unlocked pre-check that skips the lock on most chunks; a stale read only costs a trip
        // into Report, which checks again under the gate.
        if (_hasReported && _clock.Elapsed - _lastReportAt < _options.ProgressInterval)
            return;

        Report(force: false);
    }

    private void Report(bool force)
    {
        if (_sink is null)
            return;

        DownloadProgress snapshot;
        lock (_gate)
        {
            TimeSpan now = _clock.Elapsed;
            // Repeated under the lock because two workers can both pass the pre-check; only the
            // first within an interval reports.
            if (!force && _hasReported && now - _lastReportAt < _options.ProgressInterval)
                return;

            _lastReportAt = now;
            _hasReported = true;

            // Read under the lock so the rate and the snapshot use the same byte count even while
            // workers keep adding.
            long completed = Interlocked.Read(ref _completedBytes);

            // Rolling rate over RateWindow: fast enough to react, averaged
            // enough not to dance on screen.
            TimeSpan since = now - _sampleTakenAt;
            // Example: 6,000,000 bytes over a 3.0 s window gives 2,000,000 bytes per second; the
            // sample then moves to now so the next window starts fresh.
            if (since >= _options.RateWindow)
            {
                _bytesPerSecond = since.TotalSeconds > 0
                    ? (completed - _sampleBytes) / since.TotalSeconds
                    : 0;
                _sampleTakenAt = now;
                _sampleBytes = completed;
            }
            else if (_bytesPerSecond == 0 && now.TotalSeconds > 0)
            {
                // No full window elapsed yet: show the whole-run average so
                // the first screens still have a number.
                _bytesPerSecond = completed / now.TotalSeconds;
            }

            snapshot = new DownloadProgress(
                _operation,
                Volatile.Read(ref _currentFile),
                completed,
                Interlocked.Read(ref _totalBytes),
                Volatile.Read(ref _completedFiles),
                _totalFiles,
                _bytesPerSecond);
        }

        // Called outside the lock so a slow or re-entrant sink cannot block workers waiting to
        // report.
        _sink.Report(snapshot);
    }
}
