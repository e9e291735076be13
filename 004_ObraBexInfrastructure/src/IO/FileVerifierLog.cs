/*
 * Declares the warning messages for checking a file: a general read failure, a denied read and a
 * hash mismatch. The logging source generator supplies the bodies of these partial methods from
 * their attributes.
 */
using Microsoft.Extensions.Logging;

namespace ObraBex.Infrastructure.IO;

/// <summary>
/// Source-generated logging for file verification. Source generation keeps these
/// messages structured and allocation-free where disabled.
/// </summary>
internal static partial class FileVerifierLog
{
    /// <summary>
    /// The exception goes in the exception parameter, so it is attached to the entry instead of
    /// being formatted into the text.
    /// </summary>
    [LoggerMessage(
        EventId = 1001,
        Level = LogLevel.Warning,
        Message = "Could not read {Path} to verify it")]
    public static partial void CouldNotRead(ILogger logger, string path, System.Exception exception);

    /// <summary>
    /// A separate event ID lets denied reads be filtered apart from other read failures.
    /// </summary>
    [LoggerMessage(
        EventId = 1002,
        Level = LogLevel.Warning,
        Message = "Access denied reading {Path} to verify it")]
    public static partial void AccessDenied(ILogger logger, string path, System.Exception exception);

    /// <summary>
    /// Takes no exception; both hashes become structured Expected and Actual fields.
    /// </summary>
    [LoggerMessage(
        EventId = 1003,
        Level = LogLevel.Warning,
        Message = "Hash mismatch for {Path}: expected {Expected}, found {Actual}")]
    public static partial void HashMismatch(
        ILogger logger,
        string path,
        string expected,
        string actual);
}
