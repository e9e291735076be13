using System.Text.Json.Serialization;

namespace ObraBex.Authentication.Xbox;

// Xbox Live's request shapes for the two sign-in steps.

/// <summary>User-authenticate call: exchanges the Microsoft access token for an Xbox user token.</summary>
internal sealed record XboxAuthenticateRequest(
    [property: JsonPropertyName("Properties")] XboxAuthenticateProperties Properties,
    [property: JsonPropertyName("RelyingParty")] string RelyingParty,
    [property: JsonPropertyName("TokenType")] string TokenType);

/// <summary>The Properties bag of a user-authenticate call.</summary>
internal sealed record XboxAuthenticateProperties(
    [property: JsonPropertyName("AuthMethod")] string AuthMethod,
    [property: JsonPropertyName("SiteName")] string SiteName,
    [property: JsonPropertyName("RpsTicket")] string RpsTicket);

/// <summary>XSTS authorize call: trades the user token for the service token Minecraft's accounts server honours.</summary>
internal sealed record XstsAuthorizeRequest(
    [property: JsonPropertyName("Properties")] XstsAuthorizeProperties Properties,
    [property: JsonPropertyName("RelyingParty")] string RelyingParty,
    [property: JsonPropertyName("TokenType")] string TokenType);

/// <summary>The Properties bag of an XSTS authorize call.</summary>
internal sealed record XstsAuthorizeProperties(
    [property: JsonPropertyName("SandboxId")] string SandboxId,
    [property: JsonPropertyName("UserTokens")] IReadOnlyList<string> UserTokens);
