using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ObraBex.Core.Services;

namespace ObraBex.Authentication.Xbox;

/// <summary>
/// Exchanges a Microsoft access token for the Xbox Live identity Minecraft's account server trades for
/// a session: a user-authenticate call followed by an XSTS authorize call.
/// </summary>
public sealed class XboxLiveClient
{
    /// <summary>The named <c>HttpClient</c> for login. Xbox calls go to fixed Microsoft hosts, so no profile base address is wanted.</summary>
    public const string HttpClientName = "obrabex-auth";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<XboxLiveClient> _logger;

    /// <summary>Creates the client from DI.</summary>
    public XboxLiveClient(IHttpClientFactory httpClientFactory, ILogger<XboxLiveClient> logger)
    {
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(logger);

        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>Trades a Microsoft access token for the Xbox identity, or throws <see cref="XboxAuthenticationException"/>.</summary>
    public async Task<XboxIdentity> AuthenticateAsync(string microsoftAccessToken, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(microsoftAccessToken);

        // Both calls use one named client, so its handler settings apply to both hosts.
        var client = _httpClientFactory.CreateClient(HttpClientName);

        var userToken = (await AuthenticateUserAsync(client, microsoftAccessToken, cancellationToken).ConfigureAwait(false)).Token;
        // A success response can still lack the token, and sending an empty token to XSTS would
        // only fail there with a less useful error.
        if (string.IsNullOrEmpty(userToken))
            throw new XboxAuthenticationException(AuthenticationFailure.ActionFailed, "Xbox Live returned no user token.");

        // XSTS must come second because it takes the user token from the first call as its only
        // credential.
        var xsts = await AuthorizeAsync(client, userToken, cancellationToken).ConfigureAwait(false);
        // Both parts are needed to build the identity token, so a success response missing either
        // is a failure rather than a half-built identity.
        if (string.IsNullOrEmpty(xsts.Token) || string.IsNullOrEmpty(xsts.UserHash))
            throw new XboxAuthenticationException(AuthenticationFailure.ActionFailed, "Xbox Live returned an XSTS response without a token or user hash.");

        XboxLog.Authenticated(_logger, xsts.Xuid ?? "(none)", xsts.NotAfter);
        return new XboxIdentity(xsts.Token, xsts.UserHash, xsts.Xuid, xsts.NotAfter);
    }

    private static async Task<XboxTokenResponse> AuthenticateUserAsync(
        HttpClient client, string microsoftAccessToken, CancellationToken cancellationToken)
    {
        // The Microsoft token goes in with a "d=" prefix inside the RPS ticket; these fixed values
        // form the request shape the user-authenticate endpoint accepts.
        var request = new XboxAuthenticateRequest(
            new XboxAuthenticateProperties("RPS", "user.auth.xboxlive.com", $"d={microsoftAccessToken}"),
            RelyingParty: "http://auth.xboxlive.com",
            TokenType: "JWT");

        using var response = await client.PostAsJsonAsync("https://user.auth.xboxlive.com/user/authenticate", request, cancellationToken).ConfigureAwait(false);
        // Only 401 counts as a sign-in error; any other failure status is treated as the provider
        // being unavailable, so callers can suggest retrying later rather than signing in again.
        if (!response.IsSuccessStatusCode)
        {
            // A 401 here means the Microsoft token is no good after all, which is still a login error.
            throw new XboxAuthenticationException(
                response.StatusCode == HttpStatusCode.Unauthorized
                    ? AuthenticationFailure.ActionFailed
                    : AuthenticationFailure.ProviderUnavailable,
                $"Xbox Live rejected the Microsoft sign-in (HTTP {(int)response.StatusCode}).");
        }

        return await ReadAsync(response, cancellationToken).ConfigureAwait(false);
    }

    private async Task<XboxTokenResponse> AuthorizeAsync(
        HttpClient client, string userToken, CancellationToken cancellationToken)
    {
        // The relying party names Minecraft's services, so the XSTS token is scoped to the account
        // server that consumes the identity.
        var request = new XstsAuthorizeRequest(
            new XstsAuthorizeProperties("RETAIL", [userToken]),
            RelyingParty: "rp://api.minecraftservices.com/",
            TokenType: "JWT");

        using var response = await client.PostAsJsonAsync("https://xsts.auth.xboxlive.com/xsts/authorize", request, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
            return await ReadAsync(response, cancellationToken).ConfigureAwait(false);

        // XSTS refuses age and region problems with an error code rather than a readable reason;
        // naming them is what turns a dead end into something someone can act on.
        throw await DescribeXstsFailureAsync(response, cancellationToken).ConfigureAwait(false);
    }

    private async Task<XboxAuthenticationException> DescribeXstsFailureAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        XstsErrorResponse? error = null;
        try
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // An empty body would make the deserializer throw, so it is skipped rather than
            // caught.
            if (body.Length > 0)
                error = JsonSerializer.Deserialize<XstsErrorResponse>(body);
        }
        catch (JsonException)
        {
            // A non-JSON error page leaves us with the status line alone, which is still a report.
        }

        // An empty body or one that failed to parse ends up here, so the exception carries only
        // the HTTP status and is not logged as an XSTS refusal. A server error is the service
        // being unavailable, as on the first call, not a refused sign-in.
        if (error is null)
            return new XboxAuthenticationException(
                (int)response.StatusCode >= 500 ? AuthenticationFailure.ProviderUnavailable : AuthenticationFailure.ActionFailed,
                $"Xbox Live refused the sign-in (HTTP {(int)response.StatusCode}).");

        // Logs only the numeric code, never the tokens or response body.
        XboxLog.XstsRefused(_logger, error.XErr);

        // Only the codes listed here get a specific reason and failure kind; any other code still
        // reaches the user, with the raw number in invariant digits so it reads the same in every
        // locale.
        return error.XErr switch
        {
            2148916227 => new XboxAuthenticationException(
                AuthenticationFailure.ActionFailed,
                "This account has been banned from Xbox Live."),
            2148916233 => new XboxAuthenticationException(
                AuthenticationFailure.NoXboxAccount,
                "This Microsoft account has no Xbox profile. Creating one is free and takes a minute at xbox.com; sign in again afterwards."),
            2148916235 => new XboxAuthenticationException(
                AuthenticationFailure.AccountUnavailable,
                "Xbox Live is not available in this account's country or region."),
            2148916238 => new XboxAuthenticationException(
                AuthenticationFailure.ChildAccountManagement,
                "This account is under 18 and must be added to a Microsoft family group by an adult before it can sign in."),
            2148916236 or 2148916237 => new XboxAuthenticationException(
                AuthenticationFailure.AccountUnavailable,
                "This account needs adult verification before it can use Xbox Live."),
            _ => new XboxAuthenticationException(AuthenticationFailure.ActionFailed,
                $"Xbox Live refused the sign-in (code {error.XErr.ToString(CultureInfo.InvariantCulture)})."),
        };
    }

    /// <summary>
    /// A JSON null body deserializes to null, and it is turned into a login failure instead of a
    /// null result.
    /// </summary>
    private static async Task<XboxTokenResponse> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken) =>
        await response.Content.ReadFromJsonAsync<XboxTokenResponse>(cancellationToken).ConfigureAwait(false)
        ?? throw new XboxAuthenticationException(AuthenticationFailure.ActionFailed, "Xbox Live returned an empty response.");
}
