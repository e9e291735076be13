/*
 * Declares the launcher self-update's log messages as source-generated partial logging methods,
 * each with its own event id from 6001 to 6009, which the update service calls as it checks,
 * stages and discards updates.
 */
using Microsoft.Extensions.Logging;
using ObraBex.Core;

namespace ObraBex.Updater;

/// <summary>
/// Log messages of the launcher's self-update.
/// </summary>
internal static partial class UpdateLog
{
    /// <summary>
    /// Logged when the feed's version is not newer than the running one; the version passed is the
    /// running version, not the feed's.
    /// </summary>
    [LoggerMessage(EventId = 6001, Level = LogLevel.Information, Message = "Launcher {Version} is up to date")]
    public static partial void UpToDate(ILogger logger, SemanticVersion version);

    /// <summary>
    /// The @ prefix lets the keyword new serve as the parameter name that the {New} placeholder
    /// binds to.
    /// </summary>
    [LoggerMessage(EventId = 6002, Level = LogLevel.Information, Message = "Launcher update {New} available (running {Current})")]
    public static partial void Available(ILogger logger, SemanticVersion @new, SemanticVersion current);

    [LoggerMessage(EventId = 6003, Level = LogLevel.Information, Message = "Launcher update {Version} downloaded and verified")]
    public static partial void Staged(ILogger logger, SemanticVersion version);

    /// <summary>
    /// Reason carries only the exception message, so an unreachable feed is logged without a stack
    /// trace.
    /// </summary>
    [LoggerMessage(EventId = 6004, Level = LogLevel.Warning, Message = "Update feed unreachable: {Reason}")]
    public static partial void FeedUnreachable(ILogger logger, string reason);

    [LoggerMessage(EventId = 6005, Level = LogLevel.Warning, Message = "Skipping launcher {Version}: it already failed to start on this machine")]
    public static partial void SkippingFailed(ILogger logger, SemanticVersion version);

    [LoggerMessage(EventId = 6006, Level = LogLevel.Warning, Message = "Staged update file {File} no longer matches its signed hash; discarded")]
    public static partial void StagedFileMismatch(ILogger logger, string file);

    [LoggerMessage(EventId = 6007, Level = LogLevel.Warning, Message = "Staged update feed no longer verifies ({Reason}); discarded")]
    public static partial void StagedFeedInvalid(ILogger logger, string reason);

    [LoggerMessage(EventId = 6008, Level = LogLevel.Warning, Message = "Launcher {Version} marked as failed; it will not be offered again")]
    public static partial void MarkedFailed(ILogger logger, SemanticVersion version);

    /// <summary>
    /// A warning only: deletion is best-effort, and a leftover file fails the staged hash check on
    /// a later start.
    /// </summary>
    [LoggerMessage(EventId = 6009, Level = LogLevel.Warning, Message = "Could not delete staged file {File}: {Reason}")]
    public static partial void DiscardFailed(ILogger logger, string file, string reason);
}
