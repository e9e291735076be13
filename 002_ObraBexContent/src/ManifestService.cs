using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ObraBex.Content.Wire;
using ObraBex.Core.IO;
using ObraBex.Core.Models;
using ObraBex.Core.Security;
using ObraBex.Core.Services;

namespace ObraBex.Content;

/// <summary>
/// Fetches the pack's signed content manifest and brings the game directory into line with it.
/// Only a manifest the trusted publisher signed is used, never one older than the installed
/// content, and its verified text is kept so the launcher still works when the server is down.
/// </summary>
public sealed class ManifestService : IManifestService
{
    /// <summary>The named HTTP client manifest and news requests go through.</summary>
    public const string HttpClientName = "obrabex-content";

    private const string CachedManifestName = "content-manifest.signed.json";
    private const string StateFileName = "content-state.json";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IUrlAllowList _allowList;
    private readonly IDownloadManager _downloads;
    private readonly LauncherPaths _paths;
    private readonly ILauncherUpdateService _updates;
    private readonly ILogger<ManifestService> _logger;

    public ManifestService(
        IHttpClientFactory httpClientFactory,
        IUrlAllowList allowList,
        IDownloadManager downloads,
        LauncherPaths paths,
        ILauncherUpdateService updates,
        ILogger<ManifestService> logger)
    {
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(allowList);
        ArgumentNullException.ThrowIfNull(downloads);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(updates);
        ArgumentNullException.ThrowIfNull(logger);

        _httpClientFactory = httpClientFactory;
        _allowList = allowList;
        _downloads = downloads;
        _paths = paths;
        _updates = updates;
        _logger = logger;
    }

    private string CachedManifestPath => Path.Combine(_paths.CachedManifests, CachedManifestName);

    private string StatePath => Path.Combine(_paths.Config, StateFileName);

    /// <inheritdoc />
    /// <exception cref="InvalidManifestException">The manifest is unsigned, invalid, a rollback or needs a newer launcher.</exception>
    public async Task<ContentManifest> FetchAsync(Uri manifestUrl, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifestUrl);
        _allowList.EnsureAllowed(manifestUrl);

        string signed;
        try
        {
            signed = await _httpClientFactory.CreateClient(HttpClientName)
                .GetStringAsync(manifestUrl, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException
                                              || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // Only a server that cannot be reached falls back; the cached copy is checked again.
            if (!File.Exists(CachedManifestPath))
            {
                throw;
            }

            ContentLog.ManifestFromCache(_logger, exception.Message);
            var cached = await File.ReadAllTextAsync(CachedManifestPath, cancellationToken).ConfigureAwait(false);
            return await OpenAsync(cached, cancellationToken).ConfigureAwait(false);
        }

        var manifest = await OpenAsync(signed, cancellationToken).ConfigureAwait(false);
        Directory.CreateDirectory(_paths.CachedManifests);
        await WriteAtomicallyAsync(CachedManifestPath, signed, cancellationToken).ConfigureAwait(false);
        return manifest;
    }

    private async Task<ContentManifest> OpenAsync(string signed, CancellationToken cancellationToken)
    {
        if (!SignedEnvelope.TryOpen(signed, out var payload, out var error))
        {
            ContentLog.SignatureRejected(_logger, error);
            throw new InvalidManifestException($"The content manifest was refused: {error}. Nothing was installed.");
        }

        ManifestDocument document;
        try
        {
            document = JsonSerializer.Deserialize(payload, ContentJson.Default.ManifestDocument)
                ?? throw new InvalidManifestException("The content manifest is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidManifestException("The content manifest is not valid JSON.", exception);
        }

        var manifest = ManifestConverter.ToManifest(document);

        // The converter cannot know which launcher is running, so the minimum is compared here.
        if (_updates.CurrentVersion.CompareTo(manifest.LauncherMinimumVersion) < 0)
        {
            throw new InvalidManifestException(
                $"The pack needs launcher {manifest.LauncherMinimumVersion} or newer, and this is {_updates.CurrentVersion}. Run 'ObraBex update', then try again.");
        }

        // A validly signed but older manifest would quietly downgrade every player.
        if (await GetInstalledContentTimestampAsync(cancellationToken).ConfigureAwait(false) is { } installed
            && manifest.GeneratedUtc < installed)
        {
            ContentLog.RollbackRefused(_logger, manifest.GeneratedUtc, installed);
            throw new InvalidManifestException(
                $"The content server offered a manifest from {manifest.GeneratedUtc:u}, older than the installed content ({installed:u}). It was refused.");
        }

        ContentLog.ManifestAccepted(_logger, manifest.Files.Count, manifest.MinecraftVersion,
            $"{manifest.Loader.Kind} {manifest.Loader.Version}".TrimEnd(), manifest.GeneratedUtc);
        return manifest;
    }

    /// <inheritdoc />
    public async Task<DateTimeOffset?> GetInstalledContentTimestampAsync(CancellationToken cancellationToken = default)
    {
        var (state, _) = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
        return state?.ManifestGeneratedUtc;
    }

    /// <inheritdoc />
    public async Task<ContentSyncPlan> SyncAsync(
        ContentManifest manifest,
        bool fullVerification,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        var (recorded, problem) = await ReadStateAsync(cancellationToken).ConfigureAwait(false);
        if (problem is not null)
        {
            // Without a readable record nothing can be told apart from the player's own files.
            ContentLog.StateUnreadable(_logger, problem);
        }

        var previous = recorded is null ? null : recorded with { Files = SafeFiles(recorded.Files) };
        var disk = await ProbeAsync(manifest, previous, fullVerification, progress, cancellationToken).ConfigureAwait(false);
        var plan = ContentPlanner.Plan(manifest, previous, disk, fullVerification);

        if (plan.HasWork)
        {
            ContentLog.Planned(_logger, Count(plan, ManagedFileAction.Download), Count(plan, ManagedFileAction.Replace),
                Count(plan, ManagedFileAction.Quarantine), Count(plan, ManagedFileAction.RemoveOrphan));
        }
        else
        {
            ContentLog.NothingToApply(_logger);
        }

        foreach (var change in plan.Changes.Where(c => c.Action == ManagedFileAction.Quarantine))
        {
            MoveToQuarantine(change.File.Path);
        }

        // A Replace file is present at a size that may match: its hash decides.
        var requests = plan.Downloads
            .Select(c => new DownloadRequest(c.File.Url, c.File.Path.Resolve(_paths.Game), c.File.Hash,
                c.File.SizeInBytes, c.File.Name, VerifyExisting: true))
            .ToList();
        var results = requests.Count == 0
            ? []
            : await _downloads.DownloadAsync(requests, "Updating mods", progress, cancellationToken).ConfigureAwait(false);

        foreach (var change in plan.Changes.Where(c => c.Action == ManagedFileAction.RemoveOrphan))
        {
            RemoveOrphan(change.RelativePath);
        }

        if (results.Any(r => !r.Succeeded))
        {
            throw new InvalidOperationException("The pack's files could not be updated. " + DownloadResults.DescribeFailures(results));
        }

        var state = ContentPlanner.StateAfter(manifest, DateTimeOffset.UtcNow);
        Directory.CreateDirectory(_paths.Config);
        await WriteAtomicallyAsync(StatePath, JsonSerializer.Serialize(state, ContentJson.Default.ContentState), cancellationToken)
            .ConfigureAwait(false);
        ContentLog.StateSaved(_logger, state.Files.Count);
        return plan;
    }

    private static int Count(ContentSyncPlan plan, ManagedFileAction action) => plan.Changes.Count(c => c.Action == action);

    private async Task<(ContentState? State, string? Problem)> ReadStateAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(StatePath))
        {
            return (null, null);
        }

