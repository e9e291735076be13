using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObraBex.Core.IO;

namespace ObraBex.Infrastructure.IO;

/// <summary>
/// Creates the launcher-owned data directories.
/// </summary>
/// <remarks>
/// Creation is an idempotent convenience performed up front so a fresh install
/// has its directories ready.
/// </remarks>
public static class LauncherDirectories
{
    /// <summary>
    /// Creates the launcher-owned directories under an explicit launcher root.
    /// </summary>
    /// <param name="paths">The computed launcher paths (root and its children).</param>
    /// <param name="logger">
    /// Receives a record of the outcome for diagnostics. Defaults to a no-op logger.
    /// </param>
    /// <exception cref="System.ArgumentNullException">
    /// Thrown when <paramref name="paths"/> is null.
    /// </exception>
    /// <exception cref="System.IO.IOException">
    /// Thrown when a directory cannot be created.
    /// </exception>
    /// <exception cref="System.UnauthorizedAccessException">
    /// Thrown when the launcher root is read-only/denied.
    /// </exception>
    public static void EnsureCreated(LauncherPaths paths, ILogger? logger = null)
    {
        // Checked first so a null argument fails before any directory is touched.
        System.ArgumentNullException.ThrowIfNull(paths);

        foreach (var directory in paths.RequiredDirectories)
        {
            // Existing directories are left as they are; if one fails, the later ones are not
            // attempted and nothing is logged.
            System.IO.Directory.CreateDirectory(directory);
        }

        LauncherDirectoriesLog.DirectoryReady(logger ?? NullLogger.Instance, paths.Root);
    }

    /// <summary>
    /// How long an interrupted download that carries a resumable tag is kept.
    /// </summary>
    public static readonly System.TimeSpan ResumableRetention = System.TimeSpan.FromDays(7);

    /// <summary>
    /// Removes partial downloads that can no longer matter. Resumable partials
    /// are kept inside the retention window so a later launch can resume them;
    /// outside it they are removed like any other leftover.
    /// </summary>
    /// <param name="paths">The computed launcher paths.</param>
    /// <param name="logger">Diagnostics sink; defaults to a no-op logger.</param>
    /// <param name="nowUtc">
    /// The reference instant for the retention window. Defaults to the current
    /// UTC time.
    /// </param>
    public static void ClearStagedDownloads(
        LauncherPaths paths,
        ILogger? logger = null,
        System.DateTime? nowUtc = default)
    {
        System.ArgumentNullException.ThrowIfNull(paths);

        var log = logger ?? NullLogger.Instance;
        var now = nowUtc ?? System.DateTime.UtcNow;
        // No downloads folder means nothing to clear; enumerating a missing folder would throw.
        if (!System.IO.Directory.Exists(paths.Downloads))
        {
            return;
        }

        var discarded = 0;
        foreach (var file in System.IO.Directory.EnumerateFiles(paths.Downloads, "*.part"))
        {
            try
            {
                // "r-" marks a resumable partial download.
                if (System.IO.Path.GetFileName(file).StartsWith("r-", System.StringComparison.Ordinal)
                    && now - System.IO.File.GetLastWriteTimeUtc(file) < ResumableRetention)
                {
                    // Kept only while younger than the window: with 7 days, a file written 6 days
                    // ago stays, while one written 7 or more days ago is deleted. The prefix check
                    // is case-sensitive.
                    continue;
                }

                System.IO.File.Delete(file);
                // Counts only files actually deleted.
                discarded++;
            }
            catch (System.IO.IOException ex)
            {
                // A file whose time cannot be read or that cannot be removed is logged and
                // skipped, so the remaining files are still processed.
                LauncherDirectoriesLog.CouldNotRemoveStale(log, file, ex);
            }
            catch (System.UnauthorizedAccessException ex)
            {
                LauncherDirectoriesLog.CouldNotRemoveStale(log, file, ex);
            }
        }

        if (discarded > 0)
        {
            LauncherDirectoriesLog.DiscardedPartials(log, discarded);
        }
    }
}
