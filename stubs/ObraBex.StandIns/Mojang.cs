// Stands in for Mojang's piston-meta (version manifest, version JSON, Java runtime index and
// listing) and its download hosts (client jar, libraries, logging config, assets, runtime files).
// Every file is generated here and every digest and size computed from what is served.
using System.Text;
using System.Text.Json.Nodes;

namespace ObraBex.StandIns;

/// <summary>One release, with what it lists, and one Java runtime whose <c>bin/java</c> is the game's stand-in.</summary>
public static class Mojang
{
    public const string MinecraftVersion = "1.21.1";
    public const string JavaComponent = "java-runtime-delta";
    public const string MainClass = "net.minecraft.client.main.Main";

    private const string Meta = "piston-meta.mojang.com";
    private const string Data = "piston-data.mojang.com";
    private const string Libraries = "libraries.minecraft.net";
    private const string Resources = "resources.download.minecraft.net";

    /// <summary>
    /// The game's stand-in: writes the arguments it was started with, one a line, to
    /// launch-args.txt in its working directory and exits 0.
    /// </summary>
    public const string GameScript =
        "#!/bin/sh\n# Stands in for Minecraft: records the command line it was started with.\n" +
        "for argument in \"$@\"; do printf '%s\\n' \"$argument\"; done > launch-args.txt\nexit 0\n";

    public static void Register(Site site)
    {
        var versionJson = Version(site).ToJsonString();
        var versionUrl = site.Add(Meta, $"/v1/packages/{Site.Sha1(Encoding.UTF8.GetBytes(versionJson))}/{MinecraftVersion}.json", versionJson);
        site.Add(Meta, "/mc/game/version_manifest_v2.json", new JsonObject
        {
            ["latest"] = new JsonObject { ["release"] = MinecraftVersion, ["snapshot"] = MinecraftVersion },
            ["versions"] = new JsonArray(new JsonObject
            {
                ["id"] = MinecraftVersion,
                ["type"] = "release",
                ["url"] = versionUrl,
                ["time"] = "2024-08-08T12:24:45+00:00",
                ["releaseTime"] = "2024-08-08T12:24:45+00:00",
                ["sha1"] = Site.Sha1(Encoding.UTF8.GetBytes(versionJson)),
                ["complianceLevel"] = 1,
            }),
        }.ToJsonString());

        RegisterRuntime(site);
    }

    private static JsonObject Download(Site site, string host, string path, byte[] body, string? libraryPath = null)
    {
        var entry = new JsonObject { ["sha1"] = Site.Sha1(body), ["size"] = body.Length, ["url"] = site.Add(host, path, body) };
        if (libraryPath is not null)
        {
            entry["path"] = libraryPath;
        }

        return entry;
    }

    private static JsonObject Library(Site site, string name, string path, byte[] jar, JsonArray? rules = null)
    {
        var library = new JsonObject
        {
            ["name"] = name,
            ["downloads"] = new JsonObject { ["artifact"] = Download(site, Libraries, "/" + path, jar, path) },
        };
        if (rules is not null)
        {
            library["rules"] = rules;
        }

        return library;
    }

    private static JsonArray Linux() => new(new JsonObject { ["action"] = "allow", ["os"] = new JsonObject { ["name"] = "linux" } });

    private static JsonObject Version(Site site)
    {
        var client = Site.Zip(("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\n"), ("net/minecraft/client/main/Main.class", "stand-in client " + MinecraftVersion));
        var brigadier = Site.Zip(("com/mojang/brigadier/CommandDispatcher.class", "stand-in brigadier"));
        var nativesX64 = Site.Zip(("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\n"), ("linux/x64/org/lwjgl/liblwjgl.so", "stand-in lwjgl x86_64"));
        var nativesArm = Site.Zip(("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\n"), ("linux/arm64/org/lwjgl/liblwjgl.so", "stand-in lwjgl arm64"));
        var logging = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><Configuration status=\"WARN\"><Appenders/></Configuration>\n");

        var language = Encoding.UTF8.GetBytes("{\"language.name\": \"English\"}\n");
        var icon = Encoding.UTF8.GetBytes("stand-in icon bytes");
        var objects = new JsonObject();
        foreach (var (name, body) in new[] { ("minecraft/lang/en_us.json", language), ("icons/icon_16x16.png", icon) })
        {
            var hash = Site.Sha1(body);
            site.Add(Resources, $"/{hash[..2]}/{hash}", body);
            objects[name] = new JsonObject { ["hash"] = hash, ["size"] = body.Length };
        }

        var assetIndex = Encoding.UTF8.GetBytes(new JsonObject { ["objects"] = objects }.ToJsonString());
        var assetIndexEntry = Download(site, Meta, $"/v1/packages/{Site.Sha1(assetIndex)}/17.json", assetIndex);
        assetIndexEntry["id"] = "17";
        assetIndexEntry["totalSize"] = language.Length + icon.Length;

