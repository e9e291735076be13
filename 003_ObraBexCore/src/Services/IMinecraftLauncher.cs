/*
 * Declares launching an installation for a session, optionally aimed at a server, returning the
 * started process.
 */
using ObraBex.Core.Models;

namespace ObraBex.Core.Services;

/// <summary>Starts an installed game.</summary>
public interface IMinecraftLauncher
{
    Task<IGameProcess> LaunchAsync(
        MinecraftInstallation installation,
        MinecraftSession session,
        ServerDefinition? server,
        CancellationToken cancellationToken = default);
}
