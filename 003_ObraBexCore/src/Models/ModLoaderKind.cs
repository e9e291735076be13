namespace ObraBex.Core.Models;

/// <summary>The mod loader a pack is built for.</summary>
public enum ModLoaderKind
{
    None,
    Fabric,
    Forge,
    NeoForge,
}
