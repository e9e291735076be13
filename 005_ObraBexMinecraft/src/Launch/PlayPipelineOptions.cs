using ObraBex.Core.Models;

namespace ObraBex.Minecraft.Launch;

/// <summary>What the pack is and where it plays, bound from the <c>Content</c> section.</summary>
public sealed class PlayPipelineOptions
{
    /// <summary>The configuration section these options read from.</summary>
    public const string SectionName = "Content";

    /// <summary>The signed content manifest's address.</summary>
    public Uri? ManifestUrl { get; set; }

    /// <summary>The pack's server, joined on launch; null starts at the title screen.</summary>
    public ServerDefinition? Server { get; set; }
}
