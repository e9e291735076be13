/*
 * Fetches the configured content manifest and brings the mod loader, Minecraft, the Java runtime
 * and the mod content into line with it, in that order, before a launch or as a repair. PlayAsync
 * and RepairAsync both go through PrepareAsync, which holds a one-slot semaphore so that a second
 * preparation fails at once instead of queueing. Progress from each installer is turned into
 * PlayProgress carrying a state and a headline. During a repair, a RepairTally also sits on those
 * download reports and counts the files checked and replaced. GetInstalledStateAsync reads the
 * manifest without installing anything and compares the installed content timestamp with the
 * manifest's generation time.
 */
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using ObraBex.Core.Models;
using ObraBex.Core.Services;

namespace ObraBex.Minecraft.Launch;

/// <summary>Fetches the content manifest and brings the installed game into line with it.</summary>
public sealed class PlayPipeline : IPlayPipeline, IDisposable
{
    private readonly IManifestService                    _content;
    private readonly IMinecraftInstaller                 _installer;
    private readonly IModLoaderInstaller                 _loader;
    private readonly IJavaRuntimeManager                 _java;
    private readonly IMinecraftLauncher                  _launcher;
    private readonly PlayPipelineOptions                 _options;
    private readonly ILogger<PlayPipeline>               _logger;
    /// <summary>
    /// One slot, held only for the duration of PrepareExclusiveAsync. It is always taken with a
    /// zero timeout, so it rejects overlapping work rather than serialising it.
    /// </summary>
    private readonly SemaphoreSlim                       _exclusive = new(1, 1);

