using System.Net.Http;
using ObraBex.Core;
using ObraBex.Core.IO;
using ObraBex.Core.Models;
using ObraBex.Core.Security;
using ObraBex.Core.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;

namespace ObraBex.Updater;

/// <summary>
/// Checks for, downloads and verifies the launcher's own updates. The feed is a
/// signed document listing the release files; every byte downloaded is checked
/// against the size and hash the feed states.
/// </summary>
public sealed class LauncherUpdateService : ILauncherUpdateService
{
    /// <summary>
    /// The named client used for feed requests; a client asked for under any other name is created
    /// with default settings.
    /// </summary>
    public const string HttpClientName = "obrabex-updates";

    /// <summary>
    /// Its presence in the staging folder marks a complete stage, because it is written only after
    /// every file has downloaded.
    /// </summary>
    private const string FeedFileName = "feed.signed.json";
    private const string FailedFileName = "failed-versions.txt";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IUrlAllowList _allowList;
    private readonly IDownloadManager _downloads;
    private readonly LauncherPaths _paths;
    private readonly UpdateOptions _options;
    private readonly ILogger<LauncherUpdateService> _logger;

    // Set by a successful check and consumed by the following stage. Staging is
    // always of the version that was just checked, never a re-fetched one.
    private string? _lastFeed;

    public LauncherUpdateService(
        IHttpClientFactory httpClientFactory,
        IUrlAllowList allowList,
        IDownloadManager downloads,
        LauncherPaths paths,
        IOptions<UpdateOptions> options,
        ILogger<LauncherUpdateService> logger)
    {
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(allowList);
        ArgumentNullException.ThrowIfNull(downloads);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        _httpClientFactory = httpClientFactory;
        _allowList = allowList;
        _downloads = downloads;
        _paths = paths;
        _options = options.Value;
        _logger = logger;
        // Resolved once per instance: a later change to CurrentVersionOverride does not affect
        // this service.
        CurrentVersion = ResolveCurrentVersion(_options);
    }

    /// <inheritdoc />
    public SemanticVersion CurrentVersion { get; }

    /// <inheritdoc />
    public string StagingDirectory => Path.Combine(_paths.Updates, "staged");

    /// <summary>
    /// Kept beside the staging folder, not inside it, so DiscardStaged never clears the list of
    /// failed versions.
    /// </summary>
    private string FailedPath => Path.Combine(_paths.Updates, FailedFileName);

    /// <inheritdoc />
    public async Task<LauncherUpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        // A missing or relative URL turns self-update off quietly instead of throwing.
        if (!Uri.TryCreate(_options.FeedUrl, UriKind.Absolute, out Uri? feedUrl))
        {
            return null;
        }

        // Checked before any request is made, so a disallowed host is never contacted.
        _allowList.EnsureAllowed(feedUrl);

        string signed;
        try
        {
            HttpClient client = _httpClientFactory.CreateClient(HttpClientName);
            // HttpClient timeouts also surface as TaskCanceledException and are treated as
            // offline.
            signed = await client
                .GetStringAsync(feedUrl, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Offline is normal, not an error to surface: the launcher must keep
            // working exactly as it did yesterday when it cannot reach the feed.
            UpdateLog.FeedUnreachable(_logger, ex.Message);
            return null;
        }

        // Outside the try block: a feed that fails to open reaches the caller instead of counting
        // as offline.
        LauncherUpdateInfo update = UpdateFeed.Open(signed);

        // An equal version is not an update, and an older feed never triggers a downgrade.
        if (update.Version <= CurrentVersion)
        {
            UpdateLog.UpToDate(_logger, CurrentVersion);
            return null;
        }

        if (await IsFailedAsync(update.Version, cancellationToken).ConfigureAwait(false))
        {
            // A broken release must not be reinstalled on every start.
            UpdateLog.SkippingFailed(_logger, update.Version);
            return null;
        }

        // Stored last, so a feed that is up to date or already failed is never stored here.
        _lastFeed = signed;
        UpdateLog.Available(_logger, update.Version, CurrentVersion);
        return update;
    }

    /// <inheritdoc />
    public async Task<StagedUpdate> StageAsync(
        LauncherUpdateInfo update,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(update);
        string feed = _lastFeed
            ?? throw new InvalidOperationException("Check for an update before staging one.");

        // Clearing first removes any older feed file, so the folder never looks like a finished
        // stage while this download runs.
        DiscardStaged();
        Directory.CreateDirectory(StagingDirectory);

        var requests = update
            .Files
            .Select(file => new DownloadRequest(
                file.Url,
                Path.Combine(StagingDirectory, file.Name),
                file.Hash,
                file.SizeInBytes,
                file.Name,
                true,
                false))
            .ToList();

        var batch = await _downloads
            .DownloadAsync(requests, $"Downloading launcher {update.Version}", progress, cancellationToken)
            .ConfigureAwait(false);

        // Every file must succeed; a single failure discards the files that did arrive.
        DownloadResult? failure = batch.FirstOrDefault(result => !result.Succeeded);
        if (failure is not null)
        {
            // A partial stage must never persist, or the next start would trust it.
            DiscardStaged();
            throw new InvalidOperationException(
                $"The launcher update could not be downloaded: {failure.Request.DisplayName} ({failure.Error}).");
        }

        // The feed is written where the next start can find it, so the staged
        // files can be checked against its hashes again.
        await File.WriteAllTextAsync(Path.Combine(StagingDirectory, FeedFileName), feed, cancellationToken)
            .ConfigureAwait(false);

        UpdateLog.Staged(_logger, update.Version);
        return new StagedUpdate(update, StagingDirectory);
    }

