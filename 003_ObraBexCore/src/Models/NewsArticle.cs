/*
 * Immutable news item whose image and link addresses may be null.
 */
using System.Text.Json.Serialization;

namespace ObraBex.Core.Models;

public sealed record NewsArticle(
    string Id,
    string Title,
    string Summary,
    string Body,
    DateTimeOffset PublishedUtc,
    Uri? ImageUrl,
    Uri? LinkUrl);
