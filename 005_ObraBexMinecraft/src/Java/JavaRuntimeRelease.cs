using System.Text.Json.Serialization;

namespace ObraBex.Minecraft.Java;

/// <summary>
/// Top-level Java runtime release manifest.
/// </summary>
public sealed record JavaRuntimeRelease(
    [property: JsonPropertyName("manifest")] JavaManifestReference Manifest,
    [property: JsonPropertyName("version")] JavaVersionInfo Version);

/// <summary>SHA-1 reference used by the manifest itself (separate from per-file refs).</summary>
public sealed record JavaManifestReference(
    [property: JsonPropertyName("sha1")] string Sha1,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("url")] Uri Url);

/// <summary>JDK version metadata (human-readable name + release timestamp).</summary>
public sealed record JavaVersionInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("released")] DateTimeOffset Released);
