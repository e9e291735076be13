using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ObraBex.Launcher;
using ObraBex.StandIns;

namespace ObraBex.Tests;

/// <summary>The stand-ins, started once on free ports for the launcher tests.</summary>
public sealed class StandInFixture : IDisposable
{
    public StandInServices Services { get; } = StandInServices.Start();

    public void Dispose() => Services.Dispose();
}

/// <summary>Each job through the composition root, as the program runs it, against the stand-ins.</summary>
public class LauncherTests(StandInFixture standIns) : IClassFixture<StandInFixture>
{
    private const string Owner = "owner-token";
    /// <summary>
    /// Set per instance, so each test gets its own empty directory; both the DataDirectory setting
    /// and Root() use its "root" subfolder.
    /// </summary>
    private readonly string _data = Fixtures.TempDirectory();

    /// <summary>One start of the launcher with one command; returns its exit code and output.</summary>
    private async Task<(int Code, string Output)> RunAsync(params string[] args)
    {
        var overrides = new JsonObject();
        foreach (var host in StandInServices.Hosts)
        {
            overrides[host] = standIns.Services.BaseUrl(host);
        }

        var settings = Path.Combine(_data, "test-settings.json");
        // Logging is set to None so the captured output holds only command text, and
        // CurrentVersionOverride "1.0.0" makes the feed's 1.1.0 count as newer.
        await File.WriteAllTextAsync(settings, new JsonObject
        {
            ["Logging"] = new JsonObject { ["LogLevel"] = new JsonObject { ["Default"] = "None" } },
            ["Launcher"] = new JsonObject { ["DataDirectory"] = Path.Combine(_data, "root") },
            ["HostOverrides"] = overrides,
            ["Content"] = new JsonObject
            {
                ["ManifestUrl"] = $"https://{PackServer.Host}/manifest.json",
                ["NewsUrl"] = $"https://{PackServer.Host}/news.json",
                ["Server"] = new JsonObject { ["Name"] = "Stand-in", ["Host"] = "127.0.0.1", ["Port"] = standIns.Services.PingPort },
            },
            ["Updates"] = new JsonObject { ["FeedUrl"] = $"https://{PackServer.Host}/update.json", ["CurrentVersionOverride"] = "1.0.0" },
            ["Network"] = new JsonObject { ["AllowedHosts"] = new JsonArray("piston-meta.mojang.com", "meta.fabricmc.net", "maven.fabricmc.net", PackServer.Host) },
        }.ToJsonString());

        // A new provider per call, disposed on return, so nothing in memory carries over between
        // calls; only files under the data directory do.
        await using var services = new ServiceCollection().AddObraBexLauncher(LauncherComposition.BuildConfiguration(settings)).BuildServiceProvider();
        using var output = new StringWriter();
        // The StringWriter receives everything the command prints, which the tests then search.
        var code = await new LauncherCommands(services, output).RunAsync(args);
        return (code, output.ToString());
    }

    /// <summary>
    /// The collection expression puts the data directory and "root" before the parts, e.g.
    /// Root("game", "mods") gives &lt;data&gt;/root/game/mods.
    /// </summary>
    private string Root(params string[] parts) => Path.Combine([_data, "root", .. parts]);

    [Fact]
    public async Task StartUpCreatesTheDirectoriesAndLoadsTheSettings()
    {
        // 2048-4096 MB is the default range, the same value that "settings reset" restores in a
        // later test.
        var (code, output) = await RunAsync("settings");
        Assert.Equal(0, code);
        Assert.Contains("Memory: 2048-4096 MB", output);
        // Running any command is expected to create all seven directories under the root before
        // the command itself runs.
        foreach (var directory in new[] { "config", "downloads", "updates", "cache", "runtime", "game", "quarantine" })
        {
            Assert.True(Directory.Exists(Root(directory)), directory);
        }
    }

    [Fact]
    public async Task SignInStoresTheAccount()
    {
        Assert.Contains("Signed in as Steve", (await RunAsync("signin", Owner)).Output);
        // A second start with no command prints the report, which proves the account was stored on
        // disk rather than kept in the first provider.
        Assert.Contains("Steve (8667ba71-b85a-4004-af54-457a9734eed7)", (await RunAsync()).Output);
    }

