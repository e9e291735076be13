/*
 * Unit tests for the game installation pieces: version metadata with inheritance, rule evaluation,
 * library and Maven coordinate resolution, natives extraction, Java runtime installation and
 * version parsing, installer path checks and running-game detection. MinecraftHosts supplies a
 * temporary launcher root and a FakeHttp whose handler looks up each request's absolute URL in
 * Served. It answers 200 with the stored bytes, 404 when the URL is absent, or a connection error
 * while Offline is set. Tests fill Served before calling the code under test. Metadata and
 * Downloader build new instances on every access, so anything remembered between calls must come
 * from files under Paths.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using ObraBex.Core.IO;
using ObraBex.Infrastructure.Net;
using ObraBex.Minecraft.Installation;
using ObraBex.Minecraft.Java;
using ObraBex.Minecraft.Launch;
using ObraBex.Minecraft.Loaders;
using ObraBex.Minecraft.Meta;
using ObraBex.Minecraft.Rules;

namespace ObraBex.Tests;

/// <summary>A temporary launcher root and fake hosts serving what the test puts in <see cref="Served"/>.</summary>
internal sealed class MinecraftHosts
{
    /// <summary>
    /// Each MinecraftHosts gets its own fresh temporary directory as the launcher root.
    /// </summary>
    public LauncherPaths Paths { get; } = new(Fixtures.TempDirectory());

    public Dictionary<string, byte[]> Served { get; } = [];

    public bool Offline { get; set; }

    public FakeHttp Http { get; }

    /// <summary>
    /// Offline is read on every request, so a test can switch it on halfway through. The lookup key
    /// is the full AbsoluteUri, so a served URL must match exactly.
    /// </summary>
    public MinecraftHosts() => Http = new FakeHttp(request =>
        Offline ? throw new HttpRequestException(HttpRequestError.ConnectionError, "refused")
        : Served.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
            : FakeHttp.Status(HttpStatusCode.NotFound));

    public UrlAllowList AllowList { get; } = new(["piston-meta.mojang.com", "meta.fabricmc.net"]);

    public VersionMetadataClient Metadata => new(Http, AllowList, Paths, NullLogger<VersionMetadataClient>.Instance);

    public AssetDownloader Downloader => Fixtures.Downloader(Http, Paths);

    /// <summary>
    /// Lowercase hex SHA-1, 40 characters, which is the form the served JSON uses for digests.
    /// </summary>
    public static string Sha1(byte[] data) => Convert.ToHexStringLower(SHA1.HashData(data));

    public void Serve(string url, string text) => Served[url] = Encoding.UTF8.GetBytes(text);

    /// <summary>Serves Mojang's manifest listing each version document, with its digest.</summary>
    public void ServeManifest(params (string Id, string Json)[] versions)
    {
        var entries = new JsonArray();
        foreach (var (id, json) in versions)
        {
            // The URL embeds the document's digest and the manifest entry records the same digest.
            // Replacing the body later at this URL without updating the manifest therefore
            // produces a mismatch.
            var url = $"https://piston-meta.mojang.com/v1/packages/{Sha1(Encoding.UTF8.GetBytes(json))}/{id}.json";
            Serve(url, json);
            entries.Add(new JsonObject { ["id"] = id, ["url"] = url, ["sha1"] = Sha1(Encoding.UTF8.GetBytes(json)) });
        }

        // latest.release is taken from the first version given.
        Serve(VersionMetadataClient.VersionManifestUrl.AbsoluteUri,
            new JsonObject { ["latest"] = new JsonObject { ["release"] = versions[0].Id }, ["versions"] = entries }.ToJsonString());
    }

    /// <summary>
    /// Writes &lt;id&gt;/&lt;id&gt;.json straight into the version directory, as an
    /// already-installed local profile that need not be in the manifest.
    /// </summary>
    public void WriteProfile(string id, string json)
    {
        Directory.CreateDirectory(Paths.VersionDirectory(id));
        File.WriteAllText(Path.Combine(Paths.VersionDirectory(id), id + ".json"), json);
    }
}

public class VersionMetadataClientTests
{
    /// <summary>
    /// Vanilla is fetched through the manifest, while Fabric is written locally and names Vanilla
    /// in inheritsFrom.
    /// </summary>
    private const string Vanilla = """{"id":"1.21.1","mainClass":"net.minecraft.client.main.Main","assets":"17","libraries":[{"name":"com.example:base:1.0"}],"arguments":{"game":["--username","${auth_player_name}"],"jvm":["-cp","${classpath}"]}}""";
    private const string Fabric = """{"id":"fabric-loader-0.16.5-1.21.1","inheritsFrom":"1.21.1","mainClass":"net.fabricmc.loader.impl.launch.knot.KnotClient","libraries":[{"name":"net.fabricmc:fabric-loader:0.16.5","url":"https://maven.fabricmc.net/"}],"arguments":{"game":[],"jvm":["-DFabricMcEmu= net.minecraft.client.main.Main "]}}""";

    private readonly MinecraftHosts _hosts = new();

    [Fact]
    public async Task ResolveMergesTheInheritsFromChain()
    {
        _hosts.ServeManifest(("1.21.1", Vanilla));
        _hosts.WriteProfile("fabric-loader-0.16.5-1.21.1", Fabric);

        // The test expects the child's id and mainClass, the child's libraries before the
        // parent's, and the parent's jvm arguments before the child's. It also expects assets
        // inherited from the parent and inheritsFrom cleared after merging.
        var merged = await _hosts.Metadata.ResolveAsync("fabric-loader-0.16.5-1.21.1");

        Assert.Equal("fabric-loader-0.16.5-1.21.1", merged.Id);
        Assert.Equal("net.fabricmc.loader.impl.launch.knot.KnotClient", merged.MainClass);
        Assert.Equal(["net.fabricmc:fabric-loader:0.16.5", "com.example:base:1.0"], merged.Libraries.Select(l => l.Name));
        Assert.Equal(["-cp", "${classpath}", "-DFabricMcEmu= net.minecraft.client.main.Main "], merged.Arguments!.Jvm.SelectMany(a => a.Values));
        Assert.Equal("17", merged.Assets);
        Assert.Null(merged.InheritsFrom);
    }

    [Fact]
    public async Task ResolveRefusesACycleAndADigestMismatch()
    {
        _hosts.WriteProfile("a", """{"id":"a","inheritsFrom":"b"}""");
        _hosts.WriteProfile("b", """{"id":"b","inheritsFrom":"a"}""");
        // Profile a inherits from b and b from a, so following the chain would never end.
        var cycle = await Assert.ThrowsAsync<InvalidOperationException>(() => _hosts.Metadata.ResolveAsync("a"));
        Assert.Contains("circular", cycle.Message);

        _hosts.ServeManifest(("1.21.1", Vanilla));
        var url = _hosts.Served.Keys.Single(k => k.EndsWith("/1.21.1.json", StringComparison.Ordinal));
        // The body now differs from the digest recorded in the manifest, because only
        // "assets":"17" contains "17".
        _hosts.Serve(url, Vanilla.Replace("17", "18", StringComparison.Ordinal));
        var mismatch = await Assert.ThrowsAsync<InvalidOperationException>(() => _hosts.Metadata.ResolveAsync("1.21.1"));
        Assert.Contains("did not match", mismatch.Message);
    }

    [Fact]
    public async Task TheCachedManifestAndVersionServeOffline()
    {
        _hosts.ServeManifest(("1.21.1", Vanilla));
        // The first resolve runs online and is expected to cache both the manifest and the version
        // file for the offline call that follows.
        await _hosts.Metadata.ResolveAsync("1.21.1");

        _hosts.Offline = true;
        Assert.Equal("net.minecraft.client.main.Main", (await _hosts.Metadata.ResolveAsync("1.21.1")).MainClass);
    }
}

public class RuleEvaluatorTests
{
    /// <summary>
    /// Windows 10 build 19045 on x86_64; custom resolution is on and demo user is off.
    /// </summary>
    private static readonly LaunchEnvironment Windows10 = new("windows", "x86_64", new Version(10, 0, 19045), new Dictionary<string, bool> { ["is_demo_user"] = false, ["has_custom_resolution"] = true });

    private static Rule Allow(OsRule? os = null, Dictionary<string, bool>? features = null) => new("allow", os, features);

    [Fact]
    public void MatchesOsNameArchVersionPatternAndRange()
    {
        // An OS name in a different case still matches.
        Assert.True(RuleEvaluator.Allows([Allow(new OsRule(Name: "WINDOWS"))], Windows10));
        Assert.False(RuleEvaluator.Allows([Allow(new OsRule(Name: "osx"))], Windows10));
        // "x86" does not match "x86_64", so the arch comparison is not a prefix match.
        Assert.False(RuleEvaluator.Allows([Allow(new OsRule(Arch: "x86"))], Windows10));
        // Version is a regular expression tested against "10.0.19045".
        Assert.True(RuleEvaluator.Allows([Allow(new OsRule(Version: "^10\\."))], Windows10));
        Assert.False(RuleEvaluator.Allows([Allow(new OsRule(Version: "^11\\."))], Windows10));
        Assert.True(RuleEvaluator.Allows([Allow(new OsRule(VersionRange: new VersionRange("10.0", "11.0")))], Windows10));
        // A Max equal to the environment's version is expected not to match, so the upper bound is
        // exclusive.
        Assert.False(RuleEvaluator.Allows([Allow(new OsRule(VersionRange: new VersionRange(Max: "10.0.19045")))], Windows10));
    }

    [Fact]
    public void MatchesFeaturesAndTheLastMatchWins()
    {
        Assert.True(RuleEvaluator.Allows([Allow(features: new() { ["has_custom_resolution"] = true })], Windows10));
        Assert.False(RuleEvaluator.Allows([Allow(features: new() { ["is_demo_user"] = true })], Windows10));
        // A feature absent from the environment is expected to count as false, so requiring false
        // matches.
        Assert.True(RuleEvaluator.Allows([Allow(features: new() { ["is_quick_play"] = false })], Windows10));

        // When several rules match, the last one decides: allow-then-disallow denies and
        // disallow-then-allow permits. An empty list permits.
        Assert.False(RuleEvaluator.Allows([Allow(), new Rule("disallow", new OsRule(Name: "windows"))], Windows10));
        Assert.True(RuleEvaluator.Allows([new Rule("disallow", new OsRule(Name: "windows")), Allow()], Windows10));
        Assert.True(RuleEvaluator.Allows([], Windows10));
    }
}

public class LibraryResolverTests
{
    /// <summary>
    /// Linux on x86_64, so arm64 natives do not apply.
    /// </summary>
    private static readonly LaunchEnvironment Linux = new("linux", "x86_64", new Version(6, 1), new Dictionary<string, bool>());

    /// <summary>
    /// Every library gets the same 40-character digest and size 5. A null url leaves Downloads
    /// null, so the URL must come from the repository.
    /// </summary>
    private static Library Library(string name, Uri? repository = null, string? path = null, string? url = "https://libraries.example/x.jar") =>
        new(name, url is null ? null : new LibraryDownloads(new DownloadEntry(new string('a', 40), 5, new Uri(url), path)), repository, null, null, null);

    [Fact]
    public void ResolvesNativesByArchitectureUrlsFromARepositoryAndTheFirstDuplicate()
    {
        var metadata = new VersionMetadata
        {
            Id = "test",
            Libraries =
            [
                Library("org.lwjgl:lwjgl:3.3.3:natives-linux"),
                Library("org.lwjgl:lwjgl:3.3.3:natives-linux-arm64"),
                Library("net.fabricmc:fabric-loader:0.16.5", new Uri("https://maven.fabricmc.net"), url: null),
                Library("com.example:dup:1.0"),
                Library("COM.EXAMPLE:DUP:2.0"),
                Library("com.example:unsafe:1.0", path: "../../escape.jar"),
                Library("not-a-coordinate"),
            ],
        };

        // The test expects the arm64 natives to be dropped and the Fabric URL to be built from the
        // repository plus the Maven path. Of the two dup entries, which differ only in case, the
        // first (1.0) is expected to stay. The path containing ".." and the text that is not a
        // coordinate are expected to be skipped, in list order.
        var resolution = LibraryResolver.Resolve(metadata, Linux);

        Assert.Equal("org.lwjgl:lwjgl:3.3.3:natives-linux", Assert.Single(resolution.NativesToExtract).Coordinate.ToString());
        Assert.Equal(new Uri("https://maven.fabricmc.net/net/fabricmc/fabric-loader/0.16.5/fabric-loader-0.16.5.jar"),
            resolution.Libraries.Single(l => l.Coordinate.Artifact == "fabric-loader").Url);
        Assert.Equal("1.0", resolution.Libraries.Single(l => l.Coordinate.Key.Equals("com.example:dup", StringComparison.OrdinalIgnoreCase)).Coordinate.Version);
        Assert.Equal(["com.example:unsafe:1.0", "not-a-coordinate"], resolution.Skipped.Select(s => s.Name));
    }

    [Theory]
    [InlineData("org.lwjgl:lwjgl:3.3.3", "org/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3.jar", null)]
    [InlineData("org.lwjgl:lwjgl:3.3.3:natives-windows-arm64", "org/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3-natives-windows-arm64.jar", "arm64")]
    [InlineData("g.h:a:1@zip", "g/h/a/1/a-1.zip", null)]
    [InlineData("g:a:1:natives-linux-aarch64", "g/a/1/a-1-natives-linux-aarch64.jar", "arm64")]
    public void MavenCoordinatesBecomePaths(string text, string path, string? nativesArch)
    {
        // Dots in the group become directories and an @ suffix replaces the .jar extension. Both
        // "arm64" and "aarch64" classifier suffixes are expected to yield architecture "arm64".
        var coordinate = MavenCoordinate.Parse(text);
        Assert.Equal(path, coordinate.ToPath());
        Assert.Equal(nativesArch, coordinate.IsNatives && nativesArch is not null ? coordinate.NativesArchitecture : null);
    }

    /// <summary>
    /// Refused cases: too few parts, five parts, an empty artifact, and an empty extension after @.
    /// </summary>
    [Theory]
    [InlineData("g:a")]
    [InlineData("g:a:1:c:d")]
    [InlineData("g::1")]
    [InlineData("g:a:1@")]
    public void MalformedCoordinatesAreRefused(string text) => Assert.False(MavenCoordinate.TryParse(text, out _));
}

public class NativesExtractorTests
{
    [Fact]
    public void ExtractsBinariesSkipsMetaInfAndKeepsEveryEntryInside()
    {
        var root = Fixtures.TempDirectory();
        var jar = Path.Combine(root, "natives.jar");
        using (var archive = ZipFile.Open(jar, ZipArchiveMode.Create))
        {
            // One real library, a META-INF entry, a non-binary text file, and an entry whose name
            // climbs out of the target directory.
            foreach (var name in new[] { "linux/x64/liblwjgl.so", "META-INF/signature.so", "readme.txt", "../../escape.so" })
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write("binary");
            }
        }

        var natives = Path.Combine(root, "natives");
        // missing.jar does not exist; the extractor is expected to pass over it without throwing.
        var written = new NativesExtractor(NullLogger<NativesExtractor>.Instance).Extract([jar, Path.Combine(root, "missing.jar")], natives);

        var target = Path.Combine(natives, NativesExtractor.JavaSubdirectory);
        // The climbing entry is expected to land inside the target under its file name only, so
        // exactly two files are written.
        Assert.Equal(["escape.so", "liblwjgl.so"], Directory.GetFiles(target).Select(Path.GetFileName).Order());
        Assert.Equal(2, written);
        Assert.False(File.Exists(Path.Combine(root, "escape.so")));
        // A second run over the same jar is expected to write nothing because the files are
        // already there.
        Assert.Equal(0, new NativesExtractor(NullLogger<NativesExtractor>.Instance).Extract([jar], natives));
    }
}

public class JavaRuntimeManagerTests
{
    private readonly MinecraftHosts _hosts = new();

    private JavaRuntimeManager Manager => new(_hosts.Http, _hosts.Downloader, _hosts.AllowList, _hosts.Paths, NullLogger<JavaRuntimeManager>.Instance);

    /// <summary>
    /// Serves the file listing and a runtime index keyed by the current platform. The index records
    /// the listing's real digest unless listingSha1 overrides it.
    /// </summary>
    private void ServeRuntime(JsonObject files, string? listingSha1 = null)
    {
        var listing = new JsonObject { ["files"] = files }.ToJsonString();
        const string listingUrl = "https://piston-meta.mojang.com/v1/packages/listing/manifest.json";
        _hosts.Serve(listingUrl, listing);
        var release = new JsonArray(new JsonObject
        {
            ["manifest"] = new JsonObject { ["sha1"] = listingSha1 ?? MinecraftHosts.Sha1(Encoding.UTF8.GetBytes(listing)), ["size"] = listing.Length, ["url"] = listingUrl },
            ["version"] = new JsonObject { ["name"] = "21.0.3", ["released"] = "2024-04-23T00:00:00Z" },
        });
        _hosts.Serve(JavaRuntimeManager.RuntimeIndexUrl.AbsoluteUri,
            new JsonObject { [JavaRuntimeManager.CurrentPlatformKey()] = new JsonObject { ["java-runtime-delta"] = release } }.ToJsonString());
    }

    /// <summary>
    /// Registers the content at url and returns a listing entry of type "file" with that content's
    /// digest and size.
    /// </summary>
    private JsonObject File(string url, byte[] content, bool executable = false)
    {
        _hosts.Served[url] = content;
        return new JsonObject
        {
            ["type"] = "file",
            ["executable"] = executable,
            ["downloads"] = new JsonObject { ["raw"] = new JsonObject { ["sha1"] = MinecraftHosts.Sha1(content), ["size"] = content.Length, ["url"] = url } },
        };
    }

    [Fact]
    public async Task InstallsAListingWithADirectoryAnExecutableAndALinkInside()
    {
        // Covers a directory, an executable, a plain file, a link staying inside the runtime, and
        // a link whose target leaves it.
        ServeRuntime(new JsonObject
        {
            ["bin"] = new JsonObject { ["type"] = "directory" },
            ["bin/java"] = File("https://piston-data.mojang.com/java", "#!/bin/sh\necho java\n"u8.ToArray(), executable: true),
            ["lib/libjava.so"] = File("https://piston-data.mojang.com/libjava", "lib"u8.ToArray()),
            ["lib/current"] = new JsonObject { ["type"] = "link", ["target"] = "libjava.so" },
            ["lib/outside"] = new JsonObject { ["type"] = "link", ["target"] = "../../../etc/passwd" },
        });

        var java = await Manager.EnsureRuntimeAsync("java-runtime-delta", 21);

        var root = _hosts.Paths.RuntimeFor("java-runtime-delta");
        Assert.Equal(JavaRuntimeManager.LaunchExecutablePath(root), java);
        // On Unix the user-execute bit must be set; on Windows only the path check applies.
        Assert.True(OperatingSystem.IsWindows() || System.IO.File.GetUnixFileMode(java).HasFlag(UnixFileMode.UserExecute));
        Assert.Equal("libjava.so", new FileInfo(Path.Combine(root, "lib", "current")).LinkTarget);
        // The link that points outside the runtime root is expected not to be created.
        Assert.False(System.IO.File.Exists(Path.Combine(root, "lib", "outside")));
    }

    [Fact]
    public async Task AnInstallThatStoppedAfterTheExecutableIsFinishedByTheNextLaunch()
    {
        ServeRuntime(new JsonObject
        {
            ["bin/java"] = File("https://piston-data.mojang.com/java", "java"u8.ToArray(), executable: true),
            ["lib/modules"] = File("https://piston-data.mojang.com/modules", "modules"u8.ToArray()),
        });
        var modules = _hosts.Served["https://piston-data.mojang.com/modules"];
        // Removing the modules file makes its download 404 after the executable is in place, so
        // this first install is expected to throw.
        _hosts.Served.Remove("https://piston-data.mojang.com/modules");
        await Assert.ThrowsAsync<InvalidOperationException>(() => Manager.EnsureRuntimeAsync("java-runtime-delta", 21));

        _hosts.Served["https://piston-data.mojang.com/modules"] = modules;
        // With the file served again, the next call is expected to finish the interrupted install.
        await Manager.EnsureRuntimeAsync("java-runtime-delta", 21);

        Assert.True(System.IO.File.Exists(Path.Combine(_hosts.Paths.RuntimeFor("java-runtime-delta"), "lib", "modules")));
    }

    [Fact]
    public async Task RefusesAListingWhoseDigestDoesNotMatch()
    {
        // The index records a digest that cannot match the served listing, so the listing is
        // expected to be refused.
        ServeRuntime(new JsonObject(), listingSha1: new string('0', 40));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Manager.EnsureRuntimeAsync("java-runtime-delta", 21));
        Assert.Contains("digest", error.Message);
    }

    [Theory]
    [InlineData("java version \"1.8.0_312\"\nJava HotSpot(TM) 64-Bit Server VM", 8, true)]
    [InlineData("openjdk version \"21.0.3\" 2024-04-16 LTS\nOpenJDK 64-Bit Server VM", 21, true)]
    [InlineData("java version \"17\"\nClient VM", 17, false)]
    public void ParsesJavaVersionOutputOldAndNew(string output, int major, bool is64Bit)
    {
        // The major version comes from both the old "1.8" style and the new style. "64-Bit" in the
        // text sets Is64Bit, and IsManaged is false because the executable is not under the given
        // runtime root. Output that is not from Java yields null.
        var info = JavaRuntimeManager.Parse("/opt/java/bin/java", output, "/launcher/runtime")!;
        Assert.Equal((major, is64Bit, false), (info.MajorVersion, info.Is64Bit, info.IsManaged));
        Assert.Null(JavaRuntimeManager.Parse("/x", "not java", "/r"));
    }
}

public class MinecraftInstallerTests
{
    [Fact]
    public async Task RefusesAnAssetIndexIdThatLeavesTheIndexesDirectory()
    {
        var hosts = new MinecraftHosts();
        hosts.Serve("https://piston-meta.mojang.com/index.json", "{}");
        // The $$$ raw string needs {{{ }}} for interpolation. The asset index id contains "..",
        // which would resolve outside the indexes directory.
        hosts.ServeManifest(("1.21.1", $$$"""{"id":"1.21.1","downloads":{"client":{"url":"https://piston-data.mojang.com/client.jar","size":1}},"assetIndex":{"id":"../../escape","url":"https://piston-meta.mojang.com/index.json","sha1":"{{{MinecraftHosts.Sha1("{}"u8.ToArray())}}}","size":2}}"""));
        var installer = new MinecraftInstaller(hosts.Metadata, hosts.Downloader, new NativesExtractor(NullLogger<NativesExtractor>.Instance), hosts.Paths, NullLogger<MinecraftInstaller>.Instance);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => installer.EnsureInstalledAsync("1.21.1"));

        Assert.Contains("asset index", error.Message);
        // Nothing may be written at the escaped path.
        Assert.False(File.Exists(Path.Combine(hosts.Paths.GameAssets, "indexes", "../../escape.json")));
    }
}

public class FabricInstallerTests
{
    [Fact]
    public async Task RefusesAProfileThatInheritsFromAnotherVersion()
    {
        var hosts = new MinecraftHosts();
        var installer = new FabricInstaller(hosts.Http, hosts.AllowList, hosts.Paths, NullLogger<FabricInstaller>.Instance);
        // The profile served for 1.20.1 claims to inherit from 1.21.1, so it is expected to be
        // rejected as invalid data.
        hosts.Serve("https://meta.fabricmc.net/v2/versions/loader/1.20.1/0.16.5/profile/json",
            """{"id":"fabric-loader-0.16.5-1.20.1","inheritsFrom":"1.21.1","libraries":[]}""");
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.EnsureInstalledAsync("1.20.1", "0.16.5"));
    }
}

public class RunningGameDetectorTests
{
    [Fact]
    public void IsUnderTellsInsideFromASiblingSharingThePrefixIgnoringCase()
    {
        var root = Path.Combine(Path.GetTempPath(), "launcher", "runtime");
        // The comparison is expected to ignore case and to treat a sibling directory that merely
        // starts with the same text as outside. A null path is never under the root.
        Assert.True(RunningGameDetector.IsUnder(Path.Combine(root, "java-runtime-delta", "bin", "java"), root));
        Assert.True(RunningGameDetector.IsUnder(Path.Combine(root.ToUpperInvariant(), "x", "java"), root));
        Assert.False(RunningGameDetector.IsUnder(Path.Combine(root + "-old", "bin", "java"), root));
        Assert.False(RunningGameDetector.IsUnder(null, root));
    }
}
