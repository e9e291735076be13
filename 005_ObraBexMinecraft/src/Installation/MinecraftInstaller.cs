/*
 * Installs a Minecraft version in stages. It resolves the version metadata, filters the libraries
 * for the current machine, and builds one download pass for the client jar, the libraries, the
 * logging config and the asset index. Any request without a checksum gets the one its Maven
 * repository publishes. After that pass, the asset index on disk is read and its objects are
 * downloaded in a second pass. Natives are then unpacked from the downloaded jars, and the
 * classpath, paths and Java requirements are returned. IsInstalledAsync builds the same client jar
 * path to decide whether a version is present.
 */
using ObraBex.Core.IO;
using ObraBex.Core.Models;
using ObraBex.Core.Services;
using ObraBex.Minecraft.Meta;
using ObraBex.Minecraft.Rules;
using Microsoft.Extensions.Logging;

namespace ObraBex.Minecraft.Installation;

/// <summary>
/// Downloads, verifies and unpacks everything Minecraft needs, and says where it put it.
/// </summary>
public sealed class MinecraftInstaller : IMinecraftInstaller
{
    /// <summary>
    /// Used both to resolve version metadata and to fetch published Maven checksums.
    /// </summary>
    private readonly VersionMetadataClient _metadata;
    private readonly IDownloadManager _downloads;
    private readonly NativesExtractor _natives;
    private readonly LauncherPaths _paths;
    private readonly ILogger<MinecraftInstaller> _logger;

    public MinecraftInstaller(
        VersionMetadataClient metadata,
        IDownloadManager downloads,
        NativesExtractor natives,
        LauncherPaths paths,
        ILogger<MinecraftInstaller> logger)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(downloads);
        ArgumentNullException.ThrowIfNull(natives);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(logger);

