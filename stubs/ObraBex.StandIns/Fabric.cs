// Stands in for Fabric's meta service (the launcher profile of one loader on one Minecraft
// version) and its Maven repository (the loader library, with the .sha1 beside it). The profile
// carries no checksums, as Fabric publishes it.
using System.Text;
using System.Text.Json.Nodes;

namespace ObraBex.StandIns;

public static class Fabric
{
    public const string LoaderVersion = "0.16.5";
    public const string MainClass = "net.fabricmc.loader.impl.launch.knot.KnotClient";

    private const string Maven = "maven.fabricmc.net";

    public static string ProfileId => $"fabric-loader-{LoaderVersion}-{Mojang.MinecraftVersion}";

    public static void Register(Site site)
    {
        foreach (var (artifact, version) in new[] { ("fabric-loader", LoaderVersion), ("intermediary", Mojang.MinecraftVersion) })
        {
            var jar = Site.Zip(("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\n"), ($"net/fabricmc/{artifact}.class", $"stand-in {artifact} {version}"));
            var path = $"/net/fabricmc/{artifact}/{version}/{artifact}-{version}.jar";
            site.Add(Maven, path, jar);
            site.Add(Maven, path + ".sha1", Encoding.UTF8.GetBytes(Site.Sha1(jar)), "text/plain");
        }

        site.Add("meta.fabricmc.net", $"/v2/versions/loader/{Mojang.MinecraftVersion}/{LoaderVersion}/profile/json", new JsonObject
        {
            ["id"] = ProfileId,
            ["inheritsFrom"] = Mojang.MinecraftVersion,
            ["releaseTime"] = "2024-09-06T00:00:00+00:00",
            ["time"] = "2024-09-06T00:00:00+00:00",
            ["type"] = "release",
            ["mainClass"] = MainClass,
            ["arguments"] = new JsonObject { ["game"] = new JsonArray(), ["jvm"] = new JsonArray("-DFabricMcEmu= net.minecraft.client.main.Main ") },
            ["libraries"] = new JsonArray(
                new JsonObject { ["name"] = $"net.fabricmc:fabric-loader:{LoaderVersion}", ["url"] = $"https://{Maven}/" },
                new JsonObject { ["name"] = $"net.fabricmc:intermediary:{Mojang.MinecraftVersion}", ["url"] = $"https://{Maven}/" }),
        }.ToJsonString());
    }
}
