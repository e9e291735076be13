namespace ObraBex.Core.Services;

/// <summary>A started game.</summary>
public interface IGameProcess
{
    int ProcessId { get; }

    /// <summary>Waits for the game to exit and returns its exit code.</summary>
    Task<int> WaitForExitAsync(CancellationToken cancellationToken = default);
}