        _metadata = metadata;
        _downloads = downloads;
        _natives = natives;
        _paths = paths;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<MinecraftInstallation> EnsureInstalledAsync(
        string versionId,
        IProgress<DownloadProgress>? progress = null,
        bool verifyFiles = false,
        CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace ids throw before any metadata is fetched.
        ArgumentException.ThrowIfNullOrWhiteSpace(versionId);

        InstallLog.Starting(_logger, versionId);
        VersionMetadata metadata = await _metadata.ResolveAsync(versionId, cancellationToken).ConfigureAwait(false);

        // The environment decides which library rules apply, so a different machine may resolve a
        // different library set.
        LaunchEnvironment environment = LaunchEnvironment.Current();
        LibraryResolution libraries = LibraryResolver.Resolve(metadata, environment);
        foreach (SkippedLibrary skipped in libraries.Skipped)
        {
            InstallLog.LibrarySkipped(_logger, skipped.Name, skipped.Reason);
        }

        // Materialised once, so the logged native count and the jars handed to the extractor come
        // from the same list.
        List<ResolvedLibrary> nativeLibraries = libraries.NativesToExtract.ToList();

        InstallLog.Resolved(_logger, metadata.Id, metadata.Libraries.Count, libraries.Libraries.Count,
            nativeLibraries.Count);

        List<DownloadRequest> payload = new();

        // The jar's directory and file name use this id rather than metadata.Id, and
        // IsInstalledAsync builds the identical path.
        string jarDirectoryVersionId = metadata.EffectiveClientJarVersionId;
        string clientJarPath = Path.Combine(_paths.VersionDirectory(jarDirectoryVersionId), jarDirectoryVersionId + ".jar");
        // A version without a client download fails here, before anything is downloaded.
        DownloadEntry client = metadata.Downloads?.Client ?? throw new InvalidOperationException(
            $"Version '{versionId}' has no client download; it cannot be installed.");
        // An unparsable SHA-1 becomes a null hash, which AddPublishedChecksumsAsync may then fill
        // from the repository.
        payload.Add(new DownloadRequest(client.Url, clientJarPath, Hash(client.Sha1), client.Size, jarDirectoryVersionId + ".jar"));

        foreach (ResolvedLibrary library in libraries.Libraries)
        {
            payload.Add(new DownloadRequest(library.Url, library.Path.Resolve(_paths.GameLibraries), library.Hash,
                library.Size, library.Coordinate.ToString()));
        }

        // Stays null when the metadata has no client logging config or its id is not a safe
        // relative path.
        string? loggingConfigPath = null;
        if (metadata.Logging?.Client is { } logging)
        {
            // The id becomes a file name; one that is not a safe relative path is not downloaded at all.
            string configId = logging.File.Id ?? "client.xml";
            if (SafeRelativePath.TryCreate(configId, out SafeRelativePath configName, out _))
            {
                // For example, an id of "client-1.12.xml" resolves to log_configs/client-1.12.xml
                // under the game assets directory.
                loggingConfigPath = configName.Resolve(Path.Combine(_paths.GameAssets, "log_configs"));
                payload.Add(new DownloadRequest(logging.File.Url, loggingConfigPath, Hash(logging.File.Sha1),
                    logging.File.Size, configId));
            }
        }

        // Falls back from the index id to the assets name, then to "legacy"; the same id is
        // returned, so the launch arguments agree with the file written here. Like the logging id
        // it becomes a file name, and one that is not a safe relative path stops the install.
        string assetIndexId = metadata.AssetIndex?.Id ?? metadata.Assets ?? "legacy";
        if (!SafeRelativePath.TryCreate(assetIndexId + ".json", out SafeRelativePath? indexName, out string? problem))
        {
            throw new InvalidOperationException(
                $"Version '{versionId}' names asset index '{assetIndexId}', which cannot be a file name: {problem}.");
        }

        // For example, an index id of "17" resolves to indexes/17.json under the game assets
        // directory. With no index id and no assets name, it resolves to indexes/legacy.json.
        string assetIndexPath = indexName.Resolve(Path.Combine(_paths.GameAssets, "indexes"));

        // The path is computed even without an index entry, because AssetIndexId is still
        // returned. Only the download is skipped.
        if (metadata.AssetIndex is { } assetIndexEntry)
        {
            payload.Add(new DownloadRequest(assetIndexEntry.Url, assetIndexPath,
                Hash(assetIndexEntry.Sha1), assetIndexEntry.Size, "asset index " + assetIndexId));
        }

        // Returns a new list in the same order, with missing hashes filled where the repository
        // has one.
        payload = await AddPublishedChecksumsAsync(payload, verifyFiles, cancellationToken).ConfigureAwait(false);

        // The asset index must be on disk before the assets it lists can be planned.
        await RunPassAsync(payload, "Installing Minecraft", progress, verifyFiles, cancellationToken).ConfigureAwait(false);

        // Without an index entry nothing was downloaded for it, so the asset pass is not
        // attempted.
        if (metadata.AssetIndex is not null)
        {
            await InstallAssetsAsync(assetIndexPath, progress, verifyFiles, cancellationToken).ConfigureAwait(false);
        }

        // Natives go under the metadata id, even when the client jar lives under a different
        // version directory.
        string nativesDirectory = _paths.NativesFor(metadata.Id);
        // verifyFiles doubles as overwrite, so a verifying install re-extracts every native
        // instead of keeping files whose size already matches.
        _natives.Extract(nativeLibraries.Select(n => n.Path.Resolve(_paths.GameLibraries)), nativesDirectory, verifyFiles);

        // The classpath lists the libraries in the resolver's order and puts the client jar last.
        var classpath = libraries.Classpath.Select(l => l.Path.Resolve(_paths.GameLibraries)).ToList();
        classpath.Add(clientJarPath);

        InstallLog.Completed(_logger, metadata.Id, classpath.Count);
        return new MinecraftInstallation(
            VersionId: metadata.Id,
            MainClass: metadata.MainClass ?? "net.minecraft.client.main.Main",
            ClientJarPath: clientJarPath,
            ClasspathEntries: classpath,
            NativesDirectory: nativesDirectory,
            AssetsDirectory: _paths.GameAssets,
            AssetIndexId: assetIndexId,
            LoggingArgument: metadata.Logging?.Client?.Argument,
            LoggingConfigPath: loggingConfigPath,
            RequiredJavaComponent: metadata.JavaVersion?.Component ?? "jre-legacy",
            // No declared major: assume Java 8.
            RequiredJavaMajorVersion: metadata.JavaVersion?.MajorVersion ?? 8);
    }

    /// <inheritdoc />
    public async Task<bool> IsInstalledAsync(string versionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(versionId);

        string jarDirectoryVersionId;
        try
        {
            // Any resolution failure other than cancellation is logged and reported as not
            // installed. Cancellation propagates to the caller.
            VersionMetadata metadata = await _metadata.ResolveAsync(versionId, cancellationToken).ConfigureAwait(false);
            jarDirectoryVersionId = metadata.EffectiveClientJarVersionId;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            InstallLog.InstallCheckFailed(_logger, versionId, exception.Message);
            return false;
        }

        string jar = Path.Combine(_paths.VersionDirectory(jarDirectoryVersionId), jarDirectoryVersionId + ".jar");
        // Only the client jar's presence is checked. Its hash, the libraries, the assets and the
        // natives are not examined.
        return File.Exists(jar);
    }

