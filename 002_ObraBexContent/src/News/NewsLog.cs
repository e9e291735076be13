/*
 * Declares news-feed logging methods whose bodies are generated from their LoggerMessage
 * attributes by the Microsoft.Extensions.Logging source generator. Each method fixes an event id,
 * level and message template, so callers pass only the logger and the values to fill in.
 */
using Microsoft.Extensions.Logging;

namespace ObraBex.Content.News;

/// <summary>
/// News outcomes, kept in the 26xx range.
/// </summary>
/// <remarks>
/// <para>A feed that could not be fetched at all stays informational;
/// <see cref="Refused"/> and <see cref="ItemDropped"/> are warnings.</para>
/// </remarks>
internal static partial class NewsLog
{
    /// <summary>
    /// Template placeholders bind to parameters by name, ignoring case, so {Articles} takes
    /// articles and {Published} takes published.
    /// </summary>
    [LoggerMessage(EventId = 2601, Level = LogLevel.Information,
        Message = "News feed loaded: {Articles} post(s), {Notes} patch-notes entr(ies), published {Published}")]
    public static partial void Loaded(ILogger logger, int articles, int notes, DateTimeOffset published);

    [LoggerMessage(EventId = 2602, Level = LogLevel.Information,
        Message = "News feed could not be fetched: {Reason}")]
    public static partial void Unreachable(ILogger logger, string reason);

    /// <summary>
    /// The template is only the placeholder, so the caller's reason text is the whole warning
    /// message.
    /// </summary>
    [LoggerMessage(EventId = 2603, Level = LogLevel.Warning,
        Message = "{Reason}")]
    public static partial void Refused(ILogger logger, string reason);

    [LoggerMessage(EventId = 2604, Level = LogLevel.Warning,
        Message = "A news item was left out: {Reason}")]
    public static partial void ItemDropped(ILogger logger, string reason);

    [LoggerMessage(EventId = 2605, Level = LogLevel.Information,
        Message = "Showing the cached news feed published {Published}")]
    public static partial void FromCache(ILogger logger, DateTimeOffset published);

    /// <summary>
    /// Event ids come from the attribute rather than from declaration order, so 2607 sitting before
    /// 2606 has no effect.
    /// </summary>
    [LoggerMessage(EventId = 2607, Level = LogLevel.Warning,
        Message = "The news feed verified but could not be saved for offline use: {Reason}")]
    public static partial void CacheNotSaved(ILogger logger, string reason);

    [LoggerMessage(EventId = 2606, Level = LogLevel.Information,
        Message = "No news feed is published at {Url} yet")]
    public static partial void NotPublished(ILogger logger, string url);
}
