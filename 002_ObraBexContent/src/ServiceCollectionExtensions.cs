using Microsoft.Extensions.DependencyInjection;
using ObraBex.Content.News;
using ObraBex.Core.Services;

namespace ObraBex.Content;

/// <summary>
/// The DI registration for this module - the launcher's composition root calls this once. Lives in the module
/// rather than the launcher so the module is self-contained and the launcher's wiring does not have to know
/// the concrete service composition.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the content module's services. <see cref="ManifestService"/> is registered concretely AND as
    /// <see cref="IManifestService"/>, both resolving to the same singleton instance, so callers of the
    /// interface and callers of the concrete type share one service.
    /// </summary>
    public static IServiceCollection AddObraBexContent(this IServiceCollection services)
    {
        // Fails at composition time rather than on the first extension call.
        ArgumentNullException.ThrowIfNull(services);

        // One instance serves both the concrete type and the interface.
        services.AddSingleton<ManifestService>();
        // A factory forwarding to the concrete registration; a second
        // AddSingleton<IManifestService, ManifestService> would build a separate instance with its
        // own state.
        services.AddSingleton<IManifestService>(p => p.GetRequiredService<ManifestService>());

        // News is its own service, separate from the file manifest.
        services.AddSingleton<INewsService, NewsService>();
        return services;
    }
}
