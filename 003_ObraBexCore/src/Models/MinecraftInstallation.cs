namespace ObraBex.Core.Models;

/// <summary>Where an installed Minecraft version keeps what its launch needs.</summary>
public sealed record MinecraftInstallation(
    string VersionId,
    string MainClass,
    string ClientJarPath,
    IReadOnlyList<string> ClasspathEntries,
    string NativesDirectory,
    string AssetsDirectory,
    string AssetIndexId,
    string? LoggingArgument,
    string? LoggingConfigPath,
    string RequiredJavaComponent,
    int RequiredJavaMajorVersion);