        try
        {
            var json = await File.ReadAllTextAsync(StatePath, cancellationToken).ConfigureAwait(false);
            var state = JsonSerializer.Deserialize(json, ContentJson.Default.ContentState);
            return state?.Files is null ? (null, "the record is empty") : (state, null);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return (null, exception.Message);
        }
    }

    /// <summary>Recorded paths are data from disk: each passes the same check as the manifest's.</summary>
    private List<ContentStateFile> SafeFiles(IReadOnlyList<ContentStateFile> files)
    {
        var safe = new List<ContentStateFile>(files.Count);
        foreach (var file in files)
        {
            if (SafeRelativePath.TryCreate(file.Path, out var path, out var reason))
            {
                safe.Add(file with { Path = path.Value });
            }
            else
            {
                ContentLog.UnsafeStatePath(_logger, file.Path ?? string.Empty, reason);
            }
        }

        return safe;
    }

    /// <summary>Size of each file on disk, and under full verification its SHA-256 too.</summary>
    private async Task<Dictionary<string, ProbedFile>> ProbeAsync(
        ContentManifest manifest, ContentState? previous, bool fullVerification,
        IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
    {
        var disk = new Dictionary<string, ProbedFile>(StringComparer.OrdinalIgnoreCase);
        long hashedBytes = 0;
        foreach (var file in manifest.Files)
        {
            var info = new FileInfo(file.Path.Resolve(_paths.Game));
            FileHash? sha256 = null;
            if (info.Exists && fullVerification)
            {
                await using var stream = info.OpenRead();
                sha256 = FileHash.FromBytes(HashAlgorithmKind.Sha256,
                    await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
                hashedBytes += info.Length;
            }

            disk[file.Path.Value] = info.Exists ? new ProbedFile(true, info.Length, sha256) : ProbedFile.Missing;
        }

        foreach (var file in previous?.Files ?? [])
        {
            if (!disk.ContainsKey(file.Path))
            {
                SafeRelativePath.TryCreate(file.Path, out var path, out _);
                var exists = File.Exists(path!.Resolve(_paths.Game));
                disk[file.Path] = exists ? new ProbedFile(true, 0, null) : ProbedFile.Missing;
            }
        }

        if (fullVerification)
        {
            progress?.Report(new DownloadProgress("Checking mods", null, hashedBytes, hashedBytes,
                manifest.Files.Count, manifest.Files.Count, 0, IsVerification: true));
        }

        return disk;
    }

    /// <summary>A damaged file is moved aside, not deleted: it may hold something the player wants back.</summary>
    private void MoveToQuarantine(SafeRelativePath path)
    {
        var source = path.Resolve(_paths.Game);
        if (!File.Exists(source))
        {
            return;
        }

        var destination = path.Resolve(Path.Combine(_paths.Quarantine, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture)));
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Move(source, destination, overwrite: true);
    }

    private void RemoveOrphan(string relativePath)
    {
        try
        {
            SafeRelativePath.TryCreate(relativePath, out var path, out _);
            File.Delete(path!.Resolve(_paths.Game));
            ContentLog.Removed(_logger, relativePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ContentLog.RemoveFailed(_logger, relativePath, exception.Message);
        }
    }

    /// <summary>Writes beside the file, then moves it into place, so a reader never sees half of it.</summary>
    internal static async Task WriteAtomicallyAsync(string path, string text, CancellationToken cancellationToken)
    {
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, text, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }
}
