using System.Text.Json.Serialization;
using ObraBex.Content.News;
using ObraBex.Content.Wire;

namespace ObraBex.Content;

/// <summary>Source-generated JSON for the manifest, the installed-content record and the news feed.</summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(ManifestDocument))]
[JsonSerializable(typeof(ContentState))]
[JsonSerializable(typeof(NewsFeedDocument))]
internal sealed partial class ContentJson : JsonSerializerContext;
