using System.Text.Json.Serialization;

namespace ObraBex.Content;

/// <summary>
/// What the launcher last installed into the game folder, and when.
/// </summary>
/// <remarks>
/// This is the launcher's memory of its own work. It is what makes the next
/// no-op check fast: a file whose <see cref="ContentStateFile.Sha256"/> still
/// matches the manifest is only checked for presence and size, not re-read.
///
/// It is deliberately <em>not</em> the source of truth for whether the
/// client is healthy. Files can be moved, quarantined or edited without the
/// launcher knowing. The file is a cache over the manifest and the disk, and
/// when it disagrees with either, it loses.
/// </remarks>
public sealed record ContentState(
    [property: JsonPropertyName("appliedUtc")]
    DateTimeOffset AppliedUtc,
    [property: JsonPropertyName("manifestGeneratedUtc")]
    DateTimeOffset? ManifestGeneratedUtc,
    [property: JsonPropertyName("files")]
    IReadOnlyList<ContentStateFile> Files)
{
    /// <summary>No prior install; every file in a manifest needs laying down.</summary>
    public static ContentState Empty { get; } = new(
        DateTimeOffset.MinValue,
        null,
        Array.Empty<ContentStateFile>());

    /// <summary>
    /// The recorded entry for a repository-relative, forward-slash path, or
    /// <see langword="null"/> if the last install did not lay that path down.
    /// </summary>
    public ContentStateFile? Find(string path) =>
        Files.FirstOrDefault(f =>
            string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
}

/// <summary>One file as the last install left it.</summary>
public sealed record ContentStateFile(
    [property: JsonPropertyName("path")]
    string Path,
    [property: JsonPropertyName("sha256")]
    string Sha256,
    [property: JsonPropertyName("size")]
    long Size,
    [property: JsonPropertyName("version")]
    string Version);
