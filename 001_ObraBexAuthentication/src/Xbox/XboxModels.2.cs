/*
 * Records that map Xbox XBL or XSTS token responses and XSTS error bodies from JSON by exact
 * property names. UserHash and Xuid are read from the first "xui" display claim of a token
 * response.
 */
using System.Text.Json.Serialization;

namespace ObraBex.Authentication.Xbox;

/// <summary>An XBL or XSTS token response.</summary>
internal sealed record XboxTokenResponse(
    [property: JsonPropertyName("IssueInstant")] DateTimeOffset IssueInstant,
    [property: JsonPropertyName("NotAfter")] DateTimeOffset NotAfter,
    [property: JsonPropertyName("Token")] string Token,
    [property: JsonPropertyName("DisplayClaims")] XboxDisplayClaims? DisplayClaims)
{
    /// <summary>
    /// This is null when DisplayClaims or "xui" is missing or the list is empty. Only the first
    /// claim is read, and any later claims are ignored.
    /// </summary>
    public string? UserHash => DisplayClaims?.Xui is { Count: > 0 } claims ? claims[0].UserHash : null;

    public string? Xuid => DisplayClaims?.Xui is { Count: > 0 } claims ? claims[0].Xuid : null;
}

internal sealed record XboxDisplayClaims([property: JsonPropertyName("xui")] IReadOnlyList<XboxUserClaim>? Xui);

/// <summary>
/// Both fields are nullable, so a claim that lacks "uhs" or "xid" still deserializes.
/// </summary>
internal sealed record XboxUserClaim(
    [property: JsonPropertyName("uhs")] string? UserHash,
    [property: JsonPropertyName("xid")] string? Xuid);

/// <summary>XSTS error body carrying an XErr code.</summary>
internal sealed record XstsErrorResponse(
    [property: JsonPropertyName("Identity")] string? Identity,
    [property: JsonPropertyName("XErr")] long XErr,
    [property: JsonPropertyName("Message")] string? Message,
    [property: JsonPropertyName("Redirect")] string? Redirect);
