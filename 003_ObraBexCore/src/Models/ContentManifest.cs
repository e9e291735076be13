using ObraBex.Core.IO;

namespace ObraBex.Core.Models;

/// <summary>
/// A verified content manifest: the pinned Minecraft version and loader and every managed file,
/// each with a safe path, an https URL and a SHA-256 digest.
/// </summary>
public sealed record ContentManifest(
    int SchemaVersion,
    SemanticVersion LauncherMinimumVersion,
    string MinecraftVersion,
    ModLoaderSpec Loader,
    IReadOnlyList<ManagedFile> Files,
    DateTimeOffset GeneratedUtc);
