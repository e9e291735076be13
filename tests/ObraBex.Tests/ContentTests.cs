using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ObraBex.Content;
using ObraBex.Content.News;
using ObraBex.Content.Wire;
using ObraBex.Core;
using ObraBex.Core.IO;
using ObraBex.Core.Models;
using ObraBex.Core.Services;
using ObraBex.Infrastructure.Net;
using ObraBex.Updater;

namespace ObraBex.Tests;

public class ManifestConverterTests
{
    private static ManagedFileDocument Entry(string path = "mods/a.jar", string url = "https://pack.example/a.jar", string? category = "mod") =>
        new("A", path, url, new string('a', 64), 10, "1.0", true, category, null);

    private static ManifestDocument Document(params ManagedFileDocument[] files) => new()
    {
        SchemaVersion = 1,
        LauncherMinimumVersion = "1.0.0",
        MinecraftVersion = "1.21.1",
        Loader = new LoaderDocument { Type = "fabric", Version = "0.16.5" },
        GeneratedUtc = DateTimeOffset.UnixEpoch,
        Files = files,
    };

    [Fact]
    public void ConvertsAValidDocument()
    {
        var manifest = ManifestConverter.ToManifest(Document(Entry()));
        Assert.Equal(new ModLoaderSpec(ModLoaderKind.Fabric, "0.16.5"), manifest.Loader);
        Assert.Equal("mods/a.jar", manifest.Files.Single().Path.Value);
    }

    [Theory]
    [InlineData("schema", "schema version")]
    [InlineData("path", "unsafe destination path")]
    [InlineData("http", "absolute https URL")]
    [InlineData("duplicate", "more than once")]
    [InlineData("loader", "no version is pinned")]
    [InlineData("category", "unknown category")]
    public void RefusesWhatTheLauncherCannotHonour(string fault, string message)
    {
        var document = fault switch
        {
            "schema" => Document() with { SchemaVersion = 2 },
            "path" => Document(Entry(path: "../escape.jar")),
            "http" => Document(Entry(url: "http://pack.example/a.jar")),
            "duplicate" => Document(Entry(), Entry(path: "MODS/A.jar")),
            "loader" => Document() with { Loader = new LoaderDocument { Type = "fabric" } },
            _ => Document(Entry(category: "plugin")),
        };

        var error = Assert.Throws<InvalidManifestException>(() => ManifestConverter.ToManifest(document));
        Assert.Contains(message, error.Message);
    }
}

public class ContentPlannerTests
{
    private static ManagedFile File(string path, char hash = 'a', long size = 10)
    {
        SafeRelativePath.TryCreate(path, out var safe, out _);
        return new ManagedFile(path, safe!, new Uri("https://pack.example/" + path), FileHash.Parse(HashAlgorithmKind.Sha256, new string(hash, 64)),
            size, "1", true, ManagedFileCategory.Mod);
    }

    private static ContentManifest Manifest(params ManagedFile[] files) =>
        new(1, SemanticVersion.Parse("1.0.0"), "1.21.1", new ModLoaderSpec(ModLoaderKind.None, ""), files, DateTimeOffset.UnixEpoch);

    private static ContentState State(params (string Path, char Hash)[] files) =>
        new(DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, files.Select(f => new ContentStateFile(f.Path, new string(f.Hash, 64), 10, "1")).ToArray());

    [Fact]
    public void ClassifiesEveryFileAndCountsTheBytesToFetch()
    {
        var manifest = Manifest(File("mods/missing.jar", size: 7), File("mods/replaced.jar", 'b', 5), File("mods/short.jar"), File("mods/fine.jar"));
        var previous = State(("mods/replaced.jar", 'a'), ("mods/fine.jar", 'a'), ("mods/orphan.jar", 'a'), ("mods/gone.jar", 'a'));
        var disk = new Dictionary<string, ProbedFile>
        {
            ["mods/replaced.jar"] = new(true, 5, null),
            ["mods/short.jar"] = new(true, 3, null),
            ["mods/fine.jar"] = new(true, 10, null),
            ["mods/orphan.jar"] = new(true, 10, null),
            ["mods/gone.jar"] = ProbedFile.Missing,
        };

        var plan = ContentPlanner.Plan(manifest, previous, disk, fullVerification: false);

        Assert.Equal(
            [("mods/missing.jar", ManagedFileAction.Download), ("mods/replaced.jar", ManagedFileAction.Replace),
             ("mods/short.jar", ManagedFileAction.Quarantine), ("mods/orphan.jar", ManagedFileAction.RemoveOrphan)],
            plan.Changes.Select(c => (c.RelativePath, c.Action)));
        Assert.Equal(7 + 5 + 10, plan.TotalDownloadBytes);
        Assert.Equal(3, plan.Downloads.Count());
    }

