using System.IO.Compression;
using Microsoft.Extensions.Logging;

namespace ObraBex.Minecraft.Installation;

/// <summary>
/// Unpacks native libraries out of the Minecraft library jars ready for <c>-Djava.library.path</c>.
///
/// Natives are delivered inside ordinary jars, not as separate downloads: the extractor picks out only the
/// native binaries, skips META-INF signature material and directories, and puts them in the natives directory.
/// </summary>
public sealed class NativesExtractor
{
    /// <summary>
    /// Subdirectory of the natives directory that the binaries are extracted into.
    /// </summary>
    public const string JavaSubdirectory = "java";

    private readonly ILogger<NativesExtractor> _logger;

    public NativesExtractor(ILogger<NativesExtractor> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <summary>
    /// Extracts natives into the natives directory and returns how many files it wrote.
    /// </summary>
    /// <param name="jarPaths">Library jar paths produced by <see cref="LibraryResolver" /> and already resolved against the game libraries root.</param>
    /// <param name="nativesDirectory">Directory the natives are extracted into.</param>
    /// <param name="overwrite">
    /// When false (the default) a file already present with the expected size is left untouched, so repeated
    /// extraction is a cheap no-op. Pass true to force a full refresh.
    /// </param>
    /// <returns>Number of native files written.</returns>
    public int Extract(IEnumerable<string> jarPaths, string nativesDirectory, bool overwrite = false)
    {
        ArgumentNullException.ThrowIfNull(jarPaths);
        ArgumentException.ThrowIfNullOrWhiteSpace(nativesDirectory);

        // Binaries always land in the java subdirectory, never directly in nativesDirectory; the
        // launcher's library path has to point there.
        string targetDirectory = Path.Combine(nativesDirectory, JavaSubdirectory);
        Directory.CreateDirectory(targetDirectory);

        int extracted = 0;

        foreach (string jarPath in jarPaths)
        {
            // A missing jar is logged and skipped, not treated as an error, so extraction returns
            // a smaller count instead of throwing.
            if (!File.Exists(jarPath))
            {
                NativesLog.JarMissing(_logger, jarPath);
                continue;
            }

            extracted += ExtractOne(jarPath, targetDirectory, overwrite);
        }

        NativesLog.Extracted(_logger, extracted, targetDirectory);
        return extracted;
    }

    private int ExtractOne(string jarPath, string targetDirectory, bool overwrite)
    {
        int written = 0;

        using var archive = ZipFile.OpenRead(jarPath);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Skip directories, empty entries and META-INF, which holds signatures and manifests.
            if (entry.Length == 0 || string.IsNullOrEmpty(entry.Name) || entry.FullName.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!NativeExtensions.Any(ext => entry.Name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Only the file name is used, so jars with the same binary in different folders
            // overwrite each other, and the last jar processed wins.
            string destination = Path.Combine(targetDirectory, entry.Name);

            // Zip entries are attacker-controllable paths; never let one escape the target directory.
            string fullTarget = Path.GetFullPath(targetDirectory);
            string fullDestination = Path.GetFullPath(destination);

            // Appending the separator stops a sibling directory that shares the target's prefix
            // from passing the check.
            if (!fullDestination.StartsWith(fullTarget + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                NativesLog.RefusedEntry(_logger, entry.FullName, jarPath);
                continue;
            }

            // Size is the only freshness test; a same-size file with different content is kept
            // unless overwrite is set.
            if (!overwrite && File.Exists(destination) && new FileInfo(destination).Length == entry.Length)
            {
                continue;
            }

            // Overwrite is always true here because the skip decision above has already been made.
            entry.ExtractToFile(destination, overwrite: true);
            written++;
        }

        return written;
    }

    // Only actual native binaries are extracted.
    private static readonly string[] NativeExtensions = { ".dll", ".so", ".dylib", ".jnilib" };
}
