using System.Text.Json.Serialization;

namespace ObraBex.Minecraft.Installation;

/// <summary>
/// Parsed Minecraft asset index; <c>objects</c> maps logical names
/// (e.g. <c>minecraft/textures/block/dirt.png</c>) to their asset objects.
/// </summary>
public sealed record AssetIndex(
    [property: JsonPropertyName("objects")] IReadOnlyDictionary<string, AssetObject> Objects)
{
    /// <summary>Total estimated on-disk size, in bytes.</summary>
    /// <remarks>
    /// The manifest's <c>size</c> field is summed as-is; sizes that
    /// exceed <see cref="int.MaxValue"/> don't overflow because the
    /// accumulator is <see cref="long"/>.
    /// </remarks>
    public long TotalSize => this.Objects.Values.Sum(static o => o.Size);
}
