using System.Globalization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ObraBex.Authentication.Minecraft;
using ObraBex.Authentication.Storage;
using ObraBex.Authentication.Xbox;
using ObraBex.Core.IO;
using ObraBex.Core.Models;
using ObraBex.Core.Services;
using ObraBex.Infrastructure.IO;
using ObraBex.Minecraft.Launch;
using ObraBex.Updater;

namespace ObraBex.Launcher;

/// <summary>
/// The launcher's actions, one command each, printing what came back. Every start first handles
/// the post-update arguments, creates the directories, clears stale partial downloads and loads
/// the settings.
/// </summary>
public sealed class LauncherCommands
{
    private const string Usage =
        "Usage: ObraBex [signin <token> | signout <uuid> | play <token> [--verify] | repair | settings [memory <min-mb> <max-mb> | reset] | update]";

    private readonly IServiceProvider _services;
    private readonly TextWriter _out;
    private readonly LauncherPaths _paths;

    public LauncherCommands(IServiceProvider services, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(output);
        _services = services;
        _out = output;
        _paths = services.GetRequiredService<LauncherPaths>();
    }

    /// <summary>Runs one command; a failure prints its message and gives exit code 1.</summary>
    public async Task<int> RunAsync(IReadOnlyList<string> args, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(args);
        try
        {
            await StartAsync(args, cancellationToken).ConfigureAwait(false);
            // A start with only the post-update arguments is a plain start: the report.
            var command = args.Count > 0 && !args[0].StartsWith("--", StringComparison.Ordinal) ? args[0] : null;
            return command switch
            {
                null => await ReportAsync(cancellationToken).ConfigureAwait(false),
                "signin" when args.Count == 2 => await SignInCommandAsync(args[1], cancellationToken).ConfigureAwait(false),
                "signout" when args.Count == 2 => await SignOutAsync(args[1], cancellationToken).ConfigureAwait(false),
                "play" when args.Count >= 2 => await PlayAsync(args[1], args.Contains("--verify"), cancellationToken).ConfigureAwait(false),
                "repair" => await RepairAsync(cancellationToken).ConfigureAwait(false),
                "settings" => await SettingsAsync(args.Skip(1).ToList(), cancellationToken).ConfigureAwait(false),
                "update" => await UpdateAsync(cancellationToken).ConfigureAwait(false),
                _ => Fail(Usage),
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Fail(exception.Message);
        }
    }

    private int Fail(string message)
    {
        _out.WriteLine("Error: " + message);
        return 1;
    }

    private async Task StartAsync(IReadOnlyList<string> args, CancellationToken cancellationToken)
    {
        var logger = _services.GetRequiredService<ILoggerFactory>().CreateLogger("ObraBex");
        if (OperatingSystem.IsWindows() && SelfUpdater.TryParsePostUpdate(args, out var postUpdate))
        {
            // This is the new version, started by the previous one: say so, then tidy up after it.
            var updater = _services.GetRequiredService<SelfUpdater>();
            updater.SignalHealthy(postUpdate);
            await updater.CleanUpAfterUpdateAsync(postUpdate, AppContext.BaseDirectory).ConfigureAwait(false);
            _out.WriteLine($"Updated from {postUpdate.PreviousVersion}.");
        }

        LauncherDirectories.EnsureCreated(_paths, logger);
        LauncherDirectories.ClearStagedDownloads(_paths, logger);
        await _services.GetRequiredService<ISettingsService>().LoadAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>No command: the launcher's screen, as text.</summary>
    private async Task<int> ReportAsync(CancellationToken cancellationToken)
    {
        var updates = _services.GetRequiredService<ILauncherUpdateService>();
        if (await updates.FindStagedAsync(cancellationToken).ConfigureAwait(false) is { } staged)
        {
            _out.WriteLine($"Launcher {staged.Update.Version} is downloaded and ready; run 'ObraBex update' to apply it.");
        }
        else if (await updates.CheckForUpdateAsync(cancellationToken).ConfigureAwait(false) is { } available)
        {
            _out.WriteLine($"Launcher {available.Version} is available (running {updates.CurrentVersion}); run 'ObraBex update' to get it.");
        }
        else
        {
            _out.WriteLine($"Launcher {updates.CurrentVersion} is up to date.");
        }

        var options = _services.GetRequiredService<IOptions<PlayPipelineOptions>>().Value;
        if (options.Server is { } server)
        {
            var status = await _services.GetRequiredService<IServerStatusService>().QueryAsync(server, cancellationToken).ConfigureAwait(false);
            _out.WriteLine(status.IsOnline
                ? $"Server {server.Name} ({server.Address}): online, {status.PlayerSummary} players, {status.PingSummary}, {status.VersionName} - {status.Motd}"
                : $"Server {server.Name} ({server.Address}): offline");
        }

        if (Uri.TryCreate(_services.GetRequiredService<IConfiguration>()["Content:NewsUrl"], UriKind.Absolute, out var newsUrl))
        {
            var news = await _services.GetRequiredService<INewsService>().GetNewsAsync(newsUrl, cancellationToken).ConfigureAwait(false);
            if (news is null)
            {
                _out.WriteLine("News: none published.");
            }
            else
            {
                _out.WriteLine(news.FromCache ? "News (offline copy):" : "News:");
                foreach (var article in news.News)
                {
                    _out.WriteLine($"  {article.PublishedUtc:yyyy-MM-dd} {article.Title}: {article.Summary}");
                }

                foreach (var note in news.PatchNotes)
                {
                    _out.WriteLine($"  Patch notes {note.Category} {note.Version} ({note.ReleasedUtc:yyyy-MM-dd}): {string.Join("; ", note.Changes)}");
                }
            }
        }

        var state = await _services.GetRequiredService<IPlayPipeline>().GetInstalledStateAsync(cancellationToken).ConfigureAwait(false);
        _out.WriteLine(state.IsInstalled
            ? $"Installed: Minecraft {state.MinecraftVersion}{(state.LoaderVersion is { Length: > 0 } loader ? " with loader " + loader : string.Empty)}, {(state.NeedsUpdate ? "an update is needed" : "up to date")}."
            : "Installed: nothing yet; 'ObraBex play <token>' installs the game.");

        var accounts = await _services.GetRequiredService<AccountStore>().LoadAsync(cancellationToken).ConfigureAwait(false);
        _out.WriteLine(accounts.Count == 0 ? "Accounts: none; 'ObraBex signin <token>' adds one." : "Accounts:");
        foreach (var account in accounts)
        {
            _out.WriteLine($"  {account.Username} ({account.Uuid}), last used {account.LastUsedUtc:yyyy-MM-dd HH:mm} UTC");
        }

        return 0;
    }

    private async Task<int> SignInCommandAsync(string token, CancellationToken cancellationToken)
    {
        var (account, _) = await SignInAsync(token, cancellationToken).ConfigureAwait(false);
        _out.WriteLine($"Signed in as {account.Username} ({account.Uuid}).");
        return 0;
    }

    /// <summary>Xbox Live, then Minecraft Services; the account is stored.</summary>
    private async Task<(MinecraftAccount Account, MinecraftSession Session)> SignInAsync(string token, CancellationToken cancellationToken)
    {
        var identity = await _services.GetRequiredService<XboxLiveClient>().AuthenticateAsync(token, cancellationToken).ConfigureAwait(false);
        var login = await _services.GetRequiredService<MinecraftServicesClient>().SignInAsync(identity, cancellationToken).ConfigureAwait(false);
        var account = new MinecraftAccount(login.Uuid, login.Username, identity.Xuid ?? string.Empty, login.SkinUrl!, DateTimeOffset.UtcNow);
        await _services.GetRequiredService<AccountStore>().UpsertAsync(account, cancellationToken).ConfigureAwait(false);
        return (account, new MinecraftSession(account, login.AccessToken, login.ExpiresAtUtc, identity.Xuid));
    }

    private async Task<int> SignOutAsync(string uuidText, CancellationToken cancellationToken)
    {
        if (!Guid.TryParse(uuidText, out var uuid))
        {
            return Fail($"'{uuidText}' is not an account id.");
        }

        var store = _services.GetRequiredService<AccountStore>();
        if ((await store.LoadAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(a => a.Uuid == uuid) is not { } account)
        {
            return Fail($"No account {uuid} is stored.");
        }

        await store.RemoveAsync(uuid, cancellationToken).ConfigureAwait(false);
        _out.WriteLine($"Signed out {account.Username} ({uuid}).");
        return 0;
    }

    private async Task<int> PlayAsync(string token, bool verify, CancellationToken cancellationToken)
    {
        var (account, session) = await SignInAsync(token, cancellationToken).ConfigureAwait(false);
        _out.WriteLine($"Signed in as {account.Username}.");
        if (RunningGameDetector.FindRunningGame(_paths.Runtime) is { } running)
        {
            return Fail($"Minecraft is already running (process {running}). Close it before starting it again.");
        }

        var result = await _services.GetRequiredService<IPlayPipeline>()
            .PlayAsync(session, verify, new Headlines(_out), cancellationToken)
            .ConfigureAwait(false);
        _out.WriteLine($"Minecraft {result.VersionLaunched} started as process {result.Process.ProcessId}; {result.ContentChanges} pack file change(s).");
        var exitCode = await result.Process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        _out.WriteLine($"Minecraft exited with code {exitCode}.");
        return 0;
    }

    private async Task<int> RepairAsync(CancellationToken cancellationToken)
    {
        var result = await _services.GetRequiredService<IPlayPipeline>().RepairAsync(new Headlines(_out), cancellationToken).ConfigureAwait(false);
        _out.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"Repair checked {result.FilesChecked} file(s) and replaced {result.FilesReplaced} in {result.Duration.TotalSeconds:F1} s."));
        return 0;
    }

    private async Task<int> SettingsAsync(IReadOnlyList<string> args, CancellationToken cancellationToken)
    {
        var settings = _services.GetRequiredService<ISettingsService>();
        switch (args)
        {
            case []:
                break;
            case ["memory", var min, var max]
                when int.TryParse(min, NumberStyles.None, CultureInfo.InvariantCulture, out var minimum)
                     && int.TryParse(max, NumberStyles.None, CultureInfo.InvariantCulture, out var maximum):
                var saved = await settings.SaveAsync(settings.Current with { Memory = new MemorySettings(minimum, maximum) }, cancellationToken).ConfigureAwait(false);
                if (saved.Memory != new MemorySettings(minimum, maximum))
                {
                    _out.WriteLine($"Memory adjusted to fit this computer: {saved.Memory.MinimumMegabytes}-{saved.Memory.MaximumMegabytes} MB.");
                }

                break;
            case ["reset"]:
                await settings.ResetAsync(cancellationToken).ConfigureAwait(false);
                _out.WriteLine("Settings reset to defaults.");
                break;
            default:
                return Fail(Usage);
        }

        var current = settings.Current;
        _out.WriteLine($"Memory: {current.Memory.MinimumMegabytes}-{current.Memory.MaximumMegabytes} MB");
        _out.WriteLine(current.Java.UseManagedRuntime ? "Java: managed runtime" : $"Java: {current.Java.CustomJavaPath}");
        _out.WriteLine(current.Video.Fullscreen ? "Video: fullscreen" : $"Video: {current.Video.Width}x{current.Video.Height} windowed");
        _out.WriteLine($"Launcher window: {current.General.WindowBehaviour}; language {current.General.Language}");
        _out.WriteLine($"Extra JVM arguments: {string.Join(' ', current.Advanced.JvmArguments)}");
        _out.WriteLine($"Extra game arguments: {string.Join(' ', current.Advanced.GameArguments)}");
        return 0;
    }

    private async Task<int> UpdateAsync(CancellationToken cancellationToken)
    {
        var updates = _services.GetRequiredService<ILauncherUpdateService>();
        var staged = await updates.FindStagedAsync(cancellationToken).ConfigureAwait(false);
        if (staged is null)
        {
            if (await updates.CheckForUpdateAsync(cancellationToken).ConfigureAwait(false) is not { } available)
            {
                _out.WriteLine($"Launcher {updates.CurrentVersion} is up to date.");
                return 0;
            }

            staged = await updates.StageAsync(available, cancellationToken: cancellationToken).ConfigureAwait(false);
            _out.WriteLine($"Launcher {staged.Update.Version} downloaded and verified.");
        }

        if (!OperatingSystem.IsWindows())
        {
            _out.WriteLine($"Launcher {staged.Update.Version} is staged; it is applied on Windows, where the launcher replaces itself.");
            return 0;
        }

        var result = await SingleInstance.ApplyAsync(_services.GetRequiredService<SelfUpdater>(), staged, cancellationToken).ConfigureAwait(false);
        _out.WriteLine(result.Succeeded ? $"Launcher {staged.Update.Version} is running." : result.Message);
        return result.Succeeded ? 0 : 1;
    }

    /// <summary>Prints each step's headline as the pipeline reaches it.</summary>
    private sealed class Headlines(TextWriter output) : IProgress<PlayProgress>
    {
        public void Report(PlayProgress value)
        {
            // Download snapshots arrive on other threads; the headlines alone tell the story.
            if (value.Progress is null)
            {
                output.WriteLine($"[{value.State}] {value.Headline}");
            }
        }
    }
}
