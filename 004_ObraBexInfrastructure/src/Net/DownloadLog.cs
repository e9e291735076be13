/*
 * Declares the downloader's structured log messages as partial methods that the LoggerMessage
 * source generator implements, each with a fixed EventId and level, so callers pass operation
 * names, file names, attempt numbers, byte counts and offsets as separate fields rather than
 * formatted strings.
 */
using Microsoft.Extensions.Logging;

namespace ObraBex.Infrastructure.Net;

/// <summary>
/// Source-generated structured log messages for the downloader: EventIds 1401-1410.
/// </summary>
internal static partial class DownloadLog
{
    /// <summary>
    /// EventIds 1401 to 1410 each appear once in this class; reusing one would make two different
    /// events indistinguishable when filtering by id.
    /// </summary>
    [LoggerMessage(EventId = 1401, Level = LogLevel.Information, Message = "{Operation}: all {Count} file(s) already present")]
    public static partial void NothingToDo(ILogger logger, string operation, int count);

    [LoggerMessage(EventId = 1402, Level = LogLevel.Information, Message = "{Operation}: fetching {Count} file(s), {Bytes} bytes")]
    public static partial void Starting(ILogger logger, string operation, int count, long bytes);

    /// <summary>
    /// Placeholders bind to parameters by name, not position, so the message can show Attempt
    /// before File even though file is the first argument; renaming a parameter without its
    /// placeholder makes the generator report a mismatch.
    /// </summary>
    [LoggerMessage(EventId = 1403, Level = LogLevel.Information, Message = "Attempt {Attempt} for {File} failed: {Error}")]
    public static partial void AttemptFailed(ILogger logger, string file, int attempt, string error);

    /// <summary>
    /// This uses its own EventId at Warning level, so hash mismatches can be filtered apart from
    /// the Information-level transfer failures of 1403.
    /// </summary>
    [LoggerMessage(EventId = 1404, Level = LogLevel.Warning, Message = "{File} failed hash verification on attempt {Attempt}; the file was discarded")]
    public static partial void VerificationFailed(ILogger logger, string file, int attempt);

    [LoggerMessage(EventId = 1405, Level = LogLevel.Error, Message = "Giving up on {File}: {Error}")]
    public static partial void Failed(ILogger logger, string file, string error);

    [LoggerMessage(EventId = 1406, Level = LogLevel.Information, Message = "{Operation}: {Succeeded} succeeded, {Failed} failed")]
    public static partial void Finished(ILogger logger, string operation, int succeeded, int failed);

    [LoggerMessage(EventId = 1407, Level = LogLevel.Warning, Message = "{Operation}: abandoned the remaining downloads: {Reason}")]
    public static partial void BatchAbandoned(ILogger logger, string operation, string reason);

    /// <summary>
    /// Offset is a byte position within the file, logged as a long so files over 2 GB report
    /// correctly.
    /// </summary>
    [LoggerMessage(EventId = 1408, Level = LogLevel.Information, Message = "Resuming {File} from byte {Offset}")]
    public static partial void Resuming(ILogger logger, string file, long offset);

    /// <summary>
    /// A transfer failure for a file that advanced its resume offset:
    /// the next attempt resumes from <paramref name="offset"/>.
    /// </summary>
    [LoggerMessage(EventId = 1409, Level = LogLevel.Information, Message = "{File} was interrupted after making progress; it will resume from byte {Offset}")]
    public static partial void WillResume(ILogger logger, string file, long offset);

    /// <summary>
    /// Required and Free are byte counts, and Drive is logged as the given string.
    /// </summary>
    [LoggerMessage(EventId = 1410, Level = LogLevel.Warning, Message = "Not enough disk space on {Drive}: {Required} bytes needed, {Free} free")]
    public static partial void NotEnoughSpace(ILogger logger, string drive, long required, long free);
}
