using ObraBex.Core.IO;

namespace ObraBex.Core.Services;

/// <summary>One file to fetch into place.</summary>
/// <param name="Url">Where the file comes from.</param>
/// <param name="DestinationFullPath">Where it goes.</param>
/// <param name="ExpectedHash">The digest it must match, or null when none is published.</param>
/// <param name="ExpectedSize">Its size in bytes, or 0 when unknown.</param>
/// <param name="DisplayName">What progress and errors call it.</param>
/// <param name="VerifyExisting">Hash a file already present instead of trusting its size.</param>
/// <param name="Resumable">Whether an interrupted transfer is kept to resume later.</param>
public sealed record DownloadRequest(
    Uri Url,
    string DestinationFullPath,
    FileHash? ExpectedHash,
    long ExpectedSize,
    string DisplayName,
    bool VerifyExisting = false,
    bool Resumable = true);

/// <summary>The outcome of one request.</summary>
/// <param name="Request">The request this answers.</param>
/// <param name="Succeeded">True when the file is in place and verified.</param>
/// <param name="Error">Why it is not, written for a person; null on success.</param>
public sealed record DownloadResult(DownloadRequest Request, bool Succeeded, string? Error);

/// <summary>Helpers over a batch of results.</summary>
public static class DownloadResults
{
    /// <summary>A sentence naming each failed file and why, for a person; called after a failure.</summary>
    public static string DescribeFailures(IEnumerable<DownloadResult> results)
    {
        ArgumentNullException.ThrowIfNull(results);
        var failed = results.Where(r => !r.Succeeded).ToList();
        const int shown = 5;
        var text = string.Join("; ", failed.Take(shown).Select(r => $"{r.Request.DisplayName}: {r.Error ?? "failed"}"));
        return failed.Count > shown
            ? $"{failed.Count} files failed, among them {text}."
            : $"{(failed.Count == 1 ? "1 file" : failed.Count + " files")} failed: {text}.";
    }
}
