using System.Text.Json;
using System.Text.Json.Serialization;
using ObraBex.Core;
using ObraBex.Core.IO;
using ObraBex.Core.Models;

namespace ObraBex.Content.Wire;

/// <summary>
/// Raised when a manifest — local or remote — cannot be honoured. Every failure path funnels
/// through this one type so the UI and the log can phrase problems once: the message here is
/// written for a person, and the inner exception, if any, for the log file.
/// </summary>
public sealed class InvalidManifestException : InvalidOperationException
{
    public InvalidManifestException(string message) : base(message)
    {
    }

    public InvalidManifestException(string message, Exception innerException) : base(message, innerException)
    {
    }

    public InvalidManifestException() : base("The content manifest is not valid.")
    {
    }
}

/// <summary>
/// Turns the wire shape into the domain shape, and refuses — with a message a player can act on —
/// everything the rest of the launcher would otherwise have to defend against: paths that escape
/// the instance, an unpinned loader, a file that cannot be verified, a minimum launcher version
/// this build cannot reach.
/// </summary>
/// <remarks>
/// Validation happens once, where the document becomes a domain object, so that <see
/// cref="ContentManifest"/> can carry its documented invariants and the pipeline downstream can
/// trust them without re-checking at every step.
/// </remarks>
public static class ManifestConverter
{
    public static ContentManifest ToManifest(ManifestDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Only an exact match is accepted, so a newer schema is refused too rather than read with
        // fields this build would silently ignore.
        if (document.SchemaVersion != ManifestDocument.SupportedSchemaVersion)
        {
            throw new InvalidManifestException(
                $"This launcher understands manifest schema version {ManifestDocument.SupportedSchemaVersion}, but the server published version {document.SchemaVersion}. Update the launcher.");
        }

        // A missing or malformed requirement is refused rather than treated as "any launcher", so
        // a pack cannot drop its minimum by omission.
        if (!SemanticVersion.TryParse(document.LauncherMinimumVersion, out var requiredLauncher))
        {
            throw new InvalidManifestException(
                $"'{document.LauncherMinimumVersion}' is not a valid launcher version requirement.");
        }

        // Whitespace counts as missing; the value is trimmed only after this check, so it is never
        // empty downstream.
        if (string.IsNullOrWhiteSpace(document.MinecraftVersion))
        {
            throw new InvalidManifestException("The manifest names no Minecraft version.");
        }

        var loader = ParseLoader(document.Loader);

        var files = new List<ManagedFile>();
        // Paths are compared ignoring case, so "mods/A.jar" and "mods/a.jar" count as one
        // destination and the second is refused even on a case-sensitive file system.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A missing file list means a pack with no managed files, not an error.
        foreach (var entry in document.Files ?? [])
        {
            var file = ConvertFile(entry);
            // The duplicate check runs on the converted path, so entries that differ only in
            // spelling before SafeRelativePath handles them can still collide here.
            if (!seen.Add(file.Path.Value))
            {
                throw new InvalidManifestException(
                    $"The manifest lists '{file.Path.Value}' more than once.");
            }

            files.Add(file);
        }

        return new ContentManifest(
            document.SchemaVersion,
            requiredLauncher,
            document.MinecraftVersion.Trim(),
            loader,
            files,
            document.GeneratedUtc);
    }

    private static ModLoaderSpec ParseLoader(LoaderDocument? loader)
    {
        if (loader is null)
        {
            return new ModLoaderSpec(ModLoaderKind.None, null);
        }

        // Matching is case-insensitive but not trimmed: " fabric" with a space falls through to
        // the unknown-loader error.
        var kind = loader.Type?.ToLowerInvariant() switch
        {
            "fabric" => ModLoaderKind.Fabric,
            "neoforge" => ModLoaderKind.NeoForge,
            "forge" => ModLoaderKind.Forge,
            "none" or "" or null => ModLoaderKind.None,
            _ => throw new InvalidManifestException($"Unknown mod loader '{loader.Type}'.")
        };

        // A loader must be pinned to an exact version: without it two players could quietly end up
        // on different loaders, which is the failure mode the whole pipeline exists to prevent.
        if (kind != ModLoaderKind.None && string.IsNullOrWhiteSpace(loader.Version))
        {
            throw new InvalidManifestException($"The {kind} loader is named but no version is pinned.");
        }

        return new ModLoaderSpec(kind, loader.Version?.Trim());
    }

    private static ManagedFile ConvertFile(ManagedFileDocument entry)
    {
        // The label is built before the name check so the path-error messages below can still name
        // an entry by its path; the null fallback only shows in those messages.
        string label = entry.Name ?? entry.Path ?? "<unnamed>";

        if (string.IsNullOrWhiteSpace(entry.Name))
        {
            throw new InvalidManifestException($"A manifest entry for '{entry.Path}' has no name.");
        }

        if (!SafeRelativePath.TryCreate(entry.Path, out var path, out var pathProblem))
        {
            throw new InvalidManifestException(
                $"Manifest entry '{label}' has an unsafe destination path: {pathProblem}.");
        }

        // Only absolute https URLs pass; http, file and relative URLs are all refused here.
        if (!Uri.TryCreate(entry.Url, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidManifestException(
                $"Manifest entry '{label}' must have an absolute https URL.");
        }

        // The hash is required: an entry without a parseable SHA-256 digest cannot be verified
        // after download and is refused.
        if (!FileHash.TryParse(HashAlgorithmKind.Sha256, entry.Sha256, out var hash))
        {
            throw new InvalidManifestException(
                $"Manifest entry '{label}' has no valid SHA-256 digest.");
        }

        // Zero is allowed, so an empty file is a valid entry; only negative sizes fail.
        if (entry.Size < 0)
        {
            throw new InvalidManifestException($"Manifest entry '{label}' has a negative size.");
        }

        // Several spellings map to each category; an absent or empty category falls back to
        // Miscellaneous, but an unrecognised word is an error rather than a guess.
        var category = entry.Category?.ToLowerInvariant() switch
        {
            "mod" => ManagedFileCategory.Mod,
            "resourcepack" or "resource_pack" => ManagedFileCategory.ResourcePack,
            "shaderpack" or "shader_pack" or "shader" => ManagedFileCategory.ShaderPack,
            "configuration" or "config" => ManagedFileCategory.Configuration,
            "library" => ManagedFileCategory.Library,
            null or "" or "misc" or "miscellaneous" => ManagedFileCategory.Miscellaneous,
            _ => throw new InvalidManifestException($"Manifest entry '{label}' has an unknown category '{entry.Category}'.")
        };

        return new ManagedFile(
            entry.Name.Trim(),
            path,
            uri,
            hash,
            entry.Size,
            entry.Version,
            entry.Required,
            category,
            entry.Description);
    }
}
