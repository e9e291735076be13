using Microsoft.Extensions.Logging;

namespace ObraBex.Authentication.Minecraft;

/// <summary>
/// Compile-time-generated log messages for the Minecraft exchange.
/// </summary>
/// <remarks>
/// Never pass <c>accessToken</c> to any of these: it is a session credential for the account.
/// </remarks>
internal static partial class MinecraftLog
{
    /// <summary>
    /// Takes the username, uuid and expiry only; the token must never be added as a parameter.
    /// </summary>
    [LoggerMessage(EventId = 5101, Level = LogLevel.Information,
        Message = "Signed in to Minecraft as {Username} ({Uuid}); token valid until {ExpiresAt}")]
    public static partial void SignedIn(ILogger logger, string username, Guid uuid, DateTimeOffset expiresAt);

    /// <summary>
    /// Logged at Error because a 403 is a launcher registration problem that no user action fixes.
    /// </summary>
    [LoggerMessage(EventId = 5102, Level = LogLevel.Error,
        Message = "Minecraft Services returned 403: this launcher's Azure application is not approved")]
    public static partial void NotAuthorised(ILogger logger);

    /// <summary>
    /// Warning rather than Error, since this is an expected outcome for accounts without the game.
    /// </summary>
    [LoggerMessage(EventId = 5103, Level = LogLevel.Warning,
        Message = "The signed-in account does not own Minecraft: Java Edition")]
    public static partial void NotOwned(ILogger logger);
}
