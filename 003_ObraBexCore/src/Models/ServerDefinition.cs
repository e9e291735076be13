namespace ObraBex.Core.Models;

/// <summary>
/// Immutable server metadata loaded from the launcher configuration.
/// </summary>
public sealed record ServerDefinition(
    string Name,
    string Host,
    int Port = 25565,
    Uri? WebsiteUrl = null,
    Uri? DiscordUrl = null,
    Uri? SupportUrl = null)
{
    /// <summary>
    /// Gets host and port as a Minecraft connection address.
    /// </summary>
    public string Address => Port == 25565 ? Host : $"{Host}:{Port}";
}
