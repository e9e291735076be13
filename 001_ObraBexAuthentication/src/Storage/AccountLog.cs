using Microsoft.Extensions.Logging;

namespace ObraBex.Authentication.Storage;

/// <summary>Source-generated log messages for the account store.</summary>
internal static partial class AccountLog
{
    /// <summary>
    /// A warning, not an error: the store reads as empty and the player signs in again.
    /// </summary>
    [LoggerMessage(EventId = 5201, Level = LogLevel.Warning,
        Message = "The stored accounts could not be read and were ignored: {Reason}")]
    public static partial void Unreadable(ILogger logger, string reason);
}
