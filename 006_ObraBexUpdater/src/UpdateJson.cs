using System.Text.Json.Serialization;

namespace ObraBex.Updater;

/// <summary>Source-generated JSON for the update feed's payload.</summary>
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = false)]
[JsonSerializable(typeof(UpdateFeedDocument))]
internal sealed partial class UpdateJson : JsonSerializerContext;
