using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ObraBex.Core.IO;
using ObraBex.Core.Models;
using ObraBex.Core.Services;
using ObraBex.Infrastructure.Configuration;
using ObraBex.Infrastructure.IO;
using ObraBex.Infrastructure.Net;

namespace ObraBex.Tests;

public class SettingsServiceTests
{
    private sealed class Machine(int megabytes) : ISystemInformation
    {
        public int TotalPhysicalMemoryMegabytes => megabytes;
    }

    private static (SettingsService Service, LauncherPaths Paths) Create(int memory = 16384, LauncherPaths? paths = null)
    {
        paths ??= new LauncherPaths(Fixtures.TempDirectory());
        return (new SettingsService(paths, new Machine(memory), NullLogger<SettingsService>.Instance), paths);
    }

    [Fact]
    public async Task MissingOrUnreadableFileGivesDefaults()
    {
        var (service, paths) = Create();
        Assert.Equal(LauncherSettings.CreateDefault().Memory, (await service.LoadAsync()).Memory);

        Directory.CreateDirectory(paths.Config);
        await File.WriteAllTextAsync(Path.Combine(paths.Config, "settings.json"), "{ not json");
        Assert.Equal(LauncherSettings.CreateDefault().Video, (await service.LoadAsync()).Video);
    }

    [Fact]
    public async Task SaveThenLoadRoundTripsAndResetRestoresDefaults()
    {
        var (service, paths) = Create();
        var changed = LauncherSettings.CreateDefault() with
        {
            Video = new VideoSettings(1920, 1080, true),
            Java = new JavaSettings(false, "/opt/java/bin/java"),
        };
        await service.SaveAsync(changed);

        var loaded = await Create(paths: paths).Service.LoadAsync();
        Assert.Equal(changed.Video, loaded.Video);
        Assert.Equal(changed.Java, loaded.Java);

        var reset = await service.ResetAsync();
        Assert.Equal(LauncherSettings.CreateDefault().Video, reset.Video);
        Assert.Equal(reset.Video, (await Create(paths: paths).Service.LoadAsync()).Video);
    }

    [Fact]
    public async Task MemoryIsCorrectedOnSaveAndOnLoad()
    {
        var (service, paths) = Create(memory: 4096);
        var saved = await service.SaveAsync(LauncherSettings.CreateDefault() with { Memory = new MemorySettings(1024, 8192) });
        Assert.Equal(new MemorySettings(1024, 3072), saved.Memory);

        var (bigMachine, _) = Create(memory: 65536, paths: paths);
        await bigMachine.SaveAsync(LauncherSettings.CreateDefault() with { Memory = new MemorySettings(4096, 16384) });
        var loaded = await Create(memory: 4096, paths: paths).Service.LoadAsync();
        Assert.Equal(new MemorySettings(3072, 3072), loaded.Memory);
    }
}

public class LauncherDirectoriesTests
{
    [Fact]
    public void ClearStagedDownloadsKeepsOnlyRecentResumablePartials()
    {
        var paths = new LauncherPaths(Fixtures.TempDirectory());
        LauncherDirectories.EnsureCreated(paths);
        var now = DateTime.UtcNow;
        string Part(string name, double daysOld)
        {
            var path = Path.Combine(paths.Downloads, name);
            File.WriteAllText(path, "x");
            File.SetLastWriteTimeUtc(path, now.AddDays(-daysOld));
            return path;
        }

        var recent = Part("r-recent.part", 6);
        var old = Part("r-old.part", 7);
        var plain = Part("plain.part", 0);
        var other = Part("notes.txt", 30);

        LauncherDirectories.ClearStagedDownloads(paths, nowUtc: now);

        Assert.True(File.Exists(recent));
        Assert.False(File.Exists(old));
        Assert.False(File.Exists(plain));
        Assert.True(File.Exists(other));
    }
}