    [Fact]
    public void FullVerificationComparesTheHashOnDisk()
    {
        var manifest = Manifest(File("mods/same.jar"), File("mods/changed.jar"));
        var disk = new Dictionary<string, ProbedFile>
        {
            ["mods/same.jar"] = new(true, 10, FileHash.Parse(HashAlgorithmKind.Sha256, new string('a', 64))),
            ["mods/changed.jar"] = new(true, 10, FileHash.Parse(HashAlgorithmKind.Sha256, new string('c', 64))),
        };

        var plan = ContentPlanner.Plan(manifest, null, disk, fullVerification: true);

        Assert.Equal(("mods/changed.jar", ManagedFileAction.Quarantine), plan.Changes.Select(c => (c.RelativePath, c.Action)).Single());
    }
}

public class ManifestServiceTests
{
    private static readonly byte[] ModA = Encoding.UTF8.GetBytes("mod a bytes");
    private static readonly byte[] ModB = Encoding.UTF8.GetBytes("mod b bytes, longer");

    private readonly LauncherPaths _paths = new(Fixtures.TempDirectory());
    private readonly Dictionary<string, byte[]> _files = new() { ["/a.jar"] = ModA, ["/b.jar"] = ModB };
    private string _manifest = Fixtures.Sign(Manifest("2026-06-01T00:00:00Z", ("mods/a.jar", ModA), ("mods/b.jar", ModB)));
    private bool _offline;

    internal static string Manifest(string generated, params (string Path, byte[] Content)[] files) => new JsonObject
    {
        ["schemaVersion"] = 1,
        ["launcherMinimumVersion"] = "1.0.0",
        ["minecraftVersion"] = "1.21.1",
        ["loader"] = new JsonObject { ["kind"] = "fabric", ["version"] = "0.16.5" },
        ["generatedUtc"] = generated,
        ["files"] = new JsonArray(files.Select(f => (JsonNode)new JsonObject
        {
            ["name"] = Path.GetFileName(f.Path),
            ["path"] = f.Path,
            ["url"] = "https://pack.example/" + Path.GetFileName(f.Path),
            ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(f.Content)),
            ["size"] = f.Content.Length,
            ["category"] = "mod",
        }).ToArray()),
    }.ToJsonString();

    private static readonly Uri ManifestUrl = new("https://pack.example/manifest.json");

    private ManifestService Service(string currentLauncher = "1.0.0")
    {
        var http = new FakeHttp(request =>
        {
            if (_offline)
            {
                throw new HttpRequestException(HttpRequestError.ConnectionError, "refused");
            }

            var path = request.RequestUri!.AbsolutePath;
            return path == "/manifest.json" ? FakeHttp.Json(_manifest)
                : _files.TryGetValue(path, out var bytes) ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }
                : FakeHttp.Status(HttpStatusCode.NotFound);
        });
        var downloads = Fixtures.Downloader(http, _paths);
        var updates = new LauncherUpdateService(http, new UrlAllowList(["pack.example"]), downloads, _paths,
            Options.Create(new UpdateOptions { CurrentVersionOverride = currentLauncher }), NullLogger<LauncherUpdateService>.Instance);
        return new ManifestService(http, new UrlAllowList(["pack.example"]), downloads, _paths, updates, NullLogger<ManifestService>.Instance);
    }

    private string Game(string path) => Path.Combine(_paths.Game, path);

    [Fact]
    public async Task FetchRefusesAnUnsignedManifest()
    {
        _manifest = new JsonObject { ["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Manifest("2026-06-01T00:00:00Z"))), ["signature"] = "AAAA" }.ToJsonString();
        var error = await Assert.ThrowsAsync<InvalidManifestException>(() => Service().FetchAsync(ManifestUrl));
        Assert.Contains("signature", error.Message);
    }

    [Fact]
    public async Task FetchRefusesAManifestThatNeedsANewerLauncherAndCachesNothing()
    {
        var error = await Assert.ThrowsAsync<InvalidManifestException>(() => Service("0.9.0").FetchAsync(ManifestUrl));
        Assert.Contains("needs launcher 1.0.0 or newer, and this is 0.9.0. Run 'ObraBex update'", error.Message);
        Assert.False(Directory.Exists(_paths.CachedManifests));
    }

    [Fact]
    public async Task FetchRefusesARollbackAndUsesTheVerifiedCopyOffline()
    {
        var service = Service();
        await service.SyncAsync(await service.FetchAsync(ManifestUrl), fullVerification: false);
        Assert.Equal(DateTimeOffset.Parse("2026-06-01T00:00:00Z"), await service.GetInstalledContentTimestampAsync());

        _offline = true;
        Assert.Equal(2, (await Service().FetchAsync(ManifestUrl)).Files.Count);

        _offline = false;
        _manifest = Fixtures.Sign(Manifest("2026-01-01T00:00:00Z"));
        var error = await Assert.ThrowsAsync<InvalidManifestException>(() => Service().FetchAsync(ManifestUrl));
        Assert.Contains("older than the installed content", error.Message);
    }

    [Fact]
    public async Task SyncDownloadsQuarantinesRemovesOrphansAndSavesTheState()
    {
        var service = Service();
        var first = await service.SyncAsync(await service.FetchAsync(ManifestUrl), fullVerification: false);
        Assert.Equal(2, first.Downloads.Count());
        Assert.Equal(ModA, await File.ReadAllBytesAsync(Game("mods/a.jar")));

        // b.jar is damaged; the next manifest drops a.jar.
        await File.WriteAllTextAsync(Game("mods/b.jar"), "x");
        _manifest = Fixtures.Sign(Manifest("2026-07-01T00:00:00Z", ("mods/b.jar", ModB)));
        var second = await service.SyncAsync(await service.FetchAsync(ManifestUrl), fullVerification: false);

        Assert.Equal([ManagedFileAction.Quarantine, ManagedFileAction.RemoveOrphan], second.Changes.Select(c => c.Action));
        Assert.Equal(ModB, await File.ReadAllBytesAsync(Game("mods/b.jar")));
        Assert.False(File.Exists(Game("mods/a.jar")));
        Assert.Single(Directory.GetFiles(_paths.Quarantine, "b.jar", SearchOption.AllDirectories));
        Assert.Equal(DateTimeOffset.Parse("2026-07-01T00:00:00Z"), await service.GetInstalledContentTimestampAsync());
    }

    [Fact]
    public async Task AFailedDownloadSavesNothing()
    {
        _files.Remove("/b.jar");
        var service = Service();
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await service.SyncAsync(await service.FetchAsync(ManifestUrl), false));
        Assert.Null(await service.GetInstalledContentTimestampAsync());
        Assert.False(File.Exists(Path.Combine(_paths.Config, "content-state.json")));
    }
}

