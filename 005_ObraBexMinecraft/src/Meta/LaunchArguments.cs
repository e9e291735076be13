using System.Text.Json.Serialization;

namespace ObraBex.Minecraft.Meta;

/// <summary>
/// The structured <c>arguments</c> block used by 1.13 and later. The schema treats these as templates with rule
/// conditions, but in practice only OS and feature rules appear, and feature rules gate optional flags (custom
/// resolution, quick play) that the launcher chooses not to use. The launcher evaluates OS rules only.
/// </summary>
public sealed record LaunchArguments(
    [property: JsonPropertyName("game")] IReadOnlyList<ArgumentEntry> Game,
    [property: JsonPropertyName("jvm")] IReadOnlyList<ArgumentEntry> Jvm,
    [property: JsonPropertyName("default-user-jvm")] IReadOnlyList<ArgumentEntry> DefaultUserJvm);

/// <summary>
/// One element of an argument list. Modern metadata uses both shapes, and both can carry their own rules: a bare
/// string (<c>"--gameDir"</c>) or an object with either one string or many (<c>{ "value": ["--width", "854"] }</c>).
/// </summary>
public sealed record ArgumentEntry(IReadOnlyList<string> Values, IReadOnlyList<Rule> Rules);
