namespace ObraBex.Core.Models;

/// <summary>What a managed pack file is, which decides nothing but how it is shown.</summary>
public enum ManagedFileCategory
{
    Mod,
    ResourcePack,
    ShaderPack,
    Configuration,
    Library,
    Miscellaneous,
}

/// <summary>The mod loader a pack is built for.</summary>
public enum ModLoaderKind
{
    None,
    Fabric,
    Forge,
    NeoForge,
}

/// <summary>What part of the pack a patch note is about.</summary>
public enum PatchNoteCategory
{
    Modpack,
    Launcher,
    Server,
}

/// <summary>Where a play or repair run has got to.</summary>
public enum PlayState
{
    Checking,
    Installing,
    Verifying,
    Launching,
    Playing,
}
