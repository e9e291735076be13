/*
 * Declares the messages LauncherDirectories writes: one after EnsureCreated, one for each failed
 * delete, and a count after a cleanup pass.
 */
using Microsoft.Extensions.Logging;

namespace ObraBex.Infrastructure.IO;

/// <summary>
/// Source-generated logging for launcher data-directory management.
/// </summary>
internal static partial class LauncherDirectoriesLog
{
    /// <summary>
    /// Written once, after every required directory exists; only the root is named.
    /// </summary>
    [LoggerMessage(
        EventId = 1201,
        Level = LogLevel.Information,
        Message = "Launcher data directory ready at {Root}")]
    public static partial void DirectoryReady(ILogger logger, string root);

    /// <summary>
    /// Debug level because the failed file is skipped and cleanup carries on with the rest.
    /// </summary>
    [LoggerMessage(
        EventId = 1202,
        Level = LogLevel.Debug,
        Message = "Could not remove stale partial download {File}")]
    public static partial void CouldNotRemoveStale(
        ILogger logger,
        string file,
        System.Exception exception);

    /// <summary>
    /// Logged only when at least one file was deleted.
    /// </summary>
    [LoggerMessage(
        EventId = 1203,
        Level = LogLevel.Information,
        Message = "Discarded {Count} stale partial download(s)")]
    public static partial void DiscardedPartials(ILogger logger, int count);
}
