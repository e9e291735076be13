using System.Text.Json.Serialization;

namespace ObraBex.Content.News;

/// <summary>The on-the-wire <c>news-feed.json</c>, exactly as the publish pipeline writes it.</summary>
internal sealed record NewsFeedDocument(
    string? Kind,
    int SchemaVersion,
    DateTimeOffset PublishedUtc,
    IReadOnlyList<NewsItemDocument>? News,
    IReadOnlyList<PatchNoteDocument>? PatchNotes)
{
    /// <summary>
    /// Kept nullable like every other field here, so a missing value surfaces in later checks
    /// rather than failing deserialisation.
    /// </summary>
    [JsonPropertyName("kind")]
    public string? Kind { get; init; } = Kind;

    /// <summary>
    /// Defaults to 0 when the field is absent from the JSON.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = SchemaVersion;

    /// <summary>
    /// Non-nullable, so a missing value deserialises as the default DateTimeOffset rather than
    /// null.
    /// </summary>
    [JsonPropertyName("publishedUtc")]
    public DateTimeOffset PublishedUtc { get; init; } = PublishedUtc;

    /// <summary>
    /// Null and an empty list both mean there is no news to show.
    /// </summary>
    [JsonPropertyName("news")]
    public IReadOnlyList<NewsItemDocument>? News { get; init; } = News;

    /// <summary>
    /// Kept separate from news, with its own document type.
    /// </summary>
    [JsonPropertyName("patchNotes")]
    public IReadOnlyList<PatchNoteDocument>? PatchNotes { get; init; } = PatchNotes;
}

/// <summary>One announcement in the feed.</summary>
internal sealed record NewsItemDocument(
    string? Id,
    string? Title,
    string? Summary,
    string? Body,
    DateTimeOffset? PublishedUtc,
    string? ImageUrl,
    string? LinkUrl)
{
    /// <summary>
    /// Nullable like the rest of this record: nothing at this layer requires an item to carry an
    /// id.
    /// </summary>
    [JsonPropertyName("id")]
    public string? Id { get; init; } = Id;

    /// <summary>
    /// Nullable; a missing title is not rejected during deserialisation.
    /// </summary>
    [JsonPropertyName("title")]
    public string? Title { get; init; } = Title;

    /// <summary>Short text.</summary>
    [JsonPropertyName("summary")]
    public string? Summary { get; init; } = Summary;

    /// <summary>Full text. May repeat the summary, or may be absent.</summary>
    [JsonPropertyName("body")]
    public string? Body { get; init; } = Body;

    /// <summary>
    /// Nullable, unlike the feed's own timestamp, so an item can omit its date and stay
    /// distinguishable from one dated at the default.
    /// </summary>
    [JsonPropertyName("publishedUtc")]
    public DateTimeOffset? PublishedUtc { get; init; } = PublishedUtc;

    /// <summary>Optional artwork.</summary>
    [JsonPropertyName("imageUrl")]
    public string? ImageUrl { get; init; } = ImageUrl;

    /// <summary>Optional link.</summary>
    [JsonPropertyName("linkUrl")]
    public string? LinkUrl { get; init; } = LinkUrl;
}

/// <summary>One build's changelog in the feed.</summary>
internal sealed record PatchNoteDocument(
    string? Category,
    string? Version,
    DateTimeOffset? ReleasedUtc,
    IReadOnlyList<string?>? Changes)
{
    /// <summary>One of the <see cref="Core.Models.PatchNoteCategory"/> names, in any case.</summary>
    [JsonPropertyName("category")]
    public string? Category { get; init; } = Category;

    /// <summary>The version the notes describe.</summary>
    [JsonPropertyName("version")]
    public string? Version { get; init; } = Version;

    /// <summary>Nullable, so a note without a date can be told apart and dropped.</summary>
    [JsonPropertyName("releasedUtc")]
    public DateTimeOffset? ReleasedUtc { get; init; } = ReleasedUtc;

    /// <summary>One entry per change, in display order.</summary>
    [JsonPropertyName("changes")]
    public IReadOnlyList<string?>? Changes { get; init; } = Changes;
}
