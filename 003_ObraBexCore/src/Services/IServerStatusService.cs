using ObraBex.Core.Models;

namespace ObraBex.Core.Services;

/// <summary>Asks a Minecraft server whether it is up.</summary>
public interface IServerStatusService
{
    Task<ServerStatus> QueryAsync(ServerDefinition server, CancellationToken cancellationToken = default);
}
