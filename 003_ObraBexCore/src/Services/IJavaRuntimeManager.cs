using ObraBex.Core.Models;

namespace ObraBex.Core.Services;

/// <summary>The Java runtimes the game runs on.</summary>
public interface IJavaRuntimeManager
{
    /// <summary>Returns the runtime's launch executable.</summary>
    Task<string> EnsureRuntimeAsync(
        string component,
        int majorVersion,
        IProgress<DownloadProgress>? progress = null,
        bool verifyFiles = false,
        CancellationToken cancellationToken = default);

    Task<JavaRuntimeInfo?> InspectAsync(string javaExecutablePath, CancellationToken cancellationToken = default);
}
