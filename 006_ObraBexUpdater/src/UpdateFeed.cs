using System;
using System.Collections.Generic;
using System.Text.Json;
using ObraBex.Core;
using ObraBex.Core.IO;
using ObraBex.Core.Security;
using ObraBex.Core.Services;

namespace ObraBex.Updater;

/// <summary>
/// Trusts a launcher update feed and turns it into what an update needs.
/// </summary>
public static class UpdateFeed
{
    /// <summary>What a feed declares itself to be.</summary>
    public const string Kind = "obrabex-update";

    /// <summary>The only feed version this reads.</summary>
    public const int SchemaVersion = 1;

    /// <summary>The file that makes a directory the launcher's: it is always in the feed.</summary>
    public const string ExecutableName = "ObraBex.exe";

    /// <summary>
    /// The suffixes we own, so a feed cannot write over the transaction's files.
    /// </summary>
    public static readonly IReadOnlyList<string> ReservedSuffixes = [".new", ".old", ".failed"];

    /// <summary>
    /// Verifies the signed envelope around the feed, then turns the payload into an update.
    /// One signature covers every file in it.
    /// </summary>
    /// <param name="signedJson">The published feed, exactly as it arrived.</param>
    /// <exception cref="InvalidUpdateFeedException">The signature, the schema or a
    /// file name does not hold.</exception>
    public static LauncherUpdateInfo Open(string signedJson)
    {
        // The signature is checked before any of the payload is read, so nothing below ever sees
        // an unsigned document.
        if (!SignedEnvelope.TryOpen(signedJson, out var payload, out var error))
        {
            throw new InvalidUpdateFeedException(error);
        }

        UpdateFeedDocument document;
        try
        {
            // A payload of the JSON literal null deserializes to null, which is reported as empty.
            document = JsonSerializer.Deserialize(payload, UpdateJson.Default.UpdateFeedDocument)
                ?? throw new InvalidUpdateFeedException("the feed was empty");
        }
        catch (JsonException exception)
        {
            // Only JsonException is wrapped here; the empty-feed exception above is thrown as it
            // is.
            throw new InvalidUpdateFeedException("the feed is not valid JSON (" + exception.Message + ")", exception);
        }

        // An exact, case-sensitive match, so a document signed by the same key for another purpose
        // is refused.
        if (!string.Equals(document.Kind, Kind, StringComparison.Ordinal))
        {
            throw new InvalidUpdateFeedException(
                "the signed document is not a launcher update feed (kind '" + (document.Kind ?? "(none)") + "')");
        }

        // Any other schema version is refused outright rather than read in part.
        if (document.SchemaVersion != SchemaVersion)
        {
            throw new InvalidUpdateFeedException($"unsupported feed schema version {document.SchemaVersion}");
        }

        if (!SemanticVersion.TryParse(document.Version, out var version))
        {
            throw new InvalidUpdateFeedException("'" + document.Version + "' is not a valid version");
        }

        var files = document.Files;
        if (files is null || files.Count == 0)
        {
            throw new InvalidUpdateFeedException("the feed lists no files");
        }

        var parsed = new List<LauncherUpdateFile>(files.Count);
        // Names are compared ignoring case, so "ObraBex.exe" and "obrabex.exe" count as
        // duplicates; on a case-insensitive file system both would write one file. The executable
        // check below uses this same set, so any casing of the name satisfies it.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in files)
        {
            // The first bad entry refuses the whole feed; no partial list is ever returned.
            var item = ParseFile(file);
            if (!names.Add(item.Name))
            {
                throw new InvalidUpdateFeedException("'" + item.Name + "' is listed twice");
            }

            parsed.Add(item);
        }

        if (!names.Contains(ExecutableName))
        {
            throw new InvalidUpdateFeedException("the feed does not include " + ExecutableName);
        }

        return new LauncherUpdateInfo(version, parsed, document.ReleaseNotes, document.PublishedUtc);
    }

    /// <summary>
    /// Whether one entry is safe to write in.
    /// </summary>
    /// <param name="name">The file name in the feed.</param>
    /// <param name="error">Why it is not, when it is not.</param>
    /// <returns>True when safe.</returns>
    public static bool IsValidFileName(string name, out string error)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            error = "a file has no name";
            return false;
        }

        // A bare name only, no directories in either separator.
        if (name.Contains('/', StringComparison.Ordinal) || name.Contains('\\', StringComparison.Ordinal))
        {
            error = "'" + name + "' is a path, not a file name";
            return false;
        }

        if (!SafeRelativePath.TryCreate(name, out _, out var why))
        {
            error = "'" + name + "' is not a safe file name (" + why + ")";
            return false;
        }

        foreach (var reserved in ReservedSuffixes)
        {
            // Ignoring case, so "ObraBex.exe.NEW" is refused as well.
            if (name.EndsWith(reserved, StringComparison.OrdinalIgnoreCase))
            {
                error = "'" + name + "' ends in " + reserved + ", which the updater reserves for itself";
                return false;
            }
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Turns one signed entry into a file to install, or refuses.
    /// </summary>
    /// <param name="file">The entry in the feed.</param>
    /// <returns>The file to verify and install.</returns>
    /// <exception cref="InvalidUpdateFeedException">The name, URL, size or hash is not usable.</exception>
    private static LauncherUpdateFile ParseFile(UpdateFeedFile file)
    {
        if (!IsValidFileName(file.Name, out var nameError))
        {
            throw new InvalidUpdateFeedException(nameError);
        }

        var name = file.Name;

        if (!Uri.TryCreate(file.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidUpdateFeedException("'" + name + "' has no https URL");
        }

        // A size of zero or below is refused.
        if (file.Size <= 0)
        {
            throw new InvalidUpdateFeedException("'" + name + "' has no size");
        }

        if (!FileHash.TryParse(HashAlgorithmKind.Sha256, file.Sha256, out var hash))
        {
            throw new InvalidUpdateFeedException("'" + name + "' has no valid SHA-256");
        }

        return new LauncherUpdateFile(name, url, hash, file.Size);
    }
}
