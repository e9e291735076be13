using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObraBex.Minecraft.Meta;

/// <summary>
/// The one set of serializer options Mojang's and Fabric's documents are read with.
/// </summary>
public static class MinecraftJson
{
    /// <summary>The options, with the <see cref="ArgumentEntry"/> converter registered.</summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.General)
    {
        Converters = { new ArgumentEntryConverter() },
    };

    /// <summary>
    /// Reads a document, throwing <see cref="InvalidDataException"/> that names
    /// <paramref name="description"/> when it is not valid JSON of that shape or is null.
    /// </summary>
    public static T Deserialize<T>(string json, string description)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, Options)
                ?? throw new InvalidDataException($"{description} is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"{description} is not valid: {exception.Message}", exception);
        }
    }

    /// <summary>A bare string, or an object with <c>rules</c> and a <c>value</c> that is a string or a list.</summary>
    private sealed class ArgumentEntryConverter : JsonConverter<ArgumentEntry>
    {
        public override ArgumentEntry Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                return new ArgumentEntry([reader.GetString()!], []);
            }

            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException("An argument is neither a string nor an object.");
            }

            IReadOnlyList<string> values = [];
            IReadOnlyList<Rule> rules = [];
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                var property = reader.GetString();
                reader.Read();
                switch (property)
                {
                    case "value" when reader.TokenType == JsonTokenType.String:
                        values = [reader.GetString()!];
                        break;
                    case "value":
                        values = JsonSerializer.Deserialize<List<string>>(ref reader, options) ?? [];
                        break;
                    case "rules":
                        rules = JsonSerializer.Deserialize<List<Rule>>(ref reader, options) ?? [];
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            return new ArgumentEntry(values, rules);
        }

        /// <summary>Nothing writes an argument entry back; the metadata is only read.</summary>
        public override void Write(Utf8JsonWriter writer, ArgumentEntry value, JsonSerializerOptions options) =>
            throw new NotSupportedException();
    }
}
