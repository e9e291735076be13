using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using ObraBex.Core.IO;
using ObraBex.Core.Security;

namespace ObraBex.Minecraft.Meta;

/// <summary>
/// Fetches and caches Mojang's version manifest, and resolves the <c>inheritsFrom</c> chain that modded profiles rely on
/// for their libraries. Every URL comes out of Mojang's own metadata, never out of configuration.
/// </summary>
public sealed class VersionMetadataClient(
    IHttpClientFactory httpClientFactory,
    IUrlAllowList allowList,
    LauncherPaths paths,
    ILogger<VersionMetadataClient> logger)
{
    /// <summary>
    /// The HTTP client name this library registers for; exposed so hosts can look it up.
    /// </summary>
    public const string HttpClientName = "obrabex-metadata";

    /// <summary>
    /// Mojang's canonical version manifest endpoint.
    /// </summary>
    public static readonly Uri VersionManifestUrl = new("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json");

    private readonly IHttpClientFactory _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
    private readonly IUrlAllowList _allowList = allowList ?? throw new ArgumentNullException(nameof(allowList));
    private readonly LauncherPaths _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    private readonly ILogger<VersionMetadataClient> _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// Returns Mojang's version manifest, falling back to the on-disk copy if the network is unavailable.
    /// </summary>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The parsed manifest.</returns>
    /// <remarks>
    /// A launcher that cannot open while Mojang's CDN is briefly unreachable is a launcher people stop using, so a
    /// previously fetched copy is preferred over failing outright. The cached copy is only ever a fallback; a successful
    /// fetch always replaces it.
    /// </remarks>
    public async Task<VersionManifest> GetManifestAsync(CancellationToken cancellationToken = default)
    {
        // The manifest cache uses a fixed file name, so each successful fetch overwrites the
        // previous copy.
        var cachePath = Path.Combine(_paths.CachedManifests, "version_manifest_v2.json");

        try
        {
            var json = await GetStringAsync(VersionManifestUrl, cancellationToken).ConfigureAwait(false);
            // Parsing happens before the cache write, so a response that fails to deserialize
            // never replaces a good cached copy.
            var manifest = MinecraftJson.Deserialize<VersionManifest>(json, "The version manifest");

            Directory.CreateDirectory(_paths.CachedManifests);
            await File.WriteAllTextAsync(cachePath, json, cancellationToken).ConfigureAwait(false);
            MetaLog.ManifestFetched(_logger, manifest.Versions.Count, manifest.Latest.Release);
            return manifest;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException)
        {
            // With no cached copy there is nothing to fall back to, so the original network or I/O
            // error propagates unchanged.
            if (!File.Exists(cachePath))
            {
                // Rethrowing keeps the original exception type and stack for the caller.
                throw;
            }

            MetaLog.ManifestFromCache(_logger, exception.Message);
            var cached = await File.ReadAllTextAsync(cachePath, cancellationToken).ConfigureAwait(false);
            return MinecraftJson.Deserialize<VersionManifest>(cached, "The cached version manifest");
        }
    }

    /// <summary>
    /// Returns one version's metadata with its <c>inheritsFrom</c> chain already joined on. The returned record's
    /// <see cref="VersionMetadata.Id"/> remains this version's own id; only the joined sequences and remaining blanks
    /// come from the ancestors.
    /// </summary>
    /// <param name="versionId">The version to resolve, e.g. <c>1.20.4-forge-49.0.38</c>.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The fully resolved metadata.</returns>
    /// <exception cref="InvalidOperationException">The manifest has no entry for the version, or the chain is cyclic.</exception>
    public async Task<VersionMetadata> ResolveAsync(
        string versionId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(versionId);

        var metadata = await GetAsync(versionId, cancellationToken).ConfigureAwait(false);
        // The starting id is seeded so a profile that names itself in inheritsFrom is reported as
        // a cycle on the first step.
        var visited = new HashSet<string>(StringComparer.Ordinal) { metadata.Id };

        while (metadata.InheritsFrom is { } parentId)
        {
            // Ordinal comparison: ids differing only by case count as distinct versions, so such a
            // loop is not caught here.
            if (!visited.Add(parentId))
            {
                throw new InvalidOperationException(
                    $"Version '{versionId}' has a circular inheritsFrom chain via '{parentId}'.");
            }

            var parent = await GetAsync(parentId, cancellationToken).ConfigureAwait(false);
            // The merged record keeps the child's id and InheritsFrom comes from the parent, so
            // the loop advances one ancestor per pass until a root with no inheritsFrom.
            metadata = VersionMerger.Merge(parent, metadata);
        }

        return metadata;
    }

    /// <summary>
    /// Returns the metadata for a single version, without resolving its <c>inheritsFrom</c> chain.
    /// </summary>
    /// <param name="versionId">The version id, as it appears in the manifest or on disk.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The metadata for the version.</returns>
    /// <exception cref="InvalidOperationException">The version is not in the manifest.</exception>
    public async Task<VersionMetadata> GetAsync(string versionId, CancellationToken cancellationToken = default)
    {
        // A profile on disk in the version directory wins over the manifest, which is how modded
        // ids that Mojang never lists resolve; it is read without digest checks.
        var localProfilePath = Path.Combine(_paths.VersionDirectory(versionId), $"{versionId}.json");
        if (File.Exists(localProfilePath))
        {
            MetaLog.VersionFromLocalProfile(_logger, versionId);
            var local = await File.ReadAllTextAsync(localProfilePath, cancellationToken).ConfigureAwait(false);
            return MinecraftJson.Deserialize<VersionMetadata>(local, $"Version profile {versionId}");
        }

        var manifest = await GetManifestAsync(cancellationToken).ConfigureAwait(false);
        var summary = manifest.Find(versionId)
            ?? throw new InvalidOperationException(
                $"Minecraft version '{versionId}' is not in Mojang's manifest. Check the version pinned in configuration.");

        // The id is sanitised because it becomes a file name; two ids that differ only in replaced
        // characters share one cache file, and the digest check rejects the wrong one.
        var cachePath = Path.Combine(_paths.CachedManifests, $"{SanitiseForFileName(versionId)}.json");
        // A cache hit needs a published digest that the file still matches, so a stale or
        // corrupted copy falls through to a fresh download.
        if (TryReadVerifiedCache(cachePath, summary.Sha1, out var cachedJson))
        {
            MetaLog.VersionFromCache(_logger, versionId);
            return MinecraftJson.Deserialize<VersionMetadata>(cachedJson, $"Version {versionId}");
        }

        var json = await GetStringAsync(summary.Url, cancellationToken).ConfigureAwait(false);

        // Mojang publishes the digest of the version document it serves, so fetched metadata is checked against it
        // before being trusted (or cached).
        if (summary.Sha1 is { Length: > 0 } && !DigestMatches(json, summary.Sha1))
        {
            throw new InvalidOperationException(
                $"The version JSON for '{versionId}' did not match the digest Mojang published. Nothing was installed.");
        }

        // The write happens only after the digest check, so mismatched content is never cached.
        Directory.CreateDirectory(_paths.CachedManifests);
        await File.WriteAllTextAsync(cachePath, json, cancellationToken).ConfigureAwait(false);

        MetaLog.VersionFetched(_logger, versionId);
        return MinecraftJson.Deserialize<VersionMetadata>(json, $"Version {versionId}");
    }

    private static bool TryReadVerifiedCache(string cachePath, string? expectedSha1, out string json)
    {
        json = string.Empty;
        // With no published digest, the cache is never used and the document is always fetched
        // again.
        if (expectedSha1 is not { Length: > 0 } || !File.Exists(cachePath))
        {
            return false;
        }

        try
        {
            var candidate = File.ReadAllText(cachePath);
            if (!DigestMatches(candidate, expectedSha1))
            {
                return false;
            }

            json = candidate;
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static bool DigestMatches(string json, string expectedSha1)
    {
        // The digest is over the UTF-8 bytes of the decoded string; if decoding altered the bytes
        // served, the match fails and the download is refused.
        var actual = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(json)));
        // Case-insensitive so an upper-case published digest still matches the lower-case hex
        // computed here.
        return string.Equals(actual, expectedSha1, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Retrieves the <c>.sha1</c> sibling that Maven mirrors publish next to some artifacts.
    /// </summary>
    /// <remarks>
    /// This is the digest source for libraries that publish no size and no sha1 of their own. Returns
    /// <see langword="null"/> on a network or I/O failure, including a 404: the caller carries on without verification
    /// rather than aborting an install that would otherwise succeed.
    /// </remarks>
    /// <param name="artifactUrl">The address the Maven repository itself names for the artifact.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The advertised digest, or <see langword="null"/> if none could be obtained.</returns>
    public async Task<FileHash?> GetMavenChecksumAsync(Uri artifactUrl, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(artifactUrl);

        // Appending to AbsoluteUri keeps any query string before the suffix, e.g. a.jar?x=1
        // becomes a.jar?x=1.sha1.
        var checksumUrl = new Uri(artifactUrl.AbsoluteUri + ".sha1");
        try
        {
            var body = await GetStringAsync(checksumUrl, cancellationToken).ConfigureAwait(false);

            // A .sha1 file is either the bare hex or "<hex>  <filename>" in the sha1sum convention.
            var token = body.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            // An empty body gives an empty token, which TryParse rejects, so the method returns
            // null rather than throwing.
            return FileHash.TryParse(HashAlgorithmKind.Sha1, token, out var hash) ? hash : null;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
                                              || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A caller's own cancellation is excluded from the filter above and propagates; only
            // timeouts surface as TaskCanceledException here and are swallowed.
            MetaLog.ChecksumUnavailable(_logger, checksumUrl.AbsoluteUri, exception.Message);
            return null;
        }
    }

    private async Task<string> GetStringAsync(Uri url, CancellationToken cancellationToken)
    {
        // Every request, including checksum siblings derived from artifact URLs, passes the allow
        // list before any connection is made.
        _allowList.EnsureAllowed(url);
        var client = _httpClientFactory.CreateClient(HttpClientName);
        return await client.GetStringAsync(url, cancellationToken).ConfigureAwait(false);
    }

    private static string SanitiseForFileName(string versionId)
    {
        var builder = new StringBuilder(versionId.Length);
        foreach (var character in versionId)
        {
            // Example: "1.20.4 forge/49" becomes "1.20.4_forge_49", so path separators and spaces
            // cannot escape the cache directory.
            builder.Append(char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_'
                ? character
                : '_');
        }

        return builder.ToString();
    }
}
