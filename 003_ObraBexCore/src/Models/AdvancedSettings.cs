/*
 * Carries optional extra JVM and game arguments read from JSON, with non-null accessors for
 * callers.
 */
using System.Text.Json.Serialization;

namespace ObraBex.Core.Models;
using System.Collections.Generic;

public sealed record AdvancedSettings(
    [property: JsonPropertyName("additionalJvmArguments")] IReadOnlyList<string>? AdditionalJvmArguments = null,
    [property: JsonPropertyName("additionalGameArguments")] IReadOnlyList<string>? AdditionalGameArguments = null)
{
    /// <summary>
    /// Ignored by JSON; a missing list reads as empty, never null.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> JvmArguments => AdditionalJvmArguments ?? [];

    [JsonIgnore]
    public IReadOnlyList<string> GameArguments => AdditionalGameArguments ?? [];
}
