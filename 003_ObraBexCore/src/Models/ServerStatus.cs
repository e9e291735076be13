namespace ObraBex.Core.Models;

/// <summary>
/// Immutable Minecraft server-list status sample.
/// </summary>
public sealed record ServerStatus(
    bool IsOnline,
    int? PlayersOnline,
    int? PlayerLimit,
    TimeSpan? Ping,
    string? VersionName,
    string? Motd,
    DateTimeOffset CheckedUtc)
{
    /// <summary>
    /// Creates an offline status sample.
    /// </summary>
    /// <param name="checkedUtc">The UTC time when the offline status was checked.</param>
    /// <returns>An <see cref="ServerStatus"/> instance representing an offline server.</returns>
    public static ServerStatus Offline(DateTimeOffset checkedUtc) =>
        new(false, null, null, null, null, null, checkedUtc);

    /// <summary>
    /// Gets a formatted player summary, or "--" when unavailable.
    /// </summary>
    public string PlayerSummary =>
        PlayersOnline is not null && PlayerLimit is not null
            ? $"{PlayersOnline} / {PlayerLimit}"
            : "--";

    /// <summary>
    /// Gets a formatted ping summary, or "--" when unavailable.
    /// </summary>
    public string PingSummary =>
        Ping is not null ? $"{(int)Ping.Value.TotalMilliseconds} ms" : "--";
}