    /// <inheritdoc />
    public async Task<StagedUpdate?> FindStagedAsync(CancellationToken cancellationToken = default)
    {
        string feedPath = Path.Combine(StagingDirectory, FeedFileName);
        if (!File.Exists(feedPath))
        {
            return null;
        }

        // Only InvalidUpdateFeedException is handled here; I/O errors reading the feed or the
        // files reach the caller.
        try
        {
            string signed = await File
                .ReadAllTextAsync(feedPath, cancellationToken)
                .ConfigureAwait(false);

            LauncherUpdateInfo update = UpdateFeed.Open(signed);

            // Equal or lower means the staged version is already running, or the running launcher
            // is newer still.
            if (update.Version <= CurrentVersion || await IsFailedAsync(update.Version, cancellationToken).ConfigureAwait(false))
            {
                // Already applied, or already failed: the staging area has nothing
                // left to say.
                DiscardStaged();
                return null;
            }

            // Every file is rehashed on each start, and one mismatch discards the whole stage, not
            // just that file.
            foreach (LauncherUpdateFile file in update.Files)
            {
                if (!await MatchesAsync(Path.Combine(StagingDirectory, file.Name), file, cancellationToken).ConfigureAwait(false))
                {
                    // A file that crashed mid-write, or was edited afterwards,
                    // must never be applied.
                    UpdateLog.StagedFileMismatch(_logger, file.Name);
                    DiscardStaged();
                    return null;
                }
            }

            return new StagedUpdate(update, StagingDirectory);
        }
        catch (InvalidUpdateFeedException ex)
        {
            // A feed that no longer verifies is no easier to trust than one that
            // was never there.
            UpdateLog.StagedFeedInvalid(_logger, ex.Message);
            DiscardStaged();
            return null;
        }
    }

    /// <inheritdoc />
    public async Task MarkFailedAsync(SemanticVersion version, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(version);
        Directory.CreateDirectory(_paths.Updates);
        // Appending can list a version twice; IsFailedAsync only asks whether any line matches, so
        // repeats do no harm.
        await File
            .AppendAllTextAsync(FailedPath, $"{version}{Environment.NewLine}", cancellationToken)
            .ConfigureAwait(false);
        UpdateLog.MarkedFailed(_logger, version);
    }

    /// <inheritdoc />
    public void DiscardStaged()
    {
        if (!Directory.Exists(StagingDirectory))
        {
            return;
        }

        // Only top-level files are deleted, and only IOException is tolerated; any other exception
        // reaches the caller.
        foreach (string file in Directory.EnumerateFiles(StagingDirectory))
        {
            try
            {
                File.Delete(file);
            }
            catch (IOException ex)
            {
                // Best-effort: a straggler is also caught by the hash check.
                UpdateLog.DiscardFailed(_logger, Path.GetFileName(file), ex.Message);
            }
        }
    }

    /// <summary>
    /// True when the file is present, the exact length, and the exact signed
    /// hash. Checked as well as downloaded: a staged update outlives the
    /// download, and runs only after a later start.
    /// </summary>
    internal static async Task<bool> MatchesAsync(
        string path,
        LauncherUpdateFile expected,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        var info = new FileInfo(path);
        // Length is compared first, so a truncated or oversized file fails without being hashed.
        if (info.Length != expected.SizeInBytes)
        {
            return false;
        }

        await using FileStream stream = File.OpenRead(path);
        // Hashes the file as it is on disk now, not as it was when downloaded.
        byte[] digest = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return FileHash.FromBytes(HashAlgorithmKind.Sha256, digest) == expected.Hash;
    }

    private async Task<bool> IsFailedAsync(SemanticVersion version, CancellationToken cancellationToken)
    {
        if (!File.Exists(FailedPath))
        {
            return false;
        }

        string[] lines = await File
            .ReadAllLinesAsync(FailedPath, cancellationToken)
            .ConfigureAwait(false);
        // Lines are trimmed and unparsable lines skipped, so blank or hand-edited entries cannot
        // break the check.
        return lines.Any(line => SemanticVersion.TryParse(line.Trim(), out SemanticVersion? failed) && failed == version);
    }

    /// <summary>
    /// The running version: a configured override wins, otherwise the first three
    /// parts of the entry assembly's version are used.
    /// </summary>
    private static SemanticVersion ResolveCurrentVersion(UpdateOptions options)
    {
        // A missing or unparsable override falls back to the assembly version without any warning.
        if (SemanticVersion.TryParse(options.CurrentVersionOverride, out SemanticVersion? overridden))
        {
            return overridden;
        }

        // GetEntryAssembly can return null, for example when called from unmanaged code; this
        // assembly is used instead.
        System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly()
            ?? typeof(LauncherUpdateService).Assembly;
        Version? version = assembly.GetName().Version;
        return SemanticVersion.Parse(version is null ? "0.0.0" : version.ToString(3));
    }
}
