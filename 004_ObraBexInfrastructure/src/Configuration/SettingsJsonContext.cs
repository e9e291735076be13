namespace ObraBex.Infrastructure.Configuration
{
    using System.Text.Json.Serialization;
    using ObraBex.Core.Models;

    /// <summary>
    /// Provides metadata about types for serialization.
    /// </summary>
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Default, WriteIndented = true, UseStringEnumConverter = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(LauncherSettings))]
    internal sealed partial class SettingsJsonContext : JsonSerializerContext
    {
    }
}
