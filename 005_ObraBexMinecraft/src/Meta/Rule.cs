using System.Text.Json.Serialization;

namespace ObraBex.Minecraft.Meta;

/// <summary>
/// One of Mojang's rules: allow or disallow, when the OS conditions and the feature flags hold.
/// </summary>
public sealed record Rule(
    [property: JsonPropertyName("action")] string? Action,
    [property: JsonPropertyName("os")] OsRule? Os = null,
    [property: JsonPropertyName("features")] IReadOnlyDictionary<string, bool>? Features = null)
{
    /// <summary>True for <c>allow</c>; anything else disallows.</summary>
    [JsonIgnore]
    public bool IsAllow => string.Equals(Action, "allow", StringComparison.OrdinalIgnoreCase);
}

/// <summary>The OS conditions of a rule; each absent one matches any host.</summary>
/// <param name="Name">Mojang's OS name: <c>windows</c>, <c>osx</c> or <c>linux</c>.</param>
/// <param name="Arch">The architecture, e.g. <c>x86</c>.</param>
/// <param name="Version">A regular expression matched against the OS version.</param>
/// <param name="VersionRange">An OS version range, minimum inclusive and maximum exclusive.</param>
public sealed record OsRule(
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("arch")] string? Arch = null,
    [property: JsonPropertyName("version")] string? Version = null,
    [property: JsonPropertyName("versionRange")] VersionRange? VersionRange = null);

/// <summary>An OS version range: <paramref name="Min"/> inclusive, <paramref name="Max"/> exclusive.</summary>
public sealed record VersionRange(
    [property: JsonPropertyName("min")] string? Min = null,
    [property: JsonPropertyName("max")] string? Max = null);