    [Fact]
    public async Task SettingsMemoryIsSavedAdjustedAndReset()
    {
        Assert.Contains("Memory: 1024-3072 MB", (await RunAsync("settings", "memory", "1024", "3072")).Output);
        Assert.Contains("Memory: 1024-3072 MB", (await RunAsync("settings")).Output);
        // Values far outside the allowed range are not rejected; the launcher is expected to
        // report that it adjusted them.
        Assert.Contains("Memory adjusted", (await RunAsync("settings", "memory", "100", "99999999")).Output);
        Assert.Contains("Memory: 2048-4096 MB", (await RunAsync("settings", "reset")).Output);
    }

    [Fact]
    public async Task TheReportShowsTheServerOnlineAndTheNewsWithoutTheBadPost()
    {
        var (_, output) = await RunAsync();
        Assert.Contains("online, 7 / 50 players", output);
        Assert.Contains("Season 3 starts Friday", output);
        Assert.Contains("Maintenance on Sunday", output);
        Assert.DoesNotContain("This post has no title", output);
        Assert.Contains("Patch notes Modpack 3.0.0", output);
    }

    [Fact]
    public async Task PlayInstallsEverythingAndStartsTheGameThenRepairReplacesADamagedMod()
    {
        if (OperatingSystem.IsWindows())
        {
            // Returning early makes this test pass without checking anything on Windows.
            return; // the game's stand-in is a POSIX shell script
        }

        Assert.Contains("Installed: nothing yet", (await RunAsync()).Output);

        var (code, output) = await RunAsync("play", Owner);
        Assert.True(code == 0, output);
        Assert.Contains("Minecraft exited with code 0", output);
        var args = await File.ReadAllLinesAsync(Root("game", "launch-args.txt"));
        Assert.Contains(Fabric.MainClass, args);
        // [20..] strips the 20-character "-Djava.library.path=" prefix, leaving the natives
        // directory.
        Assert.Equal(Path.Combine(Root("game", "natives", Fabric.ProfileId), "java"), args.Single(a => a.StartsWith("-Djava.library.path=", StringComparison.Ordinal))[20..]);
        // The classpath is the argument right after "-cp", split on the platform's path separator.
        var classpath = args[Array.IndexOf(args, "-cp") + 1].Split(Path.PathSeparator);
        Assert.Contains(Root("game", "versions", "1.21.1", "1.21.1.jar"), classpath);
        Assert.Contains(Root("game", "libraries", "net", "fabricmc", "fabric-loader", "0.16.5", "fabric-loader-0.16.5.jar"), classpath);
        Assert.Equal("Steve", args[Array.IndexOf(args, "--username") + 1]);
        Assert.Equal(["--width", "1280", "--height", "720"], args.SkipWhile(a => a != "--width").Take(4));
        Assert.Equal($"127.0.0.1:{standIns.Services.PingPort}", args[^1]);
        Assert.True(File.Exists(Root("game", "mods", "sodium.jar")));
        Assert.Contains("Installed: Minecraft 1.21.1 with loader 0.16.5, up to date", (await RunAsync()).Output);

        // Changing the mod's content is expected to fail the file check, so repair replaces
        // exactly this one file.
        await File.WriteAllTextAsync(Root("game", "mods", "sodium.jar"), "damaged");
        var repair = await RunAsync("repair");
        Assert.Matches(@"Repair checked \d+ file\(s\) and replaced 1 in", repair.Output);
        Assert.NotEqual("damaged", await File.ReadAllTextAsync(Root("game", "mods", "sodium.jar")));
    }

    [Fact]
    public async Task UpdateStagesTheNewerLauncherAndALaterStartFindsIt()
    {
        // Each start checks the update feed; 1.1.0 is newer than the overridden 1.0.0. After
        // "update", the next start is expected to find the staged download.
        Assert.Contains("Launcher 1.1.0 is available", (await RunAsync()).Output);
        Assert.Contains("Launcher 1.1.0 downloaded and verified", (await RunAsync("update")).Output);
        Assert.Contains("Launcher 1.1.0 is downloaded and ready", (await RunAsync()).Output);
    }
}
