using System.Text.Json;
using ObraBex.Core.Models;

namespace ObraBex.Core.Services;
/// <summary>What <c>obrabex.json</c> says the live pack looks like — the client never
/// hard-codes any of this, so the pack can move without a client release.</summary>
public sealed record RemoteConfiguration(
    SemanticVersion LauncherMinimumVersion,
    string MinecraftVersion,
    ModLoaderSpec Loader,
    ServerDefinition Server,
    Uri ManifestUrl,
    Uri NewsUrl,
    Uri LauncherUpdateUrl);
