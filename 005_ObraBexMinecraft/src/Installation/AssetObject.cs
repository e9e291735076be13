using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObraBex.Minecraft.Installation;

/// <summary>
/// One object listed in a version's asset index — a sound, a translation, a texture.
/// <para>
/// Assets are addressed by content hash, so the object is stored once on disk no matter
/// how many logical names point at it, and the downloader can skip any object it already
/// has. The catalogue of what exists is the version's asset index.
/// </para>
/// </summary>
public sealed record AssetObject(
    [property: JsonPropertyName("hash")] string Hash,
    [property: JsonPropertyName("size")] long Size)
{
    /// <summary>Where the objects themselves are downloaded from.</summary>
    public const string ResourceHost = "https://resources.download.minecraft.net/";

    /// <summary>
    /// The first two hex characters of the hash, which is how objects are sharded on disk
    /// (and on the resource host) so that no single directory holds tens of thousands of
    /// files.
    /// </summary>
    public string Shard => Hash.Substring(0, 2);

    /// <summary>Where this object lives relative to an assets/ or instance directory.</summary>
    public string RelativePath => $"objects/{Shard}/{Hash}";

    /// <summary>
    /// The URL this object is downloaded from.
    /// </summary>
    public System.Uri DownloadUrl => new(ResourceHost + Shard + "/" + Hash);

    /// <summary>
    /// True when the hash has the shape of a SHA-1: forty lowercase hex characters. A hash
    /// that fails this test would also fail to shard correctly, so it is rejected up
    /// front rather than as a confusing path error.
    /// </summary>
    public bool HasValidHash =>
        Hash.Length == 40 && Hash.All(c => char.IsAsciiDigit(c) || (c is >= 'a' and <= 'f'));
}
