/*
 * Defines the installer's log messages as partial methods marked with LoggerMessage, and the
 * logging source generator writes their bodies. Each message has its own event id from 3201 to
 * 3209 and a fixed level, and the placeholders in its template bind to the parameters that follow
 * the logger.
 */
using Microsoft.Extensions.Logging;

namespace ObraBex.Minecraft.Installation;

internal static partial class InstallLog
{
    [LoggerMessage(EventId = 3201, Level = LogLevel.Information, Message = "Installing Minecraft {Version}")]
    public static partial void Starting(ILogger logger, string version);

    /// <summary>
    /// Callers pass three counts: every library in the metadata, the libraries left after the rules
    /// for this machine, and the native jars to extract.
    /// </summary>
    [LoggerMessage(EventId = 3202, Level = LogLevel.Information, Message = "{Version}: {Total} libraries in metadata, {Applicable} apply here, {Natives} of them native")]
    public static partial void Resolved(ILogger logger, string version, int total, int applicable, int natives);

    [LoggerMessage(EventId = 3203, Level = LogLevel.Warning, Message = "Skipped library {Name}: {Reason}")]
    public static partial void LibrarySkipped(ILogger logger, string name, string reason);

    /// <summary>
    /// Count is the number of accepted requests, but bytes comes from the index's own total size
    /// rather than from those requests.
    /// </summary>
    [LoggerMessage(EventId = 3204, Level = LogLevel.Information, Message = "Asset index lists {Count} object(s), {Bytes} bytes ({Rejected} rejected)")]
    public static partial void AssetsPlanned(ILogger logger, int count, long bytes, int rejected);

    [LoggerMessage(EventId = 3205, Level = LogLevel.Error, Message = "Asset {Name} has a hash that is not valid hexadecimal; refusing to use it as a path")]
    public static partial void AssetRejected(ILogger logger, string name);

    [LoggerMessage(EventId = 3206, Level = LogLevel.Warning, Message = "Asset index {Path} was not downloaded; assets were skipped")]
    public static partial void AssetIndexMissing(ILogger logger, string path);

    [LoggerMessage(EventId = 3207, Level = LogLevel.Information, Message = "Minecraft {Version} installed; classpath has {Count} entries")]
    public static partial void Completed(ILogger logger, string version, int count);

    /// <summary>
    /// Logged when resolving the metadata fails, after which the check reports the version as not
    /// installed.
    /// </summary>
    [LoggerMessage(EventId = 3208, Level = LogLevel.Warning, Message = "Could not check whether {Version} is installed: {Reason}")]
    public static partial void InstallCheckFailed(ILogger logger, string version, string reason);

    [LoggerMessage(EventId = 3209, Level = LogLevel.Information, Message = "{Library} has no checksum in its metadata; using the one its repository publishes")]
    public static partial void ChecksumFromRepository(ILogger logger, string library);
}
