/*
 * Declares the play pipeline: reading the installed state, and playing a session with optional
 * full verification, plus repair. Both report PlayProgress and can be cancelled.
 */
using ObraBex.Core.Models;

namespace ObraBex.Core.Services;

/// <summary>Check, install, sync and launch, or repair.</summary>
public interface IPlayPipeline
{
    Task<InstalledGameState> GetInstalledStateAsync(CancellationToken cancellationToken = default);

    Task<PlayResult> PlayAsync(
        MinecraftSession session,
        bool fullVerification = false,
        IProgress<PlayProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<RepairResult> RepairAsync(IProgress<PlayProgress>? progress = null, CancellationToken cancellationToken = default);
}
