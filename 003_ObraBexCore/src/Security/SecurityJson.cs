namespace ObraBex.Core.Security;

using System.Text.Json.Serialization;

[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(SignedEnvelope))]
internal sealed partial class SecurityJson : JsonSerializerContext;
