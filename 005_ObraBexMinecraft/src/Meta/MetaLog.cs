using Microsoft.Extensions.Logging;

namespace ObraBex.Minecraft.Meta;

/// <summary>Source-generated log messages for version metadata.</summary>
internal static partial class MetaLog
{
    [LoggerMessage(EventId = 3101, Level = LogLevel.Information, Message = "Fetched Mojang's version manifest: {Count} version(s), latest release {Latest}")]
    public static partial void ManifestFetched(ILogger logger, int count, string latest);

    [LoggerMessage(EventId = 3102, Level = LogLevel.Warning, Message = "Could not fetch Mojang's version manifest, using the cached copy ({Reason})")]
    public static partial void ManifestFromCache(ILogger logger, string reason);

    [LoggerMessage(EventId = 3103, Level = LogLevel.Debug, Message = "Version {Version} read from its local profile")]
    public static partial void VersionFromLocalProfile(ILogger logger, string version);

    [LoggerMessage(EventId = 3104, Level = LogLevel.Debug, Message = "Version {Version} read from the verified cache")]
    public static partial void VersionFromCache(ILogger logger, string version);

    [LoggerMessage(EventId = 3105, Level = LogLevel.Information, Message = "Fetched and verified the metadata of version {Version}")]
    public static partial void VersionFetched(ILogger logger, string version);

    [LoggerMessage(EventId = 3106, Level = LogLevel.Warning, Message = "No repository checksum at {Url}: {Reason}")]
    public static partial void ChecksumUnavailable(ILogger logger, string url, string reason);
}