    /// <summary>
    /// Downloads every object listed in the asset index. A missing index is logged and skips this step.
    /// </summary>
    private async Task InstallAssetsAsync(
        string assetIndexPath, IProgress<DownloadProgress>? progress, bool verifyFiles, CancellationToken cancellationToken)
    {
        // Reached only after the first pass reported success, so this guards the asset pass from
        // reading a file that is not there.
        if (!File.Exists(assetIndexPath))
        {
            InstallLog.AssetIndexMissing(_logger, assetIndexPath);
            return;
        }

        AssetIndex index = MinecraftJson.Deserialize<AssetIndex>(
            await File.ReadAllTextAsync(assetIndexPath, cancellationToken).ConfigureAwait(false),
            "The asset index");

        // Sized for every object, although rejected ones are left out.
        var requests = new List<DownloadRequest>(index.Objects.Count);
        int rejected = 0;

        foreach (KeyValuePair<string, AssetObject> pair in index.Objects)
        {
            (string name, AssetObject asset) = (pair.Key, pair.Value);

            // The hash names the file on disk, so a malformed one costs that asset only.
            if (!asset.HasValidHash)
            {
                // A bad hash is counted and logged, and the loop moves on, so one bad entry does
                // not stop the other assets.
                rejected++;
                InstallLog.AssetRejected(_logger, name);
                continue;
            }

            // Objects are stored content-addressed at objects/<shard>/<hash>, so identical content
            // shared by several names maps to the same file.
            requests.Add(new DownloadRequest(
                asset.DownloadUrl,
                Path.Combine(_paths.GameAssets, "objects", asset.Shard, asset.Hash),
                FileHash.TryParse(HashAlgorithmKind.Sha1, asset.Hash, out FileHash hash) ? hash : null,
                asset.Size,
                name));
        }

        InstallLog.AssetsPlanned(_logger, requests.Count, index.TotalSize, rejected);
        await RunPassAsync(requests, "Downloading game assets", progress, verifyFiles, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fills in the checksum a Maven repository publishes for requests whose metadata names none.
    /// </summary>
    private async Task<List<DownloadRequest>> AddPublishedChecksumsAsync(
        List<DownloadRequest> requests, bool verifyFiles, CancellationToken cancellationToken)
    {
        var completed = new List<DownloadRequest>(requests.Count);
        foreach (DownloadRequest request in requests)
        {
            // A request that already has a hash is never looked up. Without one, it is looked up
            // when verifying or when the file is absent. For example, no hash plus an existing
            // file plus verifyFiles false means no lookup.
            bool needsPublishedHash = request.ExpectedHash is null && (verifyFiles || !File.Exists(request.DestinationFullPath));
            FileHash? published = needsPublishedHash
                ? await _metadata.GetMavenChecksumAsync(request.Url, cancellationToken).ConfigureAwait(false)
                : null;

            // A null result keeps the original request, which is then downloaded without an
            // expected hash.
            if (published is { } checksum)
            {
                InstallLog.ChecksumFromRepository(_logger, request.DisplayName);
                // The record copy changes only the expected hash, and the logged name is the
                // request's display name.
                completed.Add(request with { ExpectedHash = checksum });
                continue;
            }

            completed.Add(request);
        }

        return completed;
    }

    /// <summary>Runs one pass and turns per-file failures into a single installation failure.</summary>
    private async Task RunPassAsync(
        List<DownloadRequest> requests, string operation, IProgress<DownloadProgress>? progress,
        bool verifyFiles, CancellationToken cancellationToken)
    {
        // An empty pass returns without calling the download manager.
        if (requests.Count == 0)
        {
            return;
        }

        // When asked to verify, files already on disk are checked too instead of being trusted.
        if (verifyFiles)
        {
            // Each request is copied with VerifyExisting set, and the incoming list is left
            // unchanged.
            requests = requests.Select(r => r with { VerifyExisting = true }).ToList();
        }

        IReadOnlyList<DownloadResult> results =
            await _downloads.DownloadAsync(requests, operation, progress, cancellationToken).ConfigureAwait(false);

        // All downloads finish first, then every failure is described in one exception, which
        // stops the install before the later stages.
        if (results.Any(r => !r.Succeeded))
        {
            throw new InvalidOperationException($"{operation} failed. {DownloadResults.DescribeFailures(results)}");
        }
    }

    /// <summary>
    /// Returns null rather than throwing when the metadata's SHA-1 does not parse.
    /// </summary>
    private static FileHash? Hash(string sha1) =>
        FileHash.TryParse(HashAlgorithmKind.Sha1, sha1, out FileHash hash) ? hash : null;
}
