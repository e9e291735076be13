/*
 * Defines the content subsystem's structured log events as static methods that take the caller's
 * ILogger plus the values to report. Each method carries a fixed event ID, level and message
 * template from LoggerMessage. Placeholders in each template are filled from the parameters of the
 * same name. The class holds no state, so the methods can be called in any order.
 */
using Microsoft.Extensions.Logging;

namespace ObraBex.Content;

/// <summary>
/// The content subsystem's log events. They live here rather than in the launcher UI so a headless test
/// asserts exactly what the production code logs - a verdict a user cannot see has to be visible to the
/// support log.
/// </summary>
internal static partial class ContentLog
{
    /// <summary>
    /// The file count and generated time are logged as the caller passes them; nothing is counted
    /// or converted here.
    /// </summary>
    [LoggerMessage(EventId = 3501, Level = LogLevel.Information, Message = "Content manifest accepted: {Files} file(s), Minecraft {MinecraftVersion}, loader {Loader}, generated {Generated}")]
    public static partial void ManifestAccepted(
        ILogger logger, int files, string minecraftVersion, string loader, DateTimeOffset generated);

    /// <summary>
    /// The message is generic, so Reason must carry the specific cause for the log to be useful.
    /// </summary>
    [LoggerMessage(EventId = 3502, Level = LogLevel.Error, Message = "REFUSED a content manifest: {Reason}")]
    public static partial void SignatureRejected(ILogger logger, string reason);

    /// <summary>
    /// Both timestamps come from the caller; this method does no comparison of its own.
    /// </summary>
    [LoggerMessage(EventId = 3520, Level = LogLevel.Error, Message = "Refused a content manifest published {Offered} - older than the installed content ({Installed})")]
    public static partial void RollbackRefused(ILogger logger, DateTimeOffset offered, DateTimeOffset installed);

    /// <summary>
    /// Logged as a Warning, not an Error, because the message states that the last verified
    /// manifest is used instead.
    /// </summary>
    [LoggerMessage(EventId = 3503, Level = LogLevel.Warning, Message = "Could not reach the content server, using the last verified manifest ({Reason})")]
    public static partial void ManifestFromCache(ILogger logger, string reason);

    /// <summary>
    /// The four counts are logged separately and are not summed here.
    /// </summary>
    [LoggerMessage(EventId = 3504, Level = LogLevel.Information, Message = "Content plan: {Install} to install, {Update} to update, {Repair} to repair, {Remove} to remove")]
    public static partial void Planned(ILogger logger, int install, int update, int repair, int remove);

    /// <summary>
    /// Logged at Debug level, so it only appears when the logger allows Debug output.
    /// </summary>
    [LoggerMessage(EventId = 3505, Level = LogLevel.Debug, Message = "Content is already up to date")]
    public static partial void NothingToApply(ILogger logger);

    [LoggerMessage(EventId = 3506, Level = LogLevel.Information, Message = "Removed obsolete managed file {Path}")]
    public static partial void Removed(ILogger logger, string path);

    [LoggerMessage(EventId = 3507, Level = LogLevel.Warning, Message = "Could not remove {Path}: {Reason}")]
    public static partial void RemoveFailed(ILogger logger, string path, string reason);

    [LoggerMessage(EventId = 3508, Level = LogLevel.Error, Message = "Refusing to act on unsafe managed path {Path}: {Reason}")]
    public static partial void UnsafeStatePath(ILogger logger, string path, string reason);

    [LoggerMessage(EventId = 3509, Level = LogLevel.Information, Message = "Recorded {Count} managed file(s) as installed")]
    public static partial void StateSaved(ILogger logger, int count);

    /// <summary>
    /// The message promises that nothing is pruned, but the logging call does not enforce this
    /// itself.
    /// </summary>
    [LoggerMessage(EventId = 3510, Level = LogLevel.Warning, Message = "The installed-content record could not be read ({Reason}); nothing will be pruned until the next successful update")]
    public static partial void StateUnreadable(ILogger logger, string reason);
}