public class NewsServiceTests
{
    private static readonly Uri FeedUrl = new("https://pack.example/news.json");
    private readonly LauncherPaths _paths = new(Fixtures.TempDirectory());
    private Func<HttpResponseMessage> _answer = () => FakeHttp.Json(Fixtures.Sign(Feed()));

    internal static string Feed(string kind = "obrabex-news") => new JsonObject
    {
        ["kind"] = kind,
        ["schemaVersion"] = 1,
        ["publishedUtc"] = "2026-12-01T00:00:00Z",
        ["news"] = new JsonArray(
            new JsonObject { ["id"] = "1", ["title"] = "Season 3", ["summary"] = "New world", ["publishedUtc"] = "2026-11-30T00:00:00Z", ["imageUrl"] = "not a url", ["linkUrl"] = "https://pack.example/s3" },
            new JsonObject { ["id"] = "2", ["summary"] = "No title", ["publishedUtc"] = "2026-11-29T00:00:00Z" }),
        ["patchNotes"] = new JsonArray(
            new JsonObject { ["category"] = "modpack", ["version"] = "3.0.0", ["releasedUtc"] = "2026-11-30T00:00:00Z", ["changes"] = new JsonArray("Added Create") }),
    }.ToJsonString();

    private NewsService Service() =>
        new(new FakeHttp(_ => _answer()), new UrlAllowList(["pack.example"]), _paths, NullLogger<NewsService>.Instance);

    [Fact]
    public async Task LoadsTheFeedDroppingAnIncompletePost()
    {
        var feed = (await Service().GetNewsAsync(FeedUrl))!;
        var post = Assert.Single(feed.News);
        Assert.Equal("Season 3", post.Title);
        Assert.Equal("New world", post.Body);
        Assert.Null(post.ImageUrl);
        Assert.Equal(new Uri("https://pack.example/s3"), post.LinkUrl);
        Assert.Equal(PatchNoteCategory.Modpack, Assert.Single(feed.PatchNotes).Category);
        Assert.False(feed.FromCache);
    }

    [Fact]
    public async Task ARefusedOrUnreachableFeedFallsBackToTheCache()
    {
        _answer = () => FakeHttp.Json(Fixtures.Sign(Feed(kind: "obrabex-update")));
        Assert.Null(await Service().GetNewsAsync(FeedUrl));

        _answer = () => FakeHttp.Json(Fixtures.Sign(Feed()));
        await Service().GetNewsAsync(FeedUrl);

        _answer = () => FakeHttp.Json(Fixtures.Sign(Feed(kind: "obrabex-update")));
        Assert.True((await Service().GetNewsAsync(FeedUrl))!.FromCache);

        _answer = () => throw new HttpRequestException(HttpRequestError.ConnectionError, "refused");
        Assert.True((await Service().GetNewsAsync(FeedUrl))!.FromCache);
    }

    [Fact]
    public async Task NotPublishedIsNoFeed()
    {
        _answer = () => FakeHttp.Status(HttpStatusCode.NotFound);
        Assert.Null(await Service().GetNewsAsync(FeedUrl));
    }
}
