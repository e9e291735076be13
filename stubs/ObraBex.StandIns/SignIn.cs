// Stands in for Xbox Live (user.auth and XSTS) and Minecraft Services (login_with_xbox,
// entitlements, profile). Which token owns the game, has no Xbox profile, is a child or has no
// Minecraft profile comes from accounts.json beside the program; every token it issues is
// checked on the next call.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObraBex.StandIns;

/// <summary>One account of accounts.json.</summary>
public sealed record StandInAccount(
    string Token, string Username, string Uuid, bool XboxProfile, bool Child, bool OwnsGame, bool MinecraftProfile);

/// <summary>The sign-in exchanges, over the accounts file.</summary>
public sealed class SignIn
{
    private const long NoXboxProfile = 2148916233;
    private const long ChildAccount = 2148916238;

    private readonly Dictionary<string, StandInAccount> _byMicrosoftToken;
    private readonly ConcurrentDictionary<string, StandInAccount> _userTokens = new();
    private readonly ConcurrentDictionary<string, StandInAccount> _xstsTokens = new();
    private readonly ConcurrentDictionary<string, StandInAccount> _accessTokens = new();

    public SignIn(string accountsPath)
    {
        var file = JsonNode.Parse(File.ReadAllText(accountsPath))!["accounts"]!;
        var accounts = file.Deserialize<List<StandInAccount>>(new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        _byMicrosoftToken = accounts.ToDictionary(a => a.Token, StringComparer.Ordinal);
    }

    public static string DefaultAccountsPath => Path.Combine(AppContext.BaseDirectory, "accounts.json");

    public void Register(Site site)
    {
        site.Handle("user.auth.xboxlive.com", "/user/authenticate", (_, body) =>
        {
            var ticket = body?["Properties"]?["RpsTicket"]?.GetValue<string>() ?? string.Empty;
            if (!ticket.StartsWith("d=", StringComparison.Ordinal) || !_byMicrosoftToken.TryGetValue(ticket[2..], out var account))
            {
                return (401, null);
            }

            return (200, Token(_userTokens, account, xuid: false));
        });

        site.Handle("xsts.auth.xboxlive.com", "/xsts/authorize", (_, body) =>
        {
            var userToken = body?["Properties"]?["UserTokens"]?[0]?.GetValue<string>() ?? string.Empty;
            if (!_userTokens.TryGetValue(userToken, out var account))
            {
                return (401, null);
            }

            if (!account.XboxProfile || account.Child)
            {
                return (401, new JsonObject
                {
                    ["Identity"] = "0",
                    ["XErr"] = account.Child ? ChildAccount : NoXboxProfile,
                    ["Message"] = string.Empty,
                    ["Redirect"] = "https://start.ui.xboxlive.com/",
                });
            }

            return (200, Token(_xstsTokens, account, xuid: true));
        });

        site.Handle("api.minecraftservices.com", "/authentication/login_with_xbox", (_, body) =>
        {
            // "XBL3.0 x=<user hash>;<XSTS token>"
            var identity = body?["identityToken"]?.GetValue<string>() ?? string.Empty;
            var separator = identity.IndexOf(';', StringComparison.Ordinal);
            if (separator < 0 || !_xstsTokens.TryGetValue(identity[(separator + 1)..], out var account)
                || identity[..separator] != "XBL3.0 x=" + UserHash(account))
            {
                return (401, null);
            }

            var accessToken = "mc-" + Guid.NewGuid().ToString("N");
            _accessTokens[accessToken] = account;
            return (200, new JsonObject { ["access_token"] = accessToken, ["token_type"] = "Bearer", ["expires_in"] = 86400 });
        });

        site.Handle("api.minecraftservices.com", "/entitlements/mcstore", (request, _) =>
            Bearer(request) is not { } account ? (401, null)
            : (200, new JsonObject
            {
                ["items"] = account.OwnsGame
                    ? new JsonArray(new JsonObject { ["name"] = "product_minecraft" }, new JsonObject { ["name"] = "game_minecraft" })
                    : new JsonArray(),
            }));

        site.Handle("api.minecraftservices.com", "/minecraft/profile", (request, _) =>
            Bearer(request) is not { } account ? (401, null)
            : !account.MinecraftProfile ? (404, new JsonObject { ["error"] = "NOT_FOUND" })
            : (200, new JsonObject
            {
                ["id"] = account.Uuid,
                ["name"] = account.Username,
                ["skins"] = new JsonArray(new JsonObject { ["state"] = "ACTIVE", ["url"] = "https://textures.minecraft.net/texture/" + account.Uuid }),
            }));
    }

    private StandInAccount? Bearer(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"] ?? string.Empty;
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && _accessTokens.TryGetValue(header[7..], out var account)
            ? account
            : null;
    }

    private static string UserHash(StandInAccount account) => Site.Sha1(System.Text.Encoding.UTF8.GetBytes(account.Uuid))[..16];

    private static JsonObject Token(ConcurrentDictionary<string, StandInAccount> issued, StandInAccount account, bool xuid)
    {
        var token = Guid.NewGuid().ToString("N");
        issued[token] = account;
        var claim = new JsonObject { ["uhs"] = UserHash(account) };
        if (xuid)
        {
            claim["xid"] = "2535" + account.Uuid[..12];
        }

        return new JsonObject
        {
            ["IssueInstant"] = DateTimeOffset.UtcNow.ToString("O"),
            ["NotAfter"] = DateTimeOffset.UtcNow.AddHours(16).ToString("O"),
            ["Token"] = token,
            ["DisplayClaims"] = new JsonObject { ["xui"] = new JsonArray(claim) },
        };
    }
}
