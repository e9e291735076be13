using System.Text.Json.Serialization;

namespace ObraBex.Content.Wire;

/// <summary>
/// The signed content manifest, as it appears IN THE FILE. This is the exact, case-sensitive structure of
/// the JSON.
///
/// <para>
/// The property names are the WIRE contract: a later release adds fields but never renames or retypes these.
/// </para>
/// </summary>
public sealed record ManifestDocument(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("launcherMinimumVersion")] string LauncherMinimumVersion,
    [property: JsonPropertyName("minecraftVersion")] string MinecraftVersion,
    [property: JsonPropertyName("loader")] LoaderDocument Loader,
    [property: JsonPropertyName("generatedUtc")] DateTimeOffset GeneratedUtc,
    [property: JsonPropertyName("files")] IReadOnlyList<ManagedFileDocument> Files);

/// <summary>
/// The mod loader pinned for this content set - the manifest names its type and version.
/// </summary>
public sealed record LoaderDocument(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("version")] string Version);