public class AssetDownloaderTests
{
    private static readonly byte[] Content = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("ObraBex asset bytes ", 500)));

    private static readonly Uri Url = new("https://files.example/asset.bin");

    private readonly LauncherPaths _paths = new(Fixtures.TempDirectory());

    private AssetDownloader Downloader(FakeHttp http) => new(
        http,
        _paths,
        Options.Create(new DownloadOptions { RetryDelay = TimeSpan.FromMilliseconds(1), MaxAttempts = 3, DiskSpaceMarginBytes = 0 }),
        NullLogger<AssetDownloader>.Instance);

    private DownloadRequest Request(byte[]? expected = null, bool verify = false) => new(
        Url,
        Path.Combine(_paths.Game, "mods", "asset.bin"),
        FileHash.FromBytes(HashAlgorithmKind.Sha256, SHA256.HashData(expected ?? Content)),
        (expected ?? Content).Length,
        "asset.bin",
        VerifyExisting: verify);

    private static HttpResponseMessage Bytes(byte[] data) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(data) };

    [Fact]
    public async Task FetchesAndVerifiesThenKeepsThePresentFile()
    {
        var http = new FakeHttp(_ => Bytes(Content));
        var progress = new List<DownloadProgress>();
        var sink = new SyncProgress<DownloadProgress>(progress.Add);

        var results = await Downloader(http).DownloadAsync([Request()], "Test", sink);

        Assert.True(results[0].Succeeded, results[0].Error);
        Assert.Equal(Content, await File.ReadAllBytesAsync(results[0].Request.DestinationFullPath));
        Assert.Equal(Content.Length, progress[^1].CompletedBytes);
        Assert.Empty(Directory.GetFiles(_paths.Downloads));

        var again = await Downloader(http).DownloadAsync([Request()], "Test");
        Assert.True(again[0].Succeeded);
        Assert.Single(http.Requests);
    }

    [Fact]
    public async Task VerifyExistingRefetchesAChangedFileOfTheSameSize()
    {
        var http = new FakeHttp(_ => Bytes(Content));
        var request = Request(verify: true);
        Directory.CreateDirectory(Path.GetDirectoryName(request.DestinationFullPath)!);
        var damaged = (byte[])Content.Clone();
        damaged[10] ^= 0xFF;
        await File.WriteAllBytesAsync(request.DestinationFullPath, damaged);
        var progress = new List<DownloadProgress>();

        var results = await Downloader(http).DownloadAsync([request], "Test", new SyncProgress<DownloadProgress>(progress.Add));

        Assert.Single(http.Requests);
        Assert.Equal(Content, await File.ReadAllBytesAsync(request.DestinationFullPath));
        Assert.Contains(progress, p => p.IsVerification);
        Assert.Contains(progress, p => !p.IsVerification);
    }

    [Fact]
    public async Task NotFoundIsNotRetriedButServiceUnavailableIs()
    {
        var missing = new FakeHttp(_ => FakeHttp.Status(HttpStatusCode.NotFound));
        var notFound = await Downloader(missing).DownloadAsync([Request()], "Test");
        Assert.False(notFound[0].Succeeded);
        Assert.Contains("404", notFound[0].Error);
        Assert.Single(missing.Requests);

        var calls = 0;
        var busy = new FakeHttp(_ => ++calls < 3 ? FakeHttp.Status(HttpStatusCode.ServiceUnavailable) : Bytes(Content));
        var retried = await Downloader(busy).DownloadAsync([Request()], "Test");
        Assert.True(retried[0].Succeeded, retried[0].Error);
        Assert.Equal(3, busy.Requests.Count);
    }

    [Fact]
    public async Task ConnectivityFailuresSpendNoAttemptsUntilTheBatchIsAbandoned()
    {
        var calls = 0;
        var flaky = new FakeHttp(_ => ++calls <= 4 ? throw new HttpRequestException(HttpRequestError.ConnectionError, "refused") : Bytes(Content));
        var delivered = await Downloader(flaky).DownloadAsync([Request()], "Test");
        Assert.True(delivered[0].Succeeded, delivered[0].Error);
        Assert.Equal(5, flaky.Requests.Count);

        File.Delete(delivered[0].Request.DestinationFullPath);
        var down = new FakeHttp(_ => throw new HttpRequestException(HttpRequestError.ConnectionError, "refused"));
        var abandoned = await Downloader(down).DownloadAsync([Request()], "Test");
        Assert.Contains("abandoned", abandoned[0].Error);
        Assert.Equal(new DownloadOptions().ConnectivityFailureLimit, down.Requests.Count);
    }

    [Fact]
    public async Task AHashMismatchFailsAndLeavesNothingInPlace()
    {
        var http = new FakeHttp(_ => Bytes(Content));
        var other = (byte[])Content.Clone();
        other[0] ^= 0xFF;

        var results = await Downloader(http).DownloadAsync([Request(expected: other)], "Test");

        Assert.False(results[0].Succeeded);
        Assert.Contains("digest", results[0].Error);
        Assert.False(File.Exists(results[0].Request.DestinationFullPath));
        Assert.Equal(3, http.Requests.Count);
    }

    [Fact]
    public async Task AnInterruptedTransferResumesWithARangeRequest()
    {
        var half = Content.Length / 2;
        var http = new FakeHttp(request =>
        {
            if (request.Headers.Range?.Ranges.Single().From is { } from)
            {
                var rest = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(Content[(int)from..]) };
                return rest;
            }

            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new BreakingStream(Content, half)) };
            response.Content.Headers.ContentLength = Content.Length;
            return response;
        });

        var results = await Downloader(http).DownloadAsync([Request()], "Test");

        Assert.True(results[0].Succeeded, results[0].Error);
        Assert.Equal(Content, await File.ReadAllBytesAsync(results[0].Request.DestinationFullPath));
        Assert.Equal(half, http.Requests[1].Headers.Range!.Ranges.Single().From);
    }

    /// <summary>Gives the first bytes of the data, then fails as a dropped connection does.</summary>
    private sealed class BreakingStream(byte[] data, int breakAt) : MemoryStream(data[..breakAt])
    {
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var read = await base.ReadAsync(buffer, cancellationToken);
            return read > 0 ? read : throw new IOException("connection reset");
        }
    }
}

/// <summary>Reports synchronously, unlike Progress&lt;T&gt;.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value)
    {
        lock (this)
        {
            report(value);
        }
    }
}

public class MinecraftServerStatusServiceTests
{
    [Fact]
    public async Task AnswersOfflineWhenTheConnectionIsRefused()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var status = await new MinecraftServerStatusService(NullLogger<MinecraftServerStatusService>.Instance)
            .QueryAsync(new ServerDefinition("Test", "127.0.0.1", port));

        Assert.False(status.IsOnline);
        Assert.Equal("--", status.PlayerSummary);
    }
}
