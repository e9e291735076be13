using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ObraBex.Authentication.Minecraft;
using ObraBex.Authentication.Storage;
using ObraBex.Authentication.Xbox;
using ObraBex.Content;
using ObraBex.Core.IO;
using ObraBex.Core.Security;
using ObraBex.Core.Services;
using ObraBex.Infrastructure.Configuration;
using ObraBex.Infrastructure.Net;
using ObraBex.Infrastructure.Platform;
using ObraBex.Minecraft;
using ObraBex.Minecraft.Launch;
using ObraBex.Updater;

namespace ObraBex.Launcher;

/// <summary>The composition root: the settings, and every module registered over them.</summary>
public static class LauncherComposition
{
    /// <summary>The environment variable naming a settings file read after <c>appsettings.json</c>.</summary>
    public const string SettingsVariable = "OBRABEX_SETTINGS";

    /// <summary>
    /// <c>appsettings.json</c> beside the program, then the file named by <see cref="SettingsVariable"/>,
    /// then environment variables prefixed <c>OBRABEX_</c> (<c>OBRABEX_Launcher__DataDirectory</c>).
    /// </summary>
    public static IConfiguration BuildConfiguration(string? settingsPath = null)
    {
        var builder = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true);
        if (!string.IsNullOrWhiteSpace(settingsPath))
        {
            builder.AddJsonFile(Path.GetFullPath(settingsPath), optional: false);
        }

        return builder.AddEnvironmentVariables("OBRABEX_").Build();
    }

    /// <summary>Registers every module of the launcher.</summary>
    public static IServiceCollection AddObraBexLauncher(this IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        var root = configuration["Launcher:DataDirectory"] is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObraBex");
        var paths = new LauncherPaths(root);

        services.AddSingleton(configuration);
        services.AddSingleton(paths);
        services.AddLogging(logging => logging
            .AddConfiguration(configuration.GetSection("Logging"))
            .AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace));

        services.Configure<DownloadOptions>(configuration.GetSection(DownloadOptions.SectionName));
        services.Configure<PlayPipelineOptions>(configuration.GetSection(PlayPipelineOptions.SectionName));
        services.AddObraBexUpdater(options => configuration.GetSection(UpdateOptions.SectionName).Bind(options));
        services.AddObraBexContent();
        services.AddObraBexMinecraft();

        services.AddSingleton<IUrlAllowList>(new UrlAllowList(configuration.GetSection("Network:AllowedHosts").Get<string[]>() ?? []));
        services.AddSingleton<ISystemInformation, SystemInformation>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IDownloadManager, AssetDownloader>();
        services.AddSingleton<IServerStatusService, MinecraftServerStatusService>();
        services.AddSingleton<XboxLiveClient>();
        services.AddSingleton<MinecraftServicesClient>();
        services.AddSingleton(provider => new AccountStore(
            Path.Combine(paths.Config, "accounts.json"), provider.GetRequiredService<ILogger<AccountStore>>()));

        services.AddHttpClient(XboxLiveClient.HttpClientName);
        services.AddHttpClient(AssetDownloader.HttpClientName);

        var overrides = configuration.GetSection("HostOverrides").GetChildren()
            .Where(o => Uri.TryCreate(o.Value, UriKind.Absolute, out _))
            .ToDictionary(o => o.Key, o => new Uri(o.Value!), StringComparer.OrdinalIgnoreCase);
        services.ConfigureHttpClientDefaults(client => client.AddHttpMessageHandler(() => new HostOverrideHandler(overrides)));
        return services;
    }
}
