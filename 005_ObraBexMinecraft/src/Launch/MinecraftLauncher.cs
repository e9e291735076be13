/*
 * Starts Minecraft for an installed version. It picks the Java executable, resolves the version
 * metadata and builds a table of placeholder values. The command line is then assembled in a fixed
 * order: memory limits, the user's JVM options, the metadata's JVM arguments, the logging option,
 * the main class, the game arguments, the window size, the user's game arguments and an optional
 * server to join. Each ${name} placeholder is then replaced from the table. The process runs in
 * the game directory, and a wrapper exposes its id and exit code.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using ObraBex.Core.IO;
using ObraBex.Core.Models;
using ObraBex.Core.Services;
using ObraBex.Minecraft.Installation;
using ObraBex.Minecraft.Java;
using ObraBex.Minecraft.Meta;
using ObraBex.Minecraft.Rules;

namespace ObraBex.Minecraft.Launch;

/// <summary>
/// Builds the game's command line from the installed version, the player's session and the
/// settings, and starts it in the game directory.
/// </summary>
public sealed partial class MinecraftLauncher : IMinecraftLauncher
{
    private readonly VersionMetadataClient _metadata;
    private readonly IJavaRuntimeManager _java;
    private readonly ISettingsService _settings;
    private readonly LauncherPaths _paths;
    private readonly ILogger<MinecraftLauncher> _logger;

    public MinecraftLauncher(
        VersionMetadataClient metadata,
        IJavaRuntimeManager java,
        ISettingsService settings,
        LauncherPaths paths,
        ILogger<MinecraftLauncher> logger)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(java);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(logger);

        _metadata = metadata;
        _java = java;
        _settings = settings;
        _paths = paths;
        _logger = logger;
    }

    /// <summary>
    /// Captures the name inside ${...} as group 1; matching is given a 1000 ms timeout.
    /// </summary>
    [GeneratedRegex(@"\$\{([A-Za-z0-9_]+)\}", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex Placeholder();

    /// <inheritdoc />
    public async Task<IGameProcess> LaunchAsync(
        MinecraftInstallation installation,
        MinecraftSession session,
        ServerDefinition? server,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(installation);
        ArgumentNullException.ThrowIfNull(session);

        // Settings are read once here and that snapshot feeds every later step of this launch.
        var settings = _settings.Current;
        // Java is chosen before the metadata is resolved, so a missing or too old custom Java
        // fails before any metadata work.
        var java = await ChooseJavaAsync(installation, settings.Java, cancellationToken).ConfigureAwait(false);
        var metadata = await _metadata.ResolveAsync(installation.VersionId, cancellationToken).ConfigureAwait(false);
        var values = Placeholders(installation, session, metadata, settings.Video);
        var environment = LaunchEnvironment.Current();

        // Formatting with the invariant culture keeps the digits plain, for example 2048 becomes
        // -Xmx2048M.
        var arguments = new List<string>
        {
            $"-Xms{settings.Memory.MinimumMegabytes.ToString(CultureInfo.InvariantCulture)}M",
            $"-Xmx{settings.Memory.MaximumMegabytes.ToString(CultureInfo.InvariantCulture)}M",
        };
        arguments.AddRange(settings.Advanced.JvmArguments);
        // Versions without an arguments block get these three defaults; their placeholders are
        // filled in later with the rest.
        arguments.AddRange(metadata.Arguments?.Jvm is { } jvm
            ? Allowed(jvm, environment)
            : ["-Djava.library.path=${natives_directory}", "-cp", "${classpath}"]);
        if (installation.LoggingArgument is { } logging && installation.LoggingConfigPath is { } config)
        {
            // ${path} is replaced here because the logging config path is not in the placeholder
            // table.
            arguments.Add(logging.Replace("${path}", config, StringComparison.Ordinal));
        }

        // The main class divides the command line; everything after it goes to the game, not the
        // JVM.
        arguments.Add(installation.MainClass);
        arguments.AddRange(metadata.Arguments?.Game is { } game
            ? Allowed(game, environment)
            : (metadata.LegacyMinecraftArguments ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        arguments.AddRange(settings.Video.Fullscreen
            ? ["--fullscreen"]
            : ["--width", settings.Video.Width.ToString(CultureInfo.InvariantCulture), "--height", settings.Video.Height.ToString(CultureInfo.InvariantCulture)]);
        arguments.AddRange(settings.Advanced.GameArguments);
        if (server is not null)
        {
            // Quick play joins the server by its address as soon as the game starts.
            arguments.AddRange(["--quickPlayMultiplayer", server.Address]);
        }

        var start = new ProcessStartInfo(java)
        {
            WorkingDirectory = _paths.Game,
            UseShellExecute = false,
        };
        foreach (var argument in arguments)
        {
            // Substitution runs after assembly, so user arguments may use placeholders too. An
            // unknown name is left as its literal ${...} text. Each entry is passed to
            // ArgumentList separately, so spaces inside one value stay within that argument.
            start.ArgumentList.Add(Placeholder().Replace(argument, m => values.GetValueOrDefault(m.Groups[1].Value, m.Value)));
        }

        // The working directory must exist before the process starts.
        Directory.CreateDirectory(_paths.Game);
        // The command line holds the access token, so only its length is logged.
        LaunchLog.Starting(_logger, installation.VersionId, java, start.ArgumentList.Count);
        // Process.Start may return null, and that is treated as a failed start.
        var process = Process.Start(start) ?? throw new InvalidOperationException("Minecraft could not be started.");
        LaunchLog.Started(_logger, process.Id);
        return new GameProcess(process);
    }

    private async Task<string> ChooseJavaAsync(MinecraftInstallation installation, JavaSettings settings, CancellationToken cancellationToken)
    {
        if (settings.UseManagedRuntime)
        {
            // The managed runtime's executable is taken from the folder for the installation's
            // required component, and no version check is made here.
            return JavaRuntimeManager.LaunchExecutablePath(_paths.RuntimeFor(installation.RequiredJavaComponent));
        }

        if (string.IsNullOrWhiteSpace(settings.CustomJavaPath))
        {
            throw new InvalidOperationException(
                "The managed Java runtime is turned off, but no Java executable is set. Choose one in the settings or turn the managed runtime back on.");
        }

        var info = await _java.InspectAsync(settings.CustomJavaPath, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"'{settings.CustomJavaPath}' is not a Java executable that could be run.");
        // Only the major version is compared, so any newer Java passes; for example, Java 21
        // passes a requirement of 17.
        if (info.MajorVersion < installation.RequiredJavaMajorVersion)
        {
            throw new InvalidOperationException(
                $"Minecraft {installation.VersionId} needs Java {installation.RequiredJavaMajorVersion} or newer, but '{settings.CustomJavaPath}' is Java {info.MajorVersion}.");
        }

        // The path reported by the inspection is returned rather than the configured string.
        return info.ExecutablePath;
    }

    private static IEnumerable<string> Allowed(IReadOnlyList<ArgumentEntry> entries, LaunchEnvironment environment) =>
        entries.Where(e => RuleEvaluator.Allows(e.Rules, environment)).SelectMany(e => e.Values);

    private Dictionary<string, string> Placeholders(
        MinecraftInstallation installation, MinecraftSession session, VersionMetadata metadata, VideoSettings video) => new(StringComparer.Ordinal)
    {
        ["auth_player_name"] = session.Account.Username,
        ["auth_uuid"] = session.Account.UuidCompact,
        ["auth_access_token"] = session.AccessToken,
        ["auth_session"] = session.AccessToken,
        ["auth_xuid"] = session.Xuid ?? "0",
        ["clientid"] = "0",
        ["user_type"] = "msa",
        ["user_properties"] = "{}",
        ["version_name"] = installation.VersionId,
        ["version_type"] = metadata.Type ?? "release",
        ["game_directory"] = _paths.Game,
        ["assets_root"] = installation.AssetsDirectory,
        ["game_assets"] = installation.AssetsDirectory,
        ["assets_index_name"] = installation.AssetIndexId,
        ["natives_directory"] = Path.Combine(installation.NativesDirectory, NativesExtractor.JavaSubdirectory),
        ["library_directory"] = _paths.GameLibraries,
        ["classpath"] = string.Join(Path.PathSeparator, installation.ClasspathEntries),
        ["classpath_separator"] = Path.PathSeparator.ToString(),
        ["launcher_name"] = "ObraBex",
        ["launcher_version"] = typeof(MinecraftLauncher).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
        ["resolution_width"] = video.Width.ToString(CultureInfo.InvariantCulture),
        ["resolution_height"] = video.Height.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>A started game process.</summary>
    private sealed class GameProcess(Process process) : IGameProcess
    {
        /// <summary>
        /// The id is read once when the wrapper is built.
        /// </summary>
        public int ProcessId { get; } = process.Id;

        public async Task<int> WaitForExitAsync(CancellationToken cancellationToken = default)
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            // ExitCode is read only after the wait completes, because it is not available while
            // the process is running.
            return process.ExitCode;
        }
    }
}

internal static partial class LaunchLog
{
    [LoggerMessage(EventId = 4201, Level = LogLevel.Information, Message = "Starting Minecraft {Version} with {Java} and {Count} argument(s)")]
    public static partial void Starting(ILogger logger, string version, string java, int count);

    [LoggerMessage(EventId = 4202, Level = LogLevel.Information, Message = "Minecraft started as process {ProcessId}")]
    public static partial void Started(ILogger logger, int processId);
}
