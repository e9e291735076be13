/*
 * Installs a Fabric loader as a version profile and returns its version id. If a profile file
 * already exists, its id is returned at once. Otherwise the profile JSON is fetched from Fabric's
 * meta service after an allow-list check on the URL. Its id and parent version are checked against
 * the request, and the raw JSON is written through a temporary file that is then moved into place.
 */
using Microsoft.Extensions.Logging;
using ObraBex.Core.IO;
using ObraBex.Core.Models;
using ObraBex.Core.Security;
using ObraBex.Core.Services;
using ObraBex.Minecraft.Meta;

namespace ObraBex.Minecraft.Loaders;

/// <summary>
/// Installs Fabric the way its own launcher profile describes it: the profile, fetched from
/// Fabric's meta service, is written where <see cref="VersionMetadataClient"/> reads local
/// profiles, and the Minecraft installer then installs the libraries it lists.
/// </summary>
public sealed class FabricInstaller : IModLoaderInstaller
{
    /// <summary>Fabric's meta service.</summary>
    public static readonly Uri MetaBaseUrl = new("https://meta.fabricmc.net/");

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IUrlAllowList _allowList;
    private readonly LauncherPaths _paths;
    private readonly ILogger<FabricInstaller> _logger;

    public FabricInstaller(IHttpClientFactory httpClientFactory, IUrlAllowList allowList, LauncherPaths paths, ILogger<FabricInstaller> logger)
    {
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(allowList);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(logger);

        _httpClientFactory = httpClientFactory;
        _allowList = allowList;
        _paths = paths;
        _logger = logger;
    }

    /// <inheritdoc />
    public ModLoaderKind Kind => ModLoaderKind.Fabric;

    /// <inheritdoc />
    public async Task<string> EnsureInstalledAsync(
        string minecraftVersion,
        string loaderVersion,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(minecraftVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(loaderVersion);

        // The same id PlayPipeline computes from the manifest.
        var id = $"fabric-loader-{loaderVersion}-{minecraftVersion}";
        var directory = _paths.VersionDirectory(id);
        var profilePath = Path.Combine(directory, id + ".json");
        // An existing profile file counts as installed, and its contents are not checked again.
        if (File.Exists(profilePath))
        {
            return id;
        }

        // Each version is escaped, so a slash or space cannot change the request path. The base
        // URL ends in '/', so this relative path is appended rather than replacing the last
        // segment.
        var url = new Uri(MetaBaseUrl,
            $"v2/versions/loader/{Uri.EscapeDataString(minecraftVersion)}/{Uri.EscapeDataString(loaderVersion)}/profile/json");
        // Throws before any request is sent if the meta host is not in the allow list.
        _allowList.EnsureAllowed(url);
        var json = await _httpClientFactory.CreateClient(VersionMetadataClient.HttpClientName)
            .GetStringAsync(url, cancellationToken)
            .ConfigureAwait(false);

        // The profile is parsed only for the checks below; the file written is the raw JSON as
        // received.
        var profile = MinecraftJson.Deserialize<VersionMetadata>(json, $"Fabric's profile for {id}");
        // For example, asking for loader 0.16.0 on 1.21 requires the id fabric-loader-0.16.0-1.21
        // and a parent of 1.21; anything else aborts before writing.
        if (!string.Equals(profile.Id, id, StringComparison.Ordinal)
            || !string.Equals(profile.InheritsFrom, minecraftVersion, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Fabric's profile for loader {loaderVersion} is '{profile.Id}' inheriting from '{profile.InheritsFrom}', not {id} on Minecraft {minecraftVersion}. Nothing was installed.");
        }

        Directory.CreateDirectory(directory);
        // Writing to a temporary file and then moving it means an interrupted write never leaves a
        // partial profile at the real path, which the File.Exists check would otherwise accept as
        // installed.
        var temporary = profilePath + ".tmp";
        await File.WriteAllTextAsync(temporary, json, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, profilePath, overwrite: true);
        LoaderLog.ProfileInstalled(_logger, id);
        return id;
    }
}

internal static partial class LoaderLog
{
    [LoggerMessage(EventId = 3301, Level = LogLevel.Information, Message = "Installed the Fabric profile {Id}")]
    public static partial void ProfileInstalled(ILogger logger, string id);
}
