using ObraBex.Core.Models;

namespace ObraBex.Core.Services;

/// <summary>The pack's signed content manifest and the files it lists.</summary>
public interface IManifestService
{
    Task<ContentManifest> FetchAsync(Uri manifestUrl, CancellationToken cancellationToken = default);

    Task<DateTimeOffset?> GetInstalledContentTimestampAsync(CancellationToken cancellationToken = default);

    Task<ContentSyncPlan> SyncAsync(
        ContentManifest manifest,
        bool fullVerification,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>The pack's signed news feed.</summary>
public interface INewsService
{
    /// <summary>The feed, the cached feed when offline, or null when there is none.</summary>
    Task<NewsFeed?> GetNewsAsync(Uri feedUrl, CancellationToken cancellationToken = default);
}

/// <summary>The player's saved settings.</summary>
public interface ISettingsService
{
    LauncherSettings Current { get; }

    Task<LauncherSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task<LauncherSettings> SaveAsync(LauncherSettings settings, CancellationToken cancellationToken = default);

    Task<LauncherSettings> ResetAsync(CancellationToken cancellationToken = default);
}

/// <summary>Facts about this machine.</summary>
public interface ISystemInformation
{
    /// <summary>Total physical memory, or 0 when it cannot be read.</summary>
    int TotalPhysicalMemoryMegabytes { get; }
}

/// <summary>Asks a Minecraft server whether it is up.</summary>
public interface IServerStatusService
{
    Task<ServerStatus> QueryAsync(ServerDefinition server, CancellationToken cancellationToken = default);
}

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

/// <summary>The Java runtimes the game runs on.</summary>
public interface IJavaRuntimeManager
{
    /// <summary>Returns the runtime's launch executable.</summary>
    Task<string> EnsureRuntimeAsync(
        string component,
        int majorVersion,
        IProgress<DownloadProgress>? progress = null,
        bool verifyFiles = false,
        CancellationToken cancellationToken = default);

    Task<JavaRuntimeInfo?> InspectAsync(string javaExecutablePath, CancellationToken cancellationToken = default);
}

/// <summary>A started game.</summary>
public interface IGameProcess
{
    int ProcessId { get; }

    /// <summary>Waits for the game to exit and returns its exit code.</summary>
    Task<int> WaitForExitAsync(CancellationToken cancellationToken = default);
}

/// <summary>Starts an installed game.</summary>
public interface IMinecraftLauncher
{
    Task<IGameProcess> LaunchAsync(
        MinecraftInstallation installation,
        MinecraftSession session,
        ServerDefinition? server,
        CancellationToken cancellationToken = default);
}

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
