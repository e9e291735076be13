namespace ObraBex.Core.Models;

/// <summary>
/// A signed-in Minecraft session: the profile plus the short-lived access token used to
/// launch Minecraft and the XUID required by Microsoft-authenticated servers.
/// </summary>
public sealed class MinecraftSession
{
    /// <summary>
    /// Account must be non-null and the token non-blank, otherwise construction throws; the expiry
    /// is stored without any range check.
    /// </summary>
    public MinecraftSession(MinecraftAccount account, string accessToken, DateTimeOffset expiresAtUtc, string? xuid = null)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);

        Account = account;
        AccessToken = accessToken;
        ExpiresAtUtc = expiresAtUtc;
        Xuid = xuid;
    }

    public MinecraftAccount Account { get; }

    /// <summary>XUID for secure chat on Microsoft-authenticated servers; null for offline sessions.</summary>
    public string? Xuid { get; }

    /// <summary>Bearer token passed to Minecraft as its access token.</summary>
    public string AccessToken { get; }

    public DateTimeOffset ExpiresAtUtc { get; }

    /// <summary>True when the session needs a refresh before the next launch.</summary>
    public bool IsExpired(DateTimeOffset now) => now >= ExpiresAtUtc - TimeSpan.FromMinutes(1);

    /// <summary>
    /// Omits the access token so logging a session does not print it.
    /// </summary>
    public override string ToString() => $"MinecraftSession({Account.Username}, expires {ExpiresAtUtc:u})";
}
