/*
 * Source-generated log entries for the Xbox sign-in: one entry when the XSTS step succeeds, and a
 * warning with the XErr code when XSTS refuses.
 */
using Microsoft.Extensions.Logging;

namespace ObraBex.Authentication.Xbox;

/// <summary>Compile-time source-generated log methods.</summary>
internal static partial class XboxLog
{
    /// <summary>
    /// The client passes "(none)" as xuid when XSTS returned none.
    /// </summary>
    [LoggerMessage(EventId = 5001, Level = LogLevel.Information,
        Message = "Xbox Live authenticated (xuid {Xuid}); XSTS token valid until {ExpiresAt}")]
    public static partial void Authenticated(ILogger logger, string xuid, DateTimeOffset expiresAt);

    /// <summary>
    /// XErr is a long because codes such as 2148916233 exceed int's range.
    /// </summary>
    [LoggerMessage(EventId = 5002, Level = LogLevel.Warning, Message = "XSTS refused the sign-in with XErr {XErr}")]
    public static partial void XstsRefused(ILogger logger, long xErr);
}
