using System.Text.Json.Serialization;

namespace ObraBex.Core.Models;

/// <summary>A Minecraft profile owned (via a Microsoft account) or fully offline.</summary>
public sealed record MinecraftAccount(Guid Uuid, string Username, string MicrosoftAccountId, Uri SkinUrl, DateTimeOffset LastUsedUtc)
{
    /// <summary>
    /// Undashed 32-hex-digit form of the UUID, not serialised since it is derived from Uuid.
    /// </summary>
    [JsonIgnore]
    public string UuidCompact => Uuid.ToString("N");
}
