namespace ObraBex.Core.Models;

/// <summary>What is installed, as far as the signed manifest tells.</summary>
/// <param name="MinecraftVersion">The installed Minecraft version, or null when nothing is.</param>
/// <param name="LoaderVersion">The installed loader version, or null.</param>
/// <param name="Generation">When the installed content's manifest was generated, or null.</param>
/// <param name="Expected">The generation the server offers, when known.</param>
/// <param name="NeedsUpdate">True when the installed content is not the offered one.</param>
public sealed record InstalledGameState(
    string? MinecraftVersion,
    string? LoaderVersion,
    DateTimeOffset? Generation,
    DateTimeOffset? Expected,
    bool NeedsUpdate)
{
    /// <summary>Nothing installed, or nothing known.</summary>
    public static InstalledGameState None { get; } = new(null, null, null, null, true);

    public bool IsInstalled => MinecraftVersion is not null;
}
