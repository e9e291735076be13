using System.Text.Json.Serialization;

namespace ObraBex.Minecraft.Meta;

/// <summary>Mojang's list of every Minecraft version, with where each one's metadata is published.</summary>
public sealed record VersionManifest(
    [property: JsonPropertyName("latest")] LatestVersions Latest,
    [property: JsonPropertyName("versions")] IReadOnlyList<VersionManifestEntry> Versions)
{
    /// <summary>The entry for a version id, or null when Mojang lists none.</summary>
    public VersionManifestEntry? Find(string id) =>
        Versions.FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.Ordinal));
}

/// <summary>The newest release id.</summary>
public sealed record LatestVersions(
    [property: JsonPropertyName("release")] string Release);

/// <summary>One version in the manifest; <see cref="Sha1"/> is the digest of its metadata document.</summary>
public sealed record VersionManifestEntry(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("url")] Uri Url,
    [property: JsonPropertyName("sha1")] string? Sha1);
