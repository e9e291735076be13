using System.Text.Json.Serialization;

namespace ObraBex.Content.Wire;

/// <summary>
/// The on-the-wire shape of <c>manifest.json</c>, exactly as the pack maintainer's publish pipeline writes it.
/// </summary>
/// <remarks>
/// This is deliberately <em>not</em> the domain model. Everything here is nullable and
/// string-typed: a field that is missing, the wrong type, or one of the pack author's typos, must
/// fail with a message that names the field and the file rather than surface as a
/// <see cref="NullReferenceException"/> deep inside the sync engine. Validation happens once, in
/// <see cref="ManifestConverter"/>; everything downstream speaks the strict domain types.
/// <para>Mirrors <c>packages/content-tools/src/zalmerex_publish/manifest.py</c>. Keep the two in step.</para>
/// </remarks>
public sealed record ManifestDocument
{
    /// <summary>The schema version this launcher understands. Anything else is refused, not guessed at.</summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>
    /// Defaults to 0 when the field is missing, which never equals the supported version, so an
    /// absent field is refused by the converter.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; }

    [JsonPropertyName("launcherMinimumVersion")]
    public string? LauncherMinimumVersion { get; init; }

    [JsonPropertyName("minecraftVersion")]
    public string? MinecraftVersion { get; init; }

    /// <summary>
    /// Null here means no loader at all; the converter turns it into ModLoaderKind.None.
    /// </summary>
    [JsonPropertyName("loader")]
    public LoaderDocument? Loader { get; init; }

    /// <summary>
    /// A missing value deserialises as DateTimeOffset's default and passes through the converter
    /// unchecked.
    /// </summary>
    [JsonPropertyName("generatedUtc")]
    public DateTimeOffset GeneratedUtc { get; init; }

    /// <summary>
    /// Null is read by the converter as an empty pack.
    /// </summary>
    [JsonPropertyName("files")]
    public IReadOnlyList<ManagedFileDocument>? Files { get; init; }
}

/// <summary>The mod loader a pack is built for. Absent or <c>kind: "none"</c> means a vanilla Minecraft profile.</summary>
public sealed record LoaderDocument
{
    /// <summary>One of <c>none</c>, <c>fabric</c>, <c>forge</c> or <c>neoforge</c>.</summary>
    [JsonPropertyName("kind")]
    public string? Type { get; init; }

    /// <summary>
    /// Must be non-blank whenever the kind names a real loader; the converter trims it.
    /// </summary>
    [JsonPropertyName("version")]
    public string? Version { get; init; }
}

/// <summary>One file in the pack, as it appears on the wire.</summary>
public sealed record ManagedFileDocument(
    string? Name,
    string? Path,
    string? Url,
    string? Sha256,
    long Size,
    string? Version,
    bool Required,
    string? Category,
    string? Description)
{
    /// <summary>A short, human-facing name for the file's progress label.</summary>
    [JsonPropertyName("name")]
    public string? Name { get; init; } = Name;

    /// <summary>Destination, relative to the instance directory.</summary>
    [JsonPropertyName("path")]
    public string? Path { get; init; } = Path;

    /// <summary>Absolute download URL.</summary>
    [JsonPropertyName("url")]
    public string? Url { get; init; } = Url;

    /// <summary>Hexadecimal SHA-256 of the file's exact bytes.</summary>
    [JsonPropertyName("sha256")]
    public string? Sha256 { get; init; } = Sha256;

    /// <summary>Exact byte count.</summary>
    [JsonPropertyName("size")]
    public long Size { get; init; } = Size;

    /// <summary>The file's own version. Informational only — identity is by hash, not version.</summary>
    [JsonPropertyName("version")]
    public string? Version { get; init; } = Version;

    /// <summary>
    /// A missing value reads as false, so an entry is optional unless it says otherwise.
    /// </summary>
    [JsonPropertyName("required")]
    public bool Required { get; init; } = Required;

    /// <summary><c>mod</c>, <c>resourcepack</c>, <c>shaderpack</c>, <c>configuration</c>, <c>library</c> or <c>misc</c>.</summary>
    [JsonPropertyName("category")]
    public string? Category { get; init; } = Category;

    /// <summary>
    /// Passed through untouched; the converter applies no check to it.
    /// </summary>
    [JsonPropertyName("description")]
    public string? Description { get; init; } = Description;
}
