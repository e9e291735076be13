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