    public PlayPipeline(
        IManifestService                                 content,
        IMinecraftInstaller                              installer,
        IModLoaderInstaller                              loader,
        IJavaRuntimeManager                              java,
        IMinecraftLauncher                               launcher,
        IOptions<PlayPipelineOptions>                    options,
        ILogger<PlayPipeline>                            logger)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(installer);
        ArgumentNullException.ThrowIfNull(loader);
        ArgumentNullException.ThrowIfNull(java);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        _content   = content;
        _installer = installer;
        _loader    = loader;
        _java      = java;
        _launcher  = launcher;
        _options   = options.Value;
        _logger    = logger;
    }

    public void Dispose() => _exclusive.Dispose();

    public async Task<InstalledGameState> GetInstalledStateAsync(CancellationToken cancellationToken = default)
    {
        var source = _options.ManifestUrl;
        // With no manifest URL this reports nothing installed, whereas PrepareExclusiveAsync
        // throws in the same case.
        if (source is null)
            return InstalledGameState.None;

        ContentManifest manifest;
        try
        {
            manifest = await _content.FetchAsync(source, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException
                                          or TaskCanceledException
                                          or IOException
                                          && !cancellationToken.IsCancellationRequested)
        {
            // The filter binds as "(HTTP, task-cancelled or IO error) and not cancelled by the
            // caller". A timeout or network failure therefore degrades to None, while a
            // cancellation the caller asked for still propagates.
            PlayLog.StateUnknown(_logger, exception.Message);
            return InstalledGameState.None;
        }

        // The profile id is derived from the manifest alone. For example, a loader kind named Abc,
        // loader version 0.15 and Minecraft 1.20.1 give "abc-loader-0.15-1.20.1".
        var profileId = LoaderProfileId(manifest);

        // When the profile is missing, the content timestamp is never consulted.
        if (!await _installer.IsInstalledAsync(profileId, cancellationToken).ConfigureAwait(false))
            return InstalledGameState.None;

        // The game counts as needing an update whenever this stamp differs from the manifest's
        // GeneratedUtc, whether it is older or newer.
        var stamp = await _content.GetInstalledContentTimestampAsync(cancellationToken).ConfigureAwait(false);

        return new InstalledGameState(
            MinecraftVersion:        manifest.MinecraftVersion,
            LoaderVersion:           manifest.Loader.Version,
            Generation:              stamp,
            Expected:                null,
            NeedsUpdate:             stamp != manifest.GeneratedUtc);
    }

    public async Task<PlayResult> PlayAsync(
        MinecraftSession           session,
        bool                       fullVerification = false,
        IProgress<PlayProgress>?   progress         = null,
        CancellationToken          cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        // No tally is passed, so nothing is counted. This throws InvalidOperationException if a
        // play or repair is already preparing.
        var prepared = await PrepareAsync(fullVerification, progress, tally: null, cancellationToken)
                             .ConfigureAwait(false);

        Report(progress, PlayState.Launching, "Starting Minecraft");

        // The launch runs after PrepareAsync has released the semaphore, so a repair could start
        // while the game is starting.
        var process = await _launcher
            .LaunchAsync(prepared.Installation, session, _options.Server, cancellationToken)
            .ConfigureAwait(false);

        Report(progress, PlayState.Playing,
               _options.Server is { } server ? "Connecting to " + server.Address : "Minecraft is running");

        // ContentChanges is the number of changes in the sync plan, not the number of bytes or
        // files downloaded.
        return new PlayResult(
            Process:            process,
            VersionLaunched:    prepared.Installation.VersionId,
            ContentChanges:     prepared.ContentPlan.Changes.Count);
    }

    public async Task<RepairResult> RepairAsync(
        IProgress<PlayProgress>?  progress          = null,
        CancellationToken         cancellationToken = default)
    {
        // The elapsed time covers the whole preparation, including the manifest fetch and every
        // install step.
        var clock  = Stopwatch.StartNew();
        var tally  = new RepairTally();

        // A repair always verifies files. The tally collects counts through the wrapped download
        // progress.
        await PrepareAsync(verifyFiles: true, progress, tally, cancellationToken).ConfigureAwait(false);

        // Read only after PrepareAsync returns, once every recorder has stopped reporting.
        var result = new RepairResult(tally.Checked, tally.Replaced, clock.Elapsed);
        
        PlayLog.Repaired(_logger, result.FilesChecked, result.FilesReplaced, result.Duration.TotalSeconds);
        return result;
    }

    // INSTALĒŠANA UN VERIFICĒŠANA
    private async Task<Prepared> PrepareAsync(
        bool                      verifyFiles,
        IProgress<PlayProgress>?  progress,
        RepairTally?              tally,
        CancellationToken         cancellationToken)
    {
        // A zero timeout makes WaitAsync return false immediately when the slot is taken. The
        // acquire sits outside the try, so Release runs only after a successful wait.
        if (!await _exclusive.WaitAsync(TimeSpan.Zero, cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("The game files are already being installed or repaired. Wait for that to finish.");

        try
        {
            return await PrepareExclusiveAsync(verifyFiles, progress, tally, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _exclusive.Release();
        }
    }

    private async Task<Prepared> PrepareExclusiveAsync(
        bool                      verifyFiles,
        IProgress<PlayProgress>?  progress,
        RepairTally?              tally,
        CancellationToken         cancellationToken)
    {
        // Unlike GetInstalledStateAsync, preparation cannot proceed without a manifest and fails
        // loudly.
        var source = _options.ManifestUrl
            ?? throw new InvalidOperationException(
                "No content manifest URL is configured, so the launcher does not know which version to install. " +
                "Set Content:ManifestUrl in appsettings.json.");

        // The same state applies to the Minecraft, Java and mods stages; the loader stage picks
        // its own state.
        var working = verifyFiles ? PlayState.Verifying : PlayState.Installing;

        Report(progress, PlayState.Checking, "Checking for updates");
        // Fetch errors are not caught here and reach the caller of PlayAsync or RepairAsync.
        var manifest = await _content.FetchAsync(source, cancellationToken).ConfigureAwait(false);
        // A null loader version is logged as "-".
        PlayLog.Target(_logger, manifest.MinecraftVersion, manifest.Loader.Kind, manifest.Loader.Version ?? "-");

        // The loader goes first because the profile id it returns is what the Minecraft installer
        // is asked to ensure.
        var profileId = await EnsureLoaderAsync(manifest, verifyFiles, progress, cancellationToken)
                              .ConfigureAwait(false);

        var minecraftHeadline = (verifyFiles ? "Checking Minecraft " : "Installing Minecraft ") + manifest.MinecraftVersion;
        Report(progress, working, minecraftHeadline);
        // The installation result supplies the Java component and major version needed by the next
        // step, so this must run before the Java step.
        var installation = await _installer
            .EnsureInstalledAsync(
                profileId,
                Track(tally, Downloads(progress, working, minecraftHeadline)),
                verifyFiles,
                cancellationToken)
            .ConfigureAwait(false);

        // Invariant culture keeps the version number free of locale-specific digits.
        var javaHeadline = (verifyFiles ? "Checking Java " : "Installing Java ") + installation.RequiredJavaMajorVersion.ToString(CultureInfo.InvariantCulture);
        Report(progress, working, javaHeadline);
        await _java.EnsureRuntimeAsync(
                installation.RequiredJavaComponent,
                installation.RequiredJavaMajorVersion,
                Track(tally, Downloads(progress, working, javaHeadline)),
                verifyFiles,
                cancellationToken)
                   .ConfigureAwait(false);

        var modsHeadline = verifyFiles ? "Checking mods" : "Updating mods";
        Report(progress, working, modsHeadline);
        // Mods are synced last, after the game and runtime they depend on are in place.
        var plan = await _content
            .SyncAsync(manifest, verifyFiles, Track(tally, Downloads(progress, working, modsHeadline)), cancellationToken)
            .ConfigureAwait(false);

        return new Prepared(manifest, installation, plan);
    }

    /// <summary>
    /// With a tally, a Recorder is returned even when inner is null. A repair with no progress
    /// listener therefore still counts files.
    /// </summary>
    private static IProgress<DownloadProgress>? Track(RepairTally? tally, IProgress<DownloadProgress>? inner)
        => tally is null ? inner : tally.Wrap(inner);

    private async Task<string> EnsureLoaderAsync(
        ContentManifest           manifest,
        bool                      verifyFiles,
        IProgress<PlayProgress>?  progress,
        CancellationToken         cancellationToken)
    {
        // With no loader, the plain Minecraft version is the profile id, matching LoaderProfileId.
        if (manifest.Loader.Kind == ModLoaderKind.None)
            return manifest.MinecraftVersion;

        // The single injected loader installer handles one kind only; any other kind in the
        // manifest is refused.
        if (manifest.Loader.Kind != _loader.Kind)
        {
            throw new InvalidOperationException(
                $"The content manifest asks for {manifest.Loader.Kind}, but this launcher " +
                $"only knows how to install {_loader.Kind}. The launcher needs updating.");
        }

        // The pattern rejects both a null and an empty version string.
        if (manifest.Loader.Version is not { Length: > 0 } version)
        {
            throw new InvalidOperationException(
                $"The content manifest asks for {manifest.Loader.Kind} but names no version.");
        }

        var state    = verifyFiles ? PlayState.Verifying : PlayState.Installing;
        var headline = $"{(verifyFiles ? "Checking" : "Installing")} {manifest.Loader.Kind} {version}";
        Report(progress, state, headline);

        // verifyFiles only changes the state and headline here. The loader installer receives no
        // such flag, and its reports bypass Track, so a repair tally does not include loader
        // files.
        return await _loader
            .EnsureInstalledAsync(manifest.MinecraftVersion, version, Downloads(progress, state, headline), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// This must produce the same id shape that the installed profile is checked under, since
    /// GetInstalledStateAsync calls it without running the loader installer.
    /// </summary>
    private static string LoaderProfileId(ContentManifest manifest)
    {
        if (manifest.Loader.Kind == ModLoaderKind.None)
            return manifest.MinecraftVersion;

        return $"{manifest.Loader.Kind.ToString().ToLowerInvariant()}-loader-"
               + $"{manifest.Loader.Version}-{manifest.MinecraftVersion}";
    }

    private static void Report(IProgress<PlayProgress>? progress, PlayState state, string headline)
    {
        progress?.Report(new PlayProgress(state, headline));
    }

    /// <summary>
    /// Turns download progress into pipeline progress under the given state and headline,
    /// or null when nobody listens.
    /// </summary>
    private static Progress<DownloadProgress>? Downloads(
        IProgress<PlayProgress>?  progress,
        PlayState                 state,
        string                    headline)
    {
        // Progress<T> captures the synchronisation context current at construction and posts each
        // callback there, so reports reach a UI thread if one created them.
        return progress is null ? null
             : new Progress<DownloadProgress>(v => progress.Report(new PlayProgress(state, headline, v)));
    }

    // ── Supporting types ────────────────────────────────────────────

    private sealed record Prepared(ContentManifest Manifest, MinecraftInstallation Installation, ContentSyncPlan ContentPlan);

    /// <summary>
    /// What a Repair actually touched, piggybacked on the progress reports it already receives so that
    /// nothing below Prepare has to change its signature.
    /// </summary>
    private sealed class RepairTally
    {
        /// <summary>
        /// A single lock guards both dictionaries, because recorders for different stages may
        /// report from different threads.
        /// </summary>
        private readonly Lock _gate = new();

        /// <summary>
        /// Keyed by the operation name; each value holds the largest FilesTotal seen for that
        /// operation.
        /// </summary>
        private readonly Dictionary<string, int> _verified = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _fetched  = new(StringComparer.Ordinal);

        public int Checked
        {
            // The total is the sum over operations. For example, operations reporting totals of 40
            // and 12 give Checked = 52.
            get { using (_gate.EnterScope()) return _verified.Values.Sum(); }
        }

        public int Replaced
        {
            get { using (_gate.EnterScope()) return _fetched.Values.Sum(); }
        }

        public IProgress<DownloadProgress> Wrap(IProgress<DownloadProgress>? inner)
            => new Recorder(this, inner);
    
        private void Record(DownloadProgress snapshot)
        {
            using (_gate.EnterScope())
            {
                var bucket            = snapshot.IsVerification ? _verified : _fetched;
                // Taking the maximum means repeated snapshots of one operation do not add up.
                // Reports of 40, 40 and then 45 leave 45 for that operation, and whether a report
                // counts as checked or replaced depends only on IsVerification.
                bucket[snapshot.Operation] = Math.Max(bucket.GetValueOrDefault(snapshot.Operation), snapshot.FilesTotal);
            }
        }

        private sealed class Recorder(RepairTally owner, IProgress<DownloadProgress>? inner) : IProgress<DownloadProgress>
        {
            public void Report(DownloadProgress value)
            {
                // Records before forwarding, so the count is updated even if the inner reporter
                // throws.
                owner.Record(value);
                inner?.Report(value);
            }
        }
    }
}

internal static partial class PlayLog
{
    /// <summary>
    /// Logged once per preparation, after the manifest is fetched and before any install step.
    /// </summary>
    [LoggerMessage(
        EventId    = 4101,
        Level      = LogLevel.Information,
        Message    = "Signed manifest asks for Minecraft {Version} with {Loader} {LoaderVersion}")]
    public static partial void Target(ILogger logger, string version, ModLoaderKind loader, string loaderVersion);

    /// <summary>
    /// Seconds are formatted to one decimal place.
    /// </summary>
    [LoggerMessage(
        EventId    = 4103,
        Level      = LogLevel.Information,
        Message    = "Repair checked {Checked} file(s) and replaced {Replaced} in {Seconds:F1}s")]
    public static partial void Repaired(ILogger logger, int @checked, int replaced, double seconds);

    /// <summary>
    /// Used only when GetInstalledStateAsync swallows a fetch failure; the reason is the exception
    /// message.
    /// </summary>
    [LoggerMessage(
        EventId    = 4102,
        Level      = LogLevel.Warning,
        Message    = "Could not determine what is installed: {Reason}")]
    public static partial void StateUnknown(ILogger logger, string reason);
}
