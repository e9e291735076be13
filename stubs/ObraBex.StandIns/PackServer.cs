// Stands in for the pack's own content server: the signed content manifest (Fabric pinned, two
// mods and a config file), the signed news feed (two posts, a patch note and one post missing its
// title), and a signed update feed for a newer launcher with its files.
using System.Text;
using System.Text.Json.Nodes;

namespace ObraBex.StandIns;

public sealed class PackServer(Signer signer, string updateVersion)
{
    public const string Host = "pack.obrabex.example";

    public void Register(Site site)
    {
        var generated = DateTimeOffset.UtcNow;
        var files = new JsonArray(
            PackFile(site, "Fabric API", "mods/fabric-api.jar", "mod", "0.102.0",
                Site.Zip(("fabric.mod.json", "{\"id\":\"fabric-api\",\"version\":\"0.102.0\"}"))),
            PackFile(site, "Sodium", "mods/sodium.jar", "mod", "0.6.0",
                Site.Zip(("fabric.mod.json", "{\"id\":\"sodium\",\"version\":\"0.6.0\"}"))),
            PackFile(site, "ObraBex settings", "config/obrabex.toml", "config", "1",
                Encoding.UTF8.GetBytes("# The pack's own settings.\nshowCoordinates = true\n")));
        site.Add(Host, "/manifest.json", signer.Sign(new JsonObject
        {
            ["schemaVersion"] = 1,
            ["launcherMinimumVersion"] = "1.0.0",
            ["minecraftVersion"] = Mojang.MinecraftVersion,
            ["loader"] = new JsonObject { ["kind"] = "fabric", ["version"] = Fabric.LoaderVersion },
            ["generatedUtc"] = generated.ToString("O"),
            ["files"] = files,
        }.ToJsonString()));

        site.Add(Host, "/news.json", signer.Sign(new JsonObject
        {
            ["kind"] = "obrabex-news",
            ["schemaVersion"] = 1,
            ["publishedUtc"] = generated.ToString("O"),
            ["news"] = new JsonArray(
                Post("season-3", "Season 3 starts Friday", "A fresh world with the Create mod.", "https://" + Host + "/season-3", generated.AddDays(-1)),
                Post("maintenance", "Maintenance on Sunday", "The server restarts at 04:00 UTC.", null, generated.AddDays(-3)),
                new JsonObject { ["id"] = "untitled", ["summary"] = "This post has no title.", ["publishedUtc"] = generated.AddDays(-2).ToString("O") }),
            ["patchNotes"] = new JsonArray(new JsonObject
            {
                ["category"] = "modpack",
                ["version"] = "3.0.0",
                ["releasedUtc"] = generated.AddDays(-1).ToString("O"),
                ["changes"] = new JsonArray("Added Sodium", "Updated Fabric API to 0.102.0"),
            }),
        }.ToJsonString()));

        var executable = Encoding.UTF8.GetBytes($"stand-in ObraBex.exe {updateVersion}\n");
        var library = Encoding.UTF8.GetBytes($"stand-in ObraBex.dll {updateVersion}\n");
        site.Add(Host, "/update.json", signer.Sign(new JsonObject
        {
            ["kind"] = "obrabex-update",
            ["schemaVersion"] = 1,
            ["version"] = updateVersion,
            ["publishedUtc"] = generated.ToString("O"),
            ["releaseNotes"] = "Faster downloads and a clearer repair report.",
            ["files"] = new JsonArray(UpdateFile(site, "ObraBex.exe", executable), UpdateFile(site, "ObraBex.dll", library)),
        }.ToJsonString()));
    }

    private static JsonObject PackFile(Site site, string name, string path, string category, string version, byte[] body) => new()
    {
        ["name"] = name,
        ["path"] = path,
        ["url"] = site.Add(Host, "/files/" + path, body),
        ["sha256"] = Site.Sha256(body),
        ["size"] = body.Length,
        ["version"] = version,
        ["required"] = true,
        ["category"] = category,
    };

    private JsonObject UpdateFile(Site site, string name, byte[] body) => new()
    {
        ["name"] = name,
        ["url"] = site.Add(Host, $"/launcher/{updateVersion}/{name}", body),
        ["sha256"] = Site.Sha256(body),
        ["size"] = body.Length,
    };

    private static JsonObject Post(string id, string title, string summary, string? link, DateTimeOffset published)
    {
        var post = new JsonObject
        {
            ["id"] = id,
            ["title"] = title,
            ["summary"] = summary,
            ["body"] = summary + " See you there.",
            ["publishedUtc"] = published.ToString("O"),
        };
        if (link is not null)
        {
            post["linkUrl"] = link;
        }

        return post;
    }
}
