using ObraBex.Core.Models;

namespace ObraBex.Core.Services;

/// <summary>Installs a Minecraft version with its libraries, assets and natives.</summary>
public interface IMinecraftInstaller
{
    Task<MinecraftInstallation> EnsureInstalledAsync(
        string versionId,
        IProgress<DownloadProgress>? progress = null,
        bool verifyFiles = false,
        CancellationToken cancellationToken = default);

    Task<bool> IsInstalledAsync(string versionId, CancellationToken cancellationToken = default);
}
