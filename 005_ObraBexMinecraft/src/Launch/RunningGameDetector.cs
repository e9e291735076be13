using System.ComponentModel;
using System.Diagnostics;

namespace ObraBex.Minecraft.Launch;

/// <summary>Finds a game this launcher did not start itself.</summary>
public static class RunningGameDetector
{
    /// <summary>
    /// The process id of a java or javaw process started from under runtimeRoot, or null if there is none.
    /// </summary>
    /// <remarks>
    /// Identity comes from the executable path in Process.MainModule, not the process name alone.
    /// A process whose path cannot be read is skipped, not an error.
    /// </remarks>
    public static int? FindRunningGame(string runtimeRoot)
    {
        // Empty or blank roots are refused here, since IsUnder would otherwise match nothing
        // anyway.
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeRoot);

        foreach (var name in JavaProcessNames)
        {
            Process[] candidates;
            try
            {
                candidates = Process.GetProcessesByName(name);
            }
            catch (InvalidOperationException)
            {
                // Skips just this name, so a failure listing javaw still lets java be checked.
                continue;
            }

            try
            {
                foreach (var process in candidates)
                {
                    if (IsUnder(TryGetExecutablePath(process), runtimeRoot))
                        return process.Id;
                }
            }
            finally
            {
                // Every Process object is disposed, including the match whose Id is returned,
                // since the Id was read first.
                foreach (var process in candidates)
                    process.Dispose();
            }
        }

        return null;
    }

    /// <summary>Whether executablePath is inside directory, case-insensitively, after normalisation.</summary>
    public static bool IsUnder(string? executablePath, string directory)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || string.IsNullOrWhiteSpace(directory))
            return false;

        string full;
        string under;
        try
        {
            full  = Path.GetFullPath(executablePath);
            // The trailing separator stops a sibling such as "runtime-old" from matching root
            // "runtime"; for root "C:\rt" only paths starting "C:\rt\" count.
            under = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar;
        }
        catch (Exception exception) when (exception is ArgumentException
                                                   or NotSupportedException
                                                   or PathTooLongException)
        {
            return false;
        }

        // Case-insensitive even on case-sensitive file systems, so paths differing only in case
        // also match.
        return full.StartsWith(under, StringComparison.OrdinalIgnoreCase);
    }

    // A denial of access or a process that has gone away is "not ours", not an error.
    private static string? TryGetExecutablePath(Process process)
    {
        try
        {
            return process.MainModule?.FileName;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }
    
    /// <summary>
    /// Order decides which process wins when several match: a javaw process is returned before any
    /// java one.
    /// </summary>
    private static readonly string[] JavaProcessNames = { "javaw", "java" };
}
