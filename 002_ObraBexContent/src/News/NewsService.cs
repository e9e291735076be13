using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ObraBex.Core.IO;
using ObraBex.Core.Models;
using ObraBex.Core.Security;
using ObraBex.Core.Services;

namespace ObraBex.Content.News;

/// <summary>
/// Reads the pack's signed news feed: posts and patch notes. A feed that cannot be fetched or
/// is refused gives way to the last verified copy; items missing a required field are left out
/// rather than failing the whole feed.
/// </summary>
public sealed class NewsService : INewsService
{
    /// <summary>What a news feed declares itself to be.</summary>
    public const string Kind = "obrabex-news";

    /// <summary>The only feed version this reads.</summary>
    public const int SchemaVersion = 1;

    private const string CachedFeedName = "news-feed.signed.json";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IUrlAllowList _allowList;
    private readonly LauncherPaths _paths;
    private readonly ILogger<NewsService> _logger;

    public NewsService(IHttpClientFactory httpClientFactory, IUrlAllowList allowList, LauncherPaths paths, ILogger<NewsService> logger)
    {
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(allowList);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(logger);

        _httpClientFactory = httpClientFactory;
        _allowList = allowList;
        _paths = paths;
        _logger = logger;
    }

    private string CachePath => Path.Combine(_paths.CachedManifests, CachedFeedName);

    /// <inheritdoc />
    public async Task<NewsFeed?> GetNewsAsync(Uri feedUrl, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(feedUrl);
        _allowList.EnsureAllowed(feedUrl);

        string signed;
        try
        {
            using var response = await _httpClientFactory.CreateClient(ManifestService.HttpClientName)
                .GetAsync(feedUrl, cancellationToken)
                .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                NewsLog.NotPublished(_logger, feedUrl.AbsoluteUri);
                return null;
            }

            response.EnsureSuccessStatusCode();
            signed = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException
                                              || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            NewsLog.Unreachable(_logger, exception.Message);
            return await FromCacheAsync(cancellationToken).ConfigureAwait(false);
        }

        if (Open(signed, fromCache: false, out var refusal) is not { } feed)
        {
            NewsLog.Refused(_logger, "Refused the news feed: " + refusal);
            return await FromCacheAsync(cancellationToken).ConfigureAwait(false);
        }

        try
        {
            Directory.CreateDirectory(_paths.CachedManifests);
            await ManifestService.WriteAtomicallyAsync(CachePath, signed, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            NewsLog.CacheNotSaved(_logger, exception.Message);
        }

        NewsLog.Loaded(_logger, feed.News.Count, feed.PatchNotes.Count, feed.PublishedUtc);
        return feed;
    }

    private async Task<NewsFeed?> FromCacheAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(CachePath))
        {
            return null;
        }

        var cached = await File.ReadAllTextAsync(CachePath, cancellationToken).ConfigureAwait(false);
        if (Open(cached, fromCache: true, out var refusal) is not { } feed)
        {
            NewsLog.Refused(_logger, "Refused the cached news feed: " + refusal);
            return null;
        }

        NewsLog.FromCache(_logger, feed.PublishedUtc);
        return feed;
    }

    /// <summary>Verifies and reads a feed, or returns null with the reason.</summary>
    private NewsFeed? Open(string signed, bool fromCache, out string refusal)
    {
        if (!SignedEnvelope.TryOpen(signed, out var payload, out refusal))
        {
            return null;
        }

        NewsFeedDocument? document;
        try
        {
            document = JsonSerializer.Deserialize(payload, ContentJson.Default.NewsFeedDocument);
        }
        catch (JsonException exception)
        {
            refusal = "it is not valid JSON (" + exception.Message + ")";
            return null;
        }

        if (document is null || !string.Equals(document.Kind, Kind, StringComparison.Ordinal))
        {
            refusal = $"the signed document is not a news feed (kind '{document?.Kind ?? "(none)"}')";
            return null;
        }

        if (document.SchemaVersion != SchemaVersion)
        {
            refusal = $"unsupported news feed schema version {document.SchemaVersion}";
            return null;
        }

        var news = (document.News ?? []).Select(ToArticle).OfType<NewsArticle>().ToList();
        var notes = (document.PatchNotes ?? []).Select(ToPatchNote).OfType<PatchNote>().ToList();
        return new NewsFeed(news, notes, document.PublishedUtc, fromCache);
    }

    private NewsArticle? ToArticle(NewsItemDocument item)
    {
        string? missing = string.IsNullOrWhiteSpace(item.Id) ? "id"
            : string.IsNullOrWhiteSpace(item.Title) ? "title"
            : string.IsNullOrWhiteSpace(item.Summary) ? "summary"
            : item.PublishedUtc is null ? "publishedUtc"
            : null;
        if (missing is not null)
        {
            NewsLog.ItemDropped(_logger, $"post '{item.Id ?? item.Title ?? "?"}' has no {missing}");
            return null;
        }

        return new NewsArticle(item.Id!, item.Title!, item.Summary!, item.Body ?? item.Summary!,
            item.PublishedUtc!.Value, WebUrl(item.ImageUrl), WebUrl(item.LinkUrl));
    }

    private PatchNote? ToPatchNote(PatchNoteDocument note)
    {
        var changes = (note.Changes ?? []).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c!).ToList();
        string? missing = !Enum.TryParse<PatchNoteCategory>(note.Category, ignoreCase: true, out var category)
                || int.TryParse(note.Category, out _) ? "known category"
            : string.IsNullOrWhiteSpace(note.Version) ? "version"
            : note.ReleasedUtc is null ? "releasedUtc"
            : changes.Count == 0 ? "changes"
            : null;
        if (missing is not null)
        {
            NewsLog.ItemDropped(_logger, $"patch note '{note.Version ?? "?"}' has no {missing}");
            return null;
        }

        return new PatchNote(category, note.Version!, note.ReleasedUtc!.Value, changes);
    }

    /// <summary>An absolute https address, or absent.</summary>
    private static Uri? WebUrl(string? text) =>
        Uri.TryCreate(text, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps ? url : null;
}
