using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ObraBex.Core.Services;

namespace ObraBex.Updater;

/// <summary>
/// Registers the launcher update services.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds the update options, the update service, the self updater on Windows and the update HTTP client.
    /// </summary>
    public static IServiceCollection AddObraBexUpdater(
        this IServiceCollection services,
        Action<UpdateOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        services.Configure(configure);
        services.AddSingleton<LauncherUpdateService>();
        // Both registrations resolve to the same singleton instance.
        services.AddSingleton<ILauncherUpdateService>(p => p.GetRequiredService<LauncherUpdateService>());

        // SelfUpdater is marked Windows-only, so on other systems it is not registered and cannot
        // be resolved.
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<SelfUpdater>();
        }

        // One client for discovery and download, configured once with a launcher user agent.
        services.AddHttpClient("obrabex-updates", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);

            // The version has three parts, e.g. 2.4.1, and falls back to 0.0.0 when there is no
            // entry assembly or version.
            var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"ObraBex/{version} (+https://launcher-vendor.example)");
        })
        .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
        {
            // Redirects are not followed.
            AllowAutoRedirect = false,
        });

        return services;
    }
}
