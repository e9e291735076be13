using ObraBex.Core.Models;

namespace ObraBex.Core.Services;

/// <summary>Installs one kind of mod loader's profile.</summary>
public interface IModLoaderInstaller
{
    ModLoaderKind Kind { get; }

    /// <summary>Returns the version id of the loader's profile.</summary>
    Task<string> EnsureInstalledAsync(
        string minecraftVersion,
        string loaderVersion,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
