/*
 * Declares the log events for native-library extraction with fixed IDs 3001 to 3003. The logging
 * source generator supplies each partial method body, binding message placeholders to parameters
 * by name.
 */
using Microsoft.Extensions.Logging;

namespace ObraBex.Minecraft.Installation;

/// <summary>
///     Source-generated <see cref="LoggerMessageAttribute"/> methods for the native-library installer.
/// </summary>
internal static partial class NativesLog {
    /// <summary>
    /// Logged at Warning level because the jar is skipped rather than failing the whole extraction.
    /// </summary>
    [LoggerMessage(EventId = 3001, Level = LogLevel.Warning,
        Message = "Natives jar {Path} is missing; skipping it")]
    public static partial void JarMissing(ILogger logger, string path);

    [LoggerMessage(EventId = 3002, Level = LogLevel.Information,
        Message = "Extracted {Count} native binaries into {Directory}")]
    public static partial void Extracted(ILogger logger, int count, string directory);

    /// <summary>
    /// Logged at Error level for an entry whose resolved path falls outside the natives directory,
    /// which was refused.
    /// </summary>
    [LoggerMessage(EventId = 3003, Level = LogLevel.Error,
        Message = "Refused zip entry {Entry} from {Jar}: it resolved outside the natives directory")]
    public static partial void RefusedEntry(ILogger logger, string entry, string jar);
}