        var loggingFile = Download(site, Data, $"/v1/objects/{Site.Sha1(logging)}/client-1.21.2.xml", logging);
        loggingFile["id"] = "client-1.21.2.xml";

        return new JsonObject
        {
            ["id"] = MinecraftVersion,
            ["type"] = "release",
            ["mainClass"] = MainClass,
            ["assets"] = "17",
            ["assetIndex"] = assetIndexEntry,
            ["downloads"] = new JsonObject { ["client"] = Download(site, Data, $"/v1/objects/{Site.Sha1(client)}/client.jar", client) },
            ["javaVersion"] = new JsonObject { ["component"] = JavaComponent, ["majorVersion"] = 21 },
            ["libraries"] = new JsonArray(
                Library(site, "com.mojang:brigadier:1.3.10", "com/mojang/brigadier/1.3.10/brigadier-1.3.10.jar", brigadier),
                Library(site, "org.lwjgl:lwjgl:3.3.3:natives-linux", "org/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3-natives-linux.jar", nativesX64, Linux()),
                Library(site, "org.lwjgl:lwjgl:3.3.3:natives-linux-arm64", "org/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3-natives-linux-arm64.jar", nativesArm, Linux())),
            ["logging"] = new JsonObject
            {
                ["client"] = new JsonObject { ["argument"] = "-Dlog4j.configurationFile=${path}", ["file"] = loggingFile, ["type"] = "log4j2-xml" },
            },
            ["arguments"] = new JsonObject
            {
                ["game"] = new JsonArray(
                    "--username", "${auth_player_name}", "--version", "${version_name}", "--gameDir", "${game_directory}",
                    "--assetsDir", "${assets_root}", "--assetIndex", "${assets_index_name}", "--uuid", "${auth_uuid}",
                    "--accessToken", "${auth_access_token}", "--userType", "${user_type}", "--versionType", "${version_type}",
                    new JsonObject
                    {
                        ["rules"] = new JsonArray(new JsonObject { ["action"] = "allow", ["features"] = new JsonObject { ["has_custom_resolution"] = true } }),
                        ["value"] = new JsonArray("--width", "${resolution_width}", "--height", "${resolution_height}"),
                    }),
                ["jvm"] = new JsonArray(
                    new JsonObject
                    {
                        ["rules"] = new JsonArray(new JsonObject { ["action"] = "allow", ["os"] = new JsonObject { ["name"] = "osx" } }),
                        ["value"] = new JsonArray("-XstartOnFirstThread"),
                    },
                    "-Djava.library.path=${natives_directory}", "-cp", "${classpath}"),
            },
            ["releaseTime"] = "2024-08-08T12:24:45+00:00",
        };
    }

    /// <summary>The runtime index at the address the launcher asks, and a listing with a directory, files and a link.</summary>
    private static void RegisterRuntime(Site site)
    {
        var java = Encoding.UTF8.GetBytes(GameScript);
        var modules = Encoding.UTF8.GetBytes("stand-in Java modules image");
        JsonObject File(string name, byte[] body, bool executable) => new()
        {
            ["type"] = "file",
            ["executable"] = executable,
            ["downloads"] = new JsonObject { ["raw"] = Download(site, Data, $"/v1/objects/{Site.Sha1(body)}/{name}", body) },
        };

        var listing = new JsonObject
        {
            ["files"] = new JsonObject
            {
                ["bin"] = new JsonObject { ["type"] = "directory" },
                ["bin/java"] = File("java", java, executable: true),
                ["lib"] = new JsonObject { ["type"] = "directory" },
                ["lib/modules"] = File("modules", modules, executable: false),
                ["lib/modules.current"] = new JsonObject { ["type"] = "link", ["target"] = "modules" },
            },
        }.ToJsonString();
        var listingBytes = Encoding.UTF8.GetBytes(listing);
        var listingUrl = site.Add(Meta, $"/v1/packages/{Site.Sha1(listingBytes)}/manifest.json", listing);

        var release = new JsonArray(new JsonObject
        {
            ["availability"] = new JsonObject { ["group"] = 1, ["progress"] = 100 },
            ["manifest"] = new JsonObject { ["sha1"] = Site.Sha1(listingBytes), ["size"] = listingBytes.Length, ["url"] = listingUrl },
            ["version"] = new JsonObject { ["name"] = "21.0.3", ["released"] = "2024-04-23T00:00:00+00:00" },
        });
        // The game's stand-in is a POSIX shell script, so only the POSIX platforms are listed.
        var index = new JsonObject();
        foreach (var platform in new[] { "linux", "linux-i386" })
        {
            index[platform] = new JsonObject { [JavaComponent] = release.DeepClone() };
        }

        site.Add(Meta, "/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json", index.ToJsonString());
    }
}
