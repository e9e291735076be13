using Microsoft.Extensions.DependencyInjection;
using ObraBex.Core.Services;
using ObraBex.Minecraft.Installation;
using ObraBex.Minecraft.Java;
using ObraBex.Minecraft.Launch;
using ObraBex.Minecraft.Loaders;
using ObraBex.Minecraft.Meta;

namespace ObraBex.Minecraft;

/// <summary>
/// Registers the Minecraft installation, mod loader, Java runtime and launch services in the DI container.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddObraBexMinecraft(this IServiceCollection services)
    {
        // Throws before anything is registered, so nothing is added for a null collection.
        ArgumentNullException.ThrowIfNull(services);

        // The versions API client.
        services.AddSingleton<VersionMetadataClient>();

        // Installation steps.
        services.AddSingleton<NativesExtractor>();
        services.AddSingleton<IMinecraftInstaller, MinecraftInstaller>();
        // Resolving FabricInstaller by its own type gives a separate singleton from the one behind
        // IModLoaderInstaller, because each registration builds its own instance.
        services.AddSingleton<IModLoaderInstaller, FabricInstaller>();
        services.AddSingleton<FabricInstaller>();

        // Java runtime selection and the command-line construction.
        services.AddSingleton<IJavaRuntimeManager, JavaRuntimeManager>();
        services.AddSingleton<IMinecraftLauncher, MinecraftLauncher>();

        // The installation and launch pipeline.
        services.AddOptions<PlayPipelineOptions>();
        services.AddSingleton<IPlayPipeline, PlayPipeline>();

        // Returns the same collection so registrations can be chained.
        return services;
    }
}
