using ObraBex.Core.Models;

namespace ObraBex.Core.Services;

/// <summary>The pack's signed news feed.</summary>
public interface INewsService
{
    /// <summary>The feed, the cached feed when offline, or null when there is none.</summary>
    Task<NewsFeed?> GetNewsAsync(Uri feedUrl, CancellationToken cancellationToken = default);
}
