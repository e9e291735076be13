namespace ObraBex.Core.Models;

/// <summary>
/// The two news kinds the launcher shows, plus when the feed was published
/// and whether it was served from the local cache.
/// </summary>
/// <param name="News">Community announcements.</param>
/// <param name="PatchNotes">Build changelogs.</param>
/// <param name="PublishedUtc">When this feed was produced.</param>
/// <param name="FromCache">True when the feed was served from the local cache.</param>
public sealed record NewsFeed(
    IReadOnlyList<NewsArticle> News,
    IReadOnlyList<PatchNote> PatchNotes,
    DateTimeOffset PublishedUtc,
    bool FromCache);
