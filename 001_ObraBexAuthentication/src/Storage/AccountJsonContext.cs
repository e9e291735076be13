using System.Text.Json.Serialization;
using ObraBex.Core.Models;

namespace ObraBex.Authentication.Storage;

/// <summary>Source-generated JSON for <c>accounts.json</c>: the list of stored accounts.</summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(List<MinecraftAccount>))]
internal sealed partial class AccountJsonContext : JsonSerializerContext;
