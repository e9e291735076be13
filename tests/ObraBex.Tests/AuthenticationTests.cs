using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using ObraBex.Authentication.Minecraft;
using ObraBex.Authentication.Storage;
using ObraBex.Authentication.Xbox;
using ObraBex.Core.Models;
using ObraBex.Core.Services;

namespace ObraBex.Tests;

public class SignInTests
{
    private const string Uuid = "2b7e1516a3c04d2b8f9e1c7b2a9d0e11";

    /// <summary>Answers as Xbox Live and Minecraft Services do, with one step changeable.</summary>
    private static FakeHttp Services(
        Func<HttpRequestMessage, HttpResponseMessage?>? overrides = null,
        string entitlements = """{"items":[{"name":"product_minecraft"},{"name":"game_minecraft"}]}""") => new(request =>
    {
        if (overrides?.Invoke(request) is { } answer)
        {
            return answer;
        }

        return request.RequestUri!.AbsoluteUri switch
        {
            "https://user.auth.xboxlive.com/user/authenticate" => FakeHttp.Json(
                """{"IssueInstant":"2026-01-01T00:00:00Z","NotAfter":"2026-01-02T00:00:00Z","Token":"user-token","DisplayClaims":{"xui":[{"uhs":"hash"}]}}"""),
            "https://xsts.auth.xboxlive.com/xsts/authorize" => FakeHttp.Json(
                """{"IssueInstant":"2026-01-01T00:00:00Z","NotAfter":"2026-01-02T00:00:00Z","Token":"xsts-token","DisplayClaims":{"xui":[{"uhs":"hash","xid":"2535"}]}}"""),
            "https://api.minecraftservices.com/authentication/login_with_xbox" => FakeHttp.Json(
                """{"access_token":"mc-token","expires_in":3600}"""),
            "https://api.minecraftservices.com/entitlements/mcstore" => FakeHttp.Json(entitlements),
            "https://api.minecraftservices.com/minecraft/profile" => FakeHttp.Json(
                $$"""{"id":"{{Uuid}}","name":"Steve","skins":[{"state":"ACTIVE","url":"https://textures.example/skin.png"}]}"""),
            _ => FakeHttp.Status(HttpStatusCode.NotFound),
        };
    });

    private static async Task<MinecraftLogin> SignInAsync(FakeHttp http)
    {
        var identity = await new XboxLiveClient(http, NullLogger<XboxLiveClient>.Instance).AuthenticateAsync("ms-token");
        return await new MinecraftServicesClient(http, NullLogger<MinecraftServicesClient>.Instance).SignInAsync(identity);
    }

    private static HttpResponseMessage? Xsts(HttpRequestMessage request, long code) =>
        request.RequestUri!.Host == "xsts.auth.xboxlive.com"
            ? FakeHttp.Json($$"""{"Identity":"0","XErr":{{code}},"Message":"","Redirect":"https://start.ui.xboxlive.com"}""", HttpStatusCode.Unauthorized)
            : null;

    [Fact]
    public async Task ASignInReachesAMinecraftLogin()
    {
        var http = Services();
        var login = await SignInAsync(http);

        Assert.Equal(Guid.Parse(Uuid), login.Uuid);
        Assert.Equal("Steve", login.Username);
        Assert.Equal("mc-token", login.AccessToken);
        Assert.Equal(new Uri("https://textures.example/skin.png"), login.SkinUrl);
        Assert.Contains("XBL3.0 x=hash;xsts-token", await http.Requests[2].Content!.ReadAsStringAsync());
        Assert.Equal("Bearer mc-token", http.Requests[4].Headers.Authorization!.ToString());
    }

    [Theory]
    [InlineData(2148916233, AuthenticationFailure.NoXboxAccount, "no Xbox profile")]
    [InlineData(2148916238, AuthenticationFailure.ChildAccountManagement, "under 18")]
    [InlineData(2148916235, AuthenticationFailure.AccountUnavailable, "country or region")]
    [InlineData(2148916227, AuthenticationFailure.ActionFailed, "banned")]
    [InlineData(2148916999, AuthenticationFailure.ActionFailed, "code 2148916999")]
    public async Task XstsRefusalsAreNamed(long code, AuthenticationFailure failure, string message)
    {
        var error = await Assert.ThrowsAsync<XboxAuthenticationException>(() => SignInAsync(Services(r => Xsts(r, code))));
        Assert.Equal(failure, error.Failure);
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task MinecraftServicesRefusalsAreNamed()
    {
        var rejected = await Assert.ThrowsAsync<XboxAuthenticationException>(() => SignInAsync(Services(r =>
            r.RequestUri!.AbsolutePath.EndsWith("login_with_xbox", StringComparison.Ordinal) ? FakeHttp.Status(HttpStatusCode.Forbidden) : null)));
        Assert.Equal(AuthenticationFailure.ClientRejected, rejected.Failure);

        var notOwned = await Assert.ThrowsAsync<XboxAuthenticationException>(() => SignInAsync(Services(entitlements: """{"items":[]}""")));
        Assert.Equal(AuthenticationFailure.NotOwned, notOwned.Failure);

        var noProfile = await Assert.ThrowsAsync<XboxAuthenticationException>(() => SignInAsync(Services(r =>
            r.RequestUri!.AbsolutePath == "/minecraft/profile" ? FakeHttp.Status(HttpStatusCode.NotFound) : null)));
        Assert.Equal(AuthenticationFailure.ProfileUnavailable, noProfile.Failure);
    }
}

public class AccountStoreTests
{
    private readonly string _path = Path.Combine(Fixtures.TempDirectory(), "config", "accounts.json");

    private static MinecraftAccount Account(string name, int minutesAgo, Guid? uuid = null) =>
        new(uuid ?? Guid.NewGuid(), name, "ms-" + name, new Uri("https://textures.example/" + name), DateTimeOffset.UtcNow.AddMinutes(-minutesAgo));

    private AccountStore Store() => new(_path, NullLogger<AccountStore>.Instance);

    [Fact]
    public async Task UpsertKeepsOneEntryPerAccountNewestFirstAndTouchAndRemoveApply()
    {
        using var store = Store();
        var alex = Account("Alex", 10);
        var steve = Account("Steve", 5);
        await store.UpsertAsync(alex);
        await store.UpsertAsync(steve);
        await store.UpsertAsync(alex with { Username = "Alex2", LastUsedUtc = DateTimeOffset.UtcNow });

        var loaded = await Store().LoadAsync();
        Assert.Equal(["Alex2", "Steve"], loaded.Select(a => a.Username));

        Assert.True(await store.TouchAsync(steve.Uuid, DateTimeOffset.UtcNow.AddMinutes(1)));
        Assert.False(await store.TouchAsync(Guid.NewGuid(), DateTimeOffset.UtcNow));
        Assert.Equal(["Steve", "Alex2"], (await store.LoadAsync()).Select(a => a.Username));

        await store.RemoveAsync(steve.Uuid);
        Assert.Equal(["Alex2"], (await store.LoadAsync()).Select(a => a.Username));
    }

    [Fact]
    public async Task ACorruptFileReadsAsEmpty()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await File.WriteAllTextAsync(_path, "[{\"uuid\": 12");
        Assert.Empty(await Store().LoadAsync());
    }
}
