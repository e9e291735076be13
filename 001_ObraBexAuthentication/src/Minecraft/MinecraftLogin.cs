using System.Text.Json.Serialization;

namespace ObraBex.Authentication.Minecraft;

/// <summary>
/// The result of authenticating as a Minecraft player: the public identity plus the bearer
/// token the game client uses to join servers.
/// </summary>
/// <remarks>
/// Treat <see cref="AccessToken"/> as a password: do not log it and do not persist it unless
/// just long enough to hand it to the game.
/// </remarks>
public sealed record MinecraftLogin(
    Guid Uuid,
    string Username,
    string AccessToken,
    DateTimeOffset ExpiresAtUtc,
    Uri? SkinUrl)
{
    /// <summary>Names the player without exposing the access token.</summary>
    public override string ToString() => $"MinecraftLogin({Username}, {Uuid})";
}

// The raw Minecraft Services wire format. These shapes are reverse-engineered and
// undocumented, so they stay internal: callers get MinecraftLogin, not these records.

internal sealed class LoginWithXboxRequest(string identityToken)
{
    [JsonPropertyName("identityToken")]
    public string IdentityToken { get; } = identityToken;
}

/// <summary>
/// expires_in stays 0 when the field is absent, which the client treats as unknown.
/// </summary>
internal sealed class MinecraftLoginResponse
{
    /// <summary>
    /// Null or empty here is rejected by the client before any further call.
    /// </summary>
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; set; }

    [JsonPropertyName("expires_in")]
    public int ExpiresInSeconds { get; set; }
}

internal sealed class EntitlementsResponse
{
    [JsonPropertyName("items")]
    public IReadOnlyList<EntitlementItem>? Items { get; set; }
}

/// <summary>
/// Only Name is read; other fields in each item are ignored.
/// </summary>
internal sealed class EntitlementItem
{
    /// <summary><c>product_minecraft</c> or <c>game_minecraft</c> once ownership is confirmed.</summary>
    [JsonPropertyName("name")]
    public string? Name { get; set; }
}

/// <summary>
/// Id must parse as a Guid, and both Id and Name must be non-empty for the profile to be accepted.
/// </summary>
internal sealed class MinecraftProfileResponse
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("skins")]
    public IReadOnlyList<ProfileSkin>? Skins { get; set; }
}

/// <summary>
/// State is matched against ACTIVE ignoring case; Url must be absolute to be kept.
/// </summary>
internal sealed class ProfileSkin
{
    [JsonPropertyName("state")]
    public string? State { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }
}
