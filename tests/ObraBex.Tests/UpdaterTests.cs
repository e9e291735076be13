/*
 * Tests the launcher update path: a signed feed is parsed and checked rule by rule, the update
 * service checks, stages and verifies downloads served by a fake HTTP handler, and the
 * self-updater swaps, rolls back and cleans files in a temporary install directory.
 * UpdateFeedTests builds the valid feed and file entries that the other classes reuse. Every feed
 * goes through Fixtures.Sign before UpdateFeed.Open. LauncherUpdateServiceTests builds a fresh
 * service per call over shared paths and mutable fields, so a test sets those fields before the
 * request they should affect.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ObraBex.Core;
using ObraBex.Core.IO;
using ObraBex.Core.Services;
using ObraBex.Infrastructure.Net;
using ObraBex.Updater;

namespace ObraBex.Tests;

public class UpdateFeedTests
{
    /// <summary>
    /// These are the bytes the fake server serves by default and whose hash the valid feed lists,
    /// so downloading them verifies.
    /// </summary>
    internal static readonly byte[] Executable = Encoding.UTF8.GetBytes("new launcher executable");

    /// <summary>
    /// Returns a feed that passes every check; the refusal theory changes one field of it at a
    /// time.
    /// </summary>
    internal static JsonObject Document(string version = "2.0.0") => new()
    {
        ["kind"] = "obrabex-update",
        ["schemaVersion"] = 1,
        ["version"] = version,
        ["publishedUtc"] = "2026-12-01T00:00:00Z",
        ["releaseNotes"] = "Faster downloads.",
        ["files"] = new JsonArray(File("ObraBex.exe", Executable)),
    };

    /// <summary>
    /// Hash and size are computed from the given content, so the entry matches exactly those bytes,
    /// and the updates.example host matches the allow list the service tests use.
    /// </summary>
    internal static JsonObject File(string name, byte[] content) => new()
    {
        ["name"] = name,
        ["url"] = "https://updates.example/files/" + name,
        ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(content)),
        ["size"] = content.Length,
    };

    [Fact]
    public void OpensASignedFeed()
    {
        var update = UpdateFeed.Open(Fixtures.Sign(Document().ToJsonString()));
        Assert.Equal(SemanticVersion.Parse("2.0.0"), update.Version);
        Assert.Equal("ObraBex.exe", update.Files.Single().Name);
    }

    [Theory]
    [InlineData("kind", "not a launcher update feed")]
    [InlineData("schema", "schema version")]
    [InlineData("version", "not a valid version")]
    [InlineData("nofiles", "lists no files")]
    [InlineData("path", "is a path")]
    [InlineData("reserved", "reserves")]
    [InlineData("http", "no https URL")]
    [InlineData("size", "has no size")]
    [InlineData("sha", "no valid SHA-256")]
    [InlineData("duplicate", "listed twice")]
    [InlineData("noexe", "does not include ObraBex.exe")]
    public void RefusesWhatDoesNotHold(string fault, string message)
    {
        var document = Document();
        var files = document["files"]!.AsArray();
        var first = files[0]!.AsObject();
        // Each case breaks one rule. For example, "duplicate" adds obrabex.EXE, which differs from
        // ObraBex.exe only in case, so the message appears only if names are compared
        // case-insensitively; "size" sets 0, which counts as having no size.
        switch (fault)
        {
            case "kind": document["kind"] = "obrabex-news"; break;
            case "schema": document["schemaVersion"] = 2; break;
            case "version": document["version"] = "two"; break;
            case "nofiles": files.Clear(); break;
            case "path": files.Add(File("lib/x.dll", [1])); break;
            case "reserved": files.Add(File("x.dll.old", [1])); break;
            case "http": first["url"] = "http://updates.example/ObraBex.exe"; break;
            case "size": first["size"] = 0; break;
            case "sha": first["sha256"] = "abc"; break;
            case "duplicate": files.Add(File("obrabex.EXE", [1])); break;
            case "noexe": first["name"] = "Other.exe"; break;
        }

        var error = Assert.Throws<InvalidUpdateFeedException>(() => UpdateFeed.Open(Fixtures.Sign(document.ToJsonString())));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void RefusesAnUnsignedFeed()
    {
        // The payload is the valid document, but the signature did not come from Fixtures.Sign, so
        // Open must refuse it even though the content would pass.
        var unsigned = new JsonObject { ["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Document().ToJsonString())), ["signature"] = "AAAA" };
        Assert.Throws<InvalidUpdateFeedException>(() => UpdateFeed.Open(unsigned.ToJsonString()));
    }
}

public class LauncherUpdateServiceTests
{
    /// <summary>
    /// Every Service() call in a test shares this directory, so failed versions and staged files
    /// persist from one service instance to the next.
    /// </summary>
    private readonly LauncherPaths _paths = new(Fixtures.TempDirectory());

    private string _feed = Fixtures.Sign(UpdateFeedTests.Document().ToJsonString());

    private bool _offline;

    private byte[] _served = UpdateFeedTests.Executable;

    private LauncherUpdateService Service(string current = "1.0.0")
    {
        // The handler reads _offline and _served per request, not when it is built, so changes
        // made after Service() still take effect.
        var http = new FakeHttp(request =>
        {
            if (_offline)
            {
                throw new HttpRequestException(HttpRequestError.ConnectionError, "refused");
            }

            // Only /feed.json returns the feed; every other path returns _served, so every listed
            // file download gets the same bytes.
            return request.RequestUri!.AbsolutePath == "/feed.json"
                ? FakeHttp.Json(_feed)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(_served) };
        });
        var downloads = Fixtures.Downloader(http, _paths);
        return new LauncherUpdateService(http, new UrlAllowList(["updates.example"]), downloads, _paths,
            Options.Create(new UpdateOptions { FeedUrl = "https://updates.example/feed.json", CurrentVersionOverride = current }),
            NullLogger<LauncherUpdateService>.Instance);
    }

    [Fact]
    public async Task OffersOnlyANewerVersionThatHasNotFailed()
    {
        Assert.Equal(SemanticVersion.Parse("2.0.0"), (await Service().CheckForUpdateAsync())!.Version);
        // A current version of 2.0.0 equals the feed version, so nothing newer is offered.
        Assert.Null(await Service("2.0.0").CheckForUpdateAsync());

        // The failure mark is stored under the shared paths, so a brand-new service no longer
        // offers 2.0.0.
        await Service().MarkFailedAsync(SemanticVersion.Parse("2.0.0"));
        Assert.Null(await Service().CheckForUpdateAsync());
    }

    [Fact]
    public async Task AnUnreachableFeedGivesNull()
    {
        _offline = true;
        // A connection error yields null instead of an exception.
        Assert.Null(await Service().CheckForUpdateAsync());
    }

    [Fact]
    public async Task ATamperedStageIsDiscarded()
    {
        var service = Service();
        var staged = await service.StageAsync((await service.CheckForUpdateAsync())!);
        // The bytes differ from Executable only in the last character, so the staged file no
        // longer matches its SHA-256; finding it must both reject the stage and delete the file.
        await File.WriteAllBytesAsync(Path.Combine(staged.Directory, "ObraBex.exe"), Encoding.UTF8.GetBytes("new launcher executablX"));

        Assert.Null(await Service().FindStagedAsync());
        Assert.False(File.Exists(Path.Combine(staged.Directory, "ObraBex.exe")));
    }

    [Fact]
    public async Task AFailedFileLeavesNothingStaged()
    {
        // The served bytes no longer match the hash in the feed, so staging throws and must leave
        // the staging directory empty.
        _served = Encoding.UTF8.GetBytes("something else entirely");
        var service = Service();
        var update = (await service.CheckForUpdateAsync())!;

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.StageAsync(update));
        Assert.Empty(Directory.GetFiles(service.StagingDirectory));
        Assert.Null(await Service().FindStagedAsync());
    }
}

#pragma warning disable CA1416 // The file operations of SelfUpdater are plain code that runs everywhere.
public class SelfUpdaterTests
{
    private readonly string _install = Fixtures.TempDirectory();

    [Fact]
    public void TryParsePostUpdateAcceptsWhatTheSwapPassesAndRefusesTheRest()
    {
        Assert.True(SelfUpdater.TryParsePostUpdate(
            ["--update-health", "Local\\ObraBex.UpdateHealthy.abc", "--update-old-pid", "42", "--updated-from", "1.0.0"], out var start));
        Assert.Equal(new PostUpdateStart("Local\\ObraBex.UpdateHealthy.abc", 42, "1.0.0"), start);

        // Refused: a health name outside the Local\ObraBex.UpdateHealthy. prefix, a negative pid,
        // and arguments with no update flags.
        Assert.False(SelfUpdater.TryParsePostUpdate(["--update-health", "Global\\Other", "--update-old-pid", "42"], out _));
        Assert.False(SelfUpdater.TryParsePostUpdate(["--update-health", "Local\\ObraBex.UpdateHealthy.abc", "--update-old-pid", "-5"], out _));
        Assert.False(SelfUpdater.TryParsePostUpdate(["play"], out _));
    }

    [Fact]
    public void SwapThenRollbackRestoresTheOriginalFiles()
    {
        Write("ObraBex.exe", "old exe");
        Write("ObraBex.exe.new", "new exe");
        Write("extra.dll.new", "new dll");

        // Each listed name is replaced by its .new copy; extra.dll had no original to back up.
        var swapped = SelfUpdater.Swap(_install, ["extra.dll", "ObraBex.exe"]);
        Assert.Equal("new exe", Read("ObraBex.exe"));
        Assert.Equal("new dll", Read("extra.dll"));

        // Rollback brings back the old executable and deletes extra.dll, since it did not exist
        // before the swap.
        SelfUpdater.Rollback(_install, swapped);
        Assert.Equal("old exe", Read("ObraBex.exe"));
        Assert.False(File.Exists(Path.Combine(_install, "extra.dll")));

        SelfUpdater.RemoveUpdaterFiles(_install);
        // After cleanup, only ObraBex.exe is left in the install directory.
        Assert.Equal(["ObraBex.exe"], Directory.GetFiles(_install).Select(Path.GetFileName));
    }

    [Fact]
    public async Task PrepareRefusesACopyThatDoesNotVerify()
    {
        var staging = Fixtures.TempDirectory();
        await File.WriteAllTextAsync(Path.Combine(staging, "ObraBex.exe"), "tampered");
        // The size matches the tampered text but the hash is that of Executable, so only the hash
        // check can reject this copy.
        var file = new LauncherUpdateFile("ObraBex.exe", new Uri("https://updates.example/ObraBex.exe"),
            FileHash.FromBytes(HashAlgorithmKind.Sha256, SHA256.HashData(UpdateFeedTests.Executable)), "tampered".Length);
        var staged = new StagedUpdate(new LauncherUpdateInfo(SemanticVersion.Parse("2.0.0"), [file], null, DateTimeOffset.UtcNow), staging);

        // PrepareAsync must verify the staged copy before using it, and throws on a mismatch.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SelfUpdater.PrepareAsync(staged, _install, CancellationToken.None));
    }

    private void Write(string name, string text) => File.WriteAllText(Path.Combine(_install, name), text);

    private string Read(string name) => File.ReadAllText(Path.Combine(_install, name));
}
#pragma warning restore CA1416
