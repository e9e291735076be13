using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace ObraBex.Minecraft.Meta;

/// <summary>
/// The per-version JSON blob Mojang publishes at <c>piston-meta/v1/packages/{sha1}/{version}.json</c>.
/// </summary>
/// <remarks>
/// Older releases (before 1.13) use the legacy
/// <c>minecraftArguments</c> string; everything modern uses <see cref="Arguments"/>. The two are mutually exclusive,
/// and both may be null here—<see cref="VersionMetadataClient.ResolveAsync"/> is what joins a version onto its
/// ancestors to fill that in.
/// </remarks>
public sealed record VersionMetadata
{
    /// <summary>
    /// The version's own id (e.g. <c>1.20.4</c> or a modded id like <c>fabric-loader-0.15.11-1.20.1</c>).
    /// </summary>
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    /// <summary>
    /// Release, snapshot, old_beta or old_alpha.
    /// </summary>
    [JsonPropertyName("type")]
    public string? Type { get; init; }

    /// <summary>
    /// The fully qualified main class Java is started with.
    /// </summary>
    [JsonPropertyName("mainClass")]
    public string? MainClass { get; init; }

    /// <summary>
    /// The id of the version this inherits from, when this entry is a modded profile. A partial profile legally omits
    /// nearly every other field (it may carry only the modloader's library chain), so everything below can be null
    /// until <see cref="VersionMetadataClient.ResolveAsync"/> has walked the chain.
    /// </summary>
    [JsonPropertyName("inheritsFrom")]
    public string? InheritsFrom { get; init; }

    /// <summary>
    /// The asset index id this version expects (e.g. <c>1.19.4</c>, or the legacy <c>legacy</c>/<c>pre-1.6</c>).
    /// </summary>
    [JsonPropertyName("assets")]
    public string? Assets { get; init; }

    /// <summary>
    /// Describes where this version's asset index document is published; null until an inheritsFrom
    /// chain supplies it for a partial profile.
    /// </summary>
    [JsonPropertyName("assetIndex")]
    public DownloadEntry? AssetIndex { get; init; }

    /// <summary>
    /// The client jar and other per-version downloads; a modded profile usually leaves this null
    /// and takes it from an ancestor.
    /// </summary>
    [JsonPropertyName("downloads")]
    public VersionDownloads? Downloads { get; init; }

    /// <summary>
    /// The vanilla version whose <c>client.jar</c> this profile actually launches, when it is not simply
    /// <see cref="Id"/>. It is not read from the JSON; it is surfaced through <see cref="EffectiveClientJarVersionId"/>.
    /// </summary>
    [JsonIgnore]
    public string? ClientJarVersionId { get; init; }

    /// <summary>
    /// The version id whose cached <c>client.jar</c> the assembly should copy into the version directory.
    /// </summary>
    [JsonIgnore]
    public string EffectiveClientJarVersionId => ClientJarVersionId ?? Id;

    /// <summary>
    /// The Java major version this version requires; null when the profile names none and no
    /// ancestor fills it in.
    /// </summary>
    [JsonPropertyName("javaVersion")]
    public JavaVersionRequirement? JavaVersion { get; init; }

    /// <summary>
    /// Defaults to an empty list so a profile without a libraries array still merges and enumerates
    /// without a null check.
    /// </summary>
    [JsonPropertyName("libraries")]
    public IReadOnlyList<Library> Libraries { get; init; } = [];

    /// <summary>
    /// Optional logging configuration block; absent from many versions, so callers must handle
    /// null.
    /// </summary>
    [JsonPropertyName("logging")]
    public LoggingSection? Logging { get; init; }

    /// <summary>
    /// The structured argument templates used by 1.13+.
    /// </summary>
    [JsonPropertyName("arguments")]
    public LaunchArguments? Arguments { get; init; }

    /// <summary>
    /// The pre-1.13 argument string, space separated and containing literal <c>${placeholders}</c>.
    /// </summary>
    [JsonPropertyName("minecraftArguments")]
    public string? LegacyMinecraftArguments { get; init; }

    /// <summary>
    /// Left at default(DateTimeOffset) when the JSON omits it, so an absent value is
    /// indistinguishable from the minimum date.
    /// </summary>
    [JsonPropertyName("releaseTime")]
    public DateTimeOffset ReleaseTime { get; init; }
}
