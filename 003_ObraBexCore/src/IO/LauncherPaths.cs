namespace ObraBex.Core.IO;

/// <summary>
/// Every directory the launcher owns, computed from one root: configuration, partial downloads,
/// staged updates, verified caches, Java runtimes, the game directory and quarantined files.
/// </summary>
public sealed class LauncherPaths
{
    public LauncherPaths(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = Path.GetFullPath(root);
    }

    public string Root { get; }

    /// <summary>settings.json, accounts.json and content-state.json.</summary>
    public string Config => Path.Combine(Root, "config");

    /// <summary>Partial downloads (<c>.part</c>; an <c>r-</c> prefix marks a resumable one).</summary>
    public string Downloads => Path.Combine(Root, "downloads");

    public string Updates => Path.Combine(Root, "updates");

    public string Cache => Path.Combine(Root, "cache");

    /// <summary>Verified copies of downloaded metadata, the content manifest and the news feed.</summary>
    public string CachedManifests => Path.Combine(Cache, "manifests");

    /// <summary>The managed Java runtimes, one directory per component.</summary>
    public string Runtime => Path.Combine(Root, "runtime");

    /// <summary>The game directory: mods, config and saves. The game runs here.</summary>
    public string Game => Path.Combine(Root, "game");

    public string GameVersions => Path.Combine(Game, "versions");

    public string GameLibraries => Path.Combine(Game, "libraries");

    public string GameAssets => Path.Combine(Game, "assets");

    public string GameNatives => Path.Combine(Game, "natives");

    /// <summary>Damaged pack files moved aside rather than deleted.</summary>
    public string Quarantine => Path.Combine(Root, "quarantine");

    /// <summary>The directories created at every start.</summary>
    public IReadOnlyList<string> RequiredDirectories =>
    [
        Root, Config, Downloads, Updates, Cache, CachedManifests, Runtime,
        Game, GameVersions, GameLibraries, GameAssets, GameNatives, Quarantine,
    ];

    public string RuntimeFor(string component) => Path.Combine(Runtime, Segment(component));

    public string VersionDirectory(string versionId) => Path.Combine(GameVersions, Segment(versionId));

    public string NativesFor(string versionId) => Path.Combine(GameNatives, Segment(versionId));

    private static string Segment(string name)
    {
        // A component or version id becomes one directory name, never a path.
        if (!SafeRelativePath.TryCreate(name, out var safe, out var problem) || safe.Value.Contains('/'))
        {
            throw new ArgumentException($"'{name}' cannot name a directory: {problem ?? "it holds a separator"}.", nameof(name));
        }

        return safe.Value;
    }
}
