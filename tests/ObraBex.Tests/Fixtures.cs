using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ObraBex.Core.IO;
using ObraBex.Infrastructure.Net;

namespace ObraBex.Tests;

/// <summary>Signing with the stand-in publisher key, a test downloader, and temporary directories.</summary>
internal static class Fixtures
{
    private static readonly Lazy<string> RepositoryRoot = new(() =>
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "stubs", "publisher-key.pem")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new InvalidOperationException("stubs/publisher-key.pem not found");
    });

    public static string PublisherKeyPath => Path.Combine(RepositoryRoot.Value, "stubs", "publisher-key.pem");

    /// <summary>Wraps a JSON document in an envelope signed by the stand-in publisher.</summary>
    public static string Sign(string payloadJson)
    {
        using var publisher = new StandIns.Signer(PublisherKeyPath);
        return publisher.Sign(payloadJson);
    }

    public static string Sign(object document) => Sign(JsonSerializer.Serialize(document));

    /// <summary>A downloader through <paramref name="http"/> that retries at once and asks for no spare disk space.</summary>
    public static AssetDownloader Downloader(FakeHttp http, LauncherPaths paths) => new(http, paths,
        Options.Create(new DownloadOptions { RetryDelay = TimeSpan.Zero, DiskSpaceMarginBytes = 0 }), NullLogger<AssetDownloader>.Instance);

    /// <summary>A fresh directory under the system's temporary folder.</summary>
    public static string TempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "obrabex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>An HTTP handler that answers with the test's function and records each request.</summary>
internal sealed class FakeHttp(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler, IHttpClientFactory
{
    public List<HttpRequestMessage> Requests { get; } = [];

    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        lock (Requests)
        {
            Requests.Add(request);
        }

        return Task.FromResult(answer(request));
    }

    public static HttpResponseMessage Json(string json, System.Net.HttpStatusCode status = System.Net.HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Status(System.Net.HttpStatusCode status) => new(status) { Content = new ByteArrayContent([]) };
}
