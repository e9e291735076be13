/*
 * Signs a player into Minecraft from a finished Xbox sign-in using three ordered requests on one
 * HTTP client. First the Xbox identity token is posted to get a bearer token, then the bearer
 * token is used to check the account's entitlements, and finally it is used to read the profile
 * that becomes a MinecraftLogin. Each step throws XboxAuthenticationException with its own
 * AuthenticationFailure, so a failing step stops the ones after it. The token lifetime from the
 * first response is carried through to the last step, where the expiry is computed. Nothing is
 * kept between SignInAsync calls; each call repeats all three requests.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using ObraBex.Authentication.Xbox;
using ObraBex.Core.Services;

namespace ObraBex.Authentication.Minecraft;

/// <summary>
/// Exchanges an <see cref="XboxIdentity"/> for a Minecraft bearer token, verifies the account
/// owns the game, and reads the player's profile.
/// </summary>
public sealed class MinecraftServicesClient
{
    private const string LoginUrl = "https://api.minecraftservices.com/authentication/login_with_xbox";
    private const string EntitlementsUrl = "https://api.minecraftservices.com/entitlements/mcstore";
    private const string ProfileUrl = "https://api.minecraftservices.com/minecraft/profile";

    /// <summary>Item names that mean "this account owns Minecraft".</summary>
    private static readonly string[] OwnershipEntitlements = ["product_minecraft", "game_minecraft"];

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<MinecraftServicesClient> _logger;

    /// <summary>Creates a client over the named HTTP client <c>obrabex-auth</c>.</summary>
    public MinecraftServicesClient(IHttpClientFactory httpClientFactory, ILogger<MinecraftServicesClient> logger)
    {
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(logger);

        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Runs the Minecraft half of authentication against a completed Xbox sign-in.
    /// </summary>
    /// <exception cref="XboxAuthenticationException">
    /// Minecraft refused the sign-in or this launcher (<see cref="AuthenticationFailure.ClientRejected"/>,
    /// <see cref="AuthenticationFailure.AccountDenied"/>), the account does not own the game
    /// (<see cref="AuthenticationFailure.NotOwned"/>), or it has no usable profile yet
    /// (<see cref="AuthenticationFailure.ProfileUnavailable"/>).
    /// </exception>
    public async Task<MinecraftLogin> SignInAsync(XboxIdentity identity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);

        // One client is created per sign-in and shared by all three helper calls.
        HttpClient client = _httpClientFactory.CreateClient("obrabex-auth");

        MinecraftLoginResponse login = await ExchangeAsync(client, identity, cancellationToken).ConfigureAwait(false);
        string? accessToken = login.AccessToken;
        // A null or empty token is rejected here, before any request sends it as a Bearer header.
        if (accessToken is null or { Length: 0 })
        {
            throw new XboxAuthenticationException(
                AuthenticationFailure.UnknownError,
                "Minecraft Services returned no access token.");
        }

        // Ownership is checked before the profile is read, so an account without the game ends
        // with NotOwned rather than a profile failure.
        await VerifyOwnershipAsync(client, accessToken, cancellationToken).ConfigureAwait(false);
        return await ReadProfileAsync(client, accessToken, login.ExpiresInSeconds, cancellationToken).ConfigureAwait(false);
    }

    private async Task<MinecraftLoginResponse> ExchangeAsync(HttpClient client, XboxIdentity identity, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await client.PostAsJsonAsync(
            LoginUrl, new LoginWithXboxRequest(identity.IdentityToken), cancellationToken).ConfigureAwait(false);

        if (response.IsSuccessStatusCode)
        {
            // A 2xx response whose body is JSON null deserializes to null and is reported as
            // UnknownError. A body missing access_token yields a null AccessToken, which
            // SignInAsync then rejects.
            return await response.Content
                .ReadFromJsonAsync<MinecraftLoginResponse>(cancellationToken)
                .ConfigureAwait(false)
                ?? throw new XboxAuthenticationException(
                    AuthenticationFailure.UnknownError,
                    "Minecraft Services returned an empty login response.");
        }

        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            // 403 means the caller itself is not approved; no amount of retrying the user's
            // own account will change it, so this is reported distinctly.
            MinecraftLog.NotAuthorised(_logger);
            throw new XboxAuthenticationException(
                AuthenticationFailure.ClientRejected,
                "Minecraft rejected this launcher's application registration. This is a problem with the launcher, not with your account - it needs approval from Microsoft before sign-in can work.");
        }

        // All other failures end up here. A 401 is blamed on the user's account (AccountDenied);
        // anything else, such as a 429 or 500, becomes ServiceError, and the numeric status goes
        // into the message.
        throw new XboxAuthenticationException(
            response.StatusCode == HttpStatusCode.Unauthorized
                ? AuthenticationFailure.AccountDenied
                : AuthenticationFailure.ServiceError,
            $"Minecraft Services refused the sign-in (HTTP {(int)response.StatusCode}).");
    }

    private async Task VerifyOwnershipAsync(HttpClient client, string accessToken, CancellationToken cancellationToken)
    {
        // The Bearer header is set on each request rather than on the client's default headers, so
        // the shared client itself never holds the token.
        using var request = new HttpRequestMessage(HttpMethod.Get, EntitlementsUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using HttpResponseMessage response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Any non-success status here, including a 401, becomes ServiceError; unlike
        // ExchangeAsync, there is no per-status mapping.
        if (!response.IsSuccessStatusCode)
        {
            throw new XboxAuthenticationException(
                AuthenticationFailure.ServiceError,
                $"Could not check game ownership (HTTP {(int)response.StatusCode}).");
        }

        EntitlementsResponse? body = await response.Content
            .ReadFromJsonAsync<EntitlementsResponse>(cancellationToken)
            .ConfigureAwait(false);

        // The name comparison ignores case, so an item named "GAME_MINECRAFT" counts as ownership.
        // A null body, null items, an empty list, or only null or empty names make the expression
        // null or false, and "== true" turns either into false.
        bool owns = body?.Items?.Any(item =>
            item.Name is { Length: > 0 } name
            && OwnershipEntitlements.Contains(name, StringComparer.OrdinalIgnoreCase)) == true;

        if (!owns)
        {
            MinecraftLog.NotOwned(_logger);
            throw new XboxAuthenticationException(
                AuthenticationFailure.NotOwned,
                "This Microsoft account does not own Minecraft: Java Edition.");
        }
    }

    private async Task<MinecraftLogin> ReadProfileAsync(HttpClient client, string accessToken, int expiresInSeconds, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ProfileUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using HttpResponseMessage response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // 404 is a real, common answer here rather than an error in the loose sense: the account
        // owns the game but has never picked a username, which only the official launcher does.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new XboxAuthenticationException(
                AuthenticationFailure.ProfileUnavailable,
                "This account owns Minecraft but has not chosen a username yet. Sign in to the official Minecraft launcher once to pick one, then come back.");
        }

        // Only non-404 statuses reach this check.
        if (!response.IsSuccessStatusCode)
        {
            throw new XboxAuthenticationException(
                AuthenticationFailure.ServiceError,
                $"Could not read the Minecraft profile (HTTP {(int)response.StatusCode}).");
        }

        MinecraftProfileResponse? profile = await response.Content
            .ReadFromJsonAsync<MinecraftProfileResponse>(cancellationToken)
            .ConfigureAwait(false);

        // All three conditions must hold: a non-empty id, a non-empty name, and an id that parses
        // as a Guid. Guid.TryParse accepts both the dashed form and the 32-hex-digit form without
        // dashes.
        if (profile?.Id is not { Length: > 0 } idText
            || profile.Name is not { Length: > 0 } name
            || !Guid.TryParse(idText, out Guid uuid))
        {
            throw new XboxAuthenticationException(
                AuthenticationFailure.ProfileUnavailable,
                "Minecraft returned a profile without a usable id or name.");
        }

        Uri? skinUrl = null;
        // Takes the first skin whose state is "ACTIVE", in any case. If there are no skins, none
        // is active, or the active one has a null Url, skinUrl stays null.
        string? skin = profile.Skins?.FirstOrDefault(s => string.Equals(s.State, "ACTIVE", StringComparison.OrdinalIgnoreCase))?.Url;
        if (skin is not null)
        {
            // The return value is ignored on purpose. A relative or malformed URL leaves skinUrl
            // null instead of failing the sign-in.
            Uri.TryCreate(skin, UriKind.Absolute, out skinUrl);
        }

        // The expiry is counted from when the profile is read, not from when the token was issued,
        // so it lands slightly after the server's own expiry. A zero or negative expires_in,
        // including a missing field that defaults to 0, falls back to 86,400 seconds; for example,
        // 3600 gives now plus one hour, while 0 gives now plus one day.
        DateTimeOffset expiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds > 0 ? expiresInSeconds : 86_400);

        // Only the username, UUID and expiry are logged, never the token.
        MinecraftLog.SignedIn(_logger, name, uuid, expiresAt);

        return new MinecraftLogin(uuid, name, accessToken, expiresAt, skinUrl);
    }
}
