using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObraBex.Core.IO;
using ObraBex.Core.Models;
using ObraBex.Core.Security;
using ObraBex.Core.Services;
using ObraBex.Minecraft.Launch;
using ObraBex.Minecraft.Meta;

namespace ObraBex.Minecraft.Java;

/// <summary>
/// Keeps a Mojang Java runtime installed and ready to launch with.
///
/// There is no fallback when no matching Java runtime is found. A missing
/// runtime throws, naming what would have satisfied it, so a failed launch
/// never quietly runs on whatever Java happens to be on PATH.
/// </summary>
public sealed partial class JavaRuntimeManager : IJavaRuntimeManager
{
    /// <summary>
    /// Mojang's Java runtime index. Every file inside a runtime is listed and
    /// hashed in its per-platform manifest, so neither needs an allow-list
    /// entry of its own.
    /// </summary>
    public static readonly Uri RuntimeIndexUrl = new(
        "https://piston-meta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json");

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDownloadManager _downloads;
    private readonly IUrlAllowList _allowList;
    private readonly LauncherPaths _paths;
    private readonly ILogger<JavaRuntimeManager> _logger;

    public JavaRuntimeManager(
        IHttpClientFactory httpClientFactory,
        IDownloadManager downloads,
        IUrlAllowList allowList,
        LauncherPaths paths,
        ILogger<JavaRuntimeManager> logger)
    {
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(downloads);
        ArgumentNullException.ThrowIfNull(allowList);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(logger);

        _httpClientFactory = httpClientFactory;
        _downloads = downloads;
        _allowList = allowList;
        _paths = paths;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<string> EnsureRuntimeAsync(
        string component,
        int majorVersion,
        IProgress<DownloadProgress>? progress = null,
        bool verifyFiles = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(component);

        var runtimeRoot = _paths.RuntimeFor(component);
        var launchExecutable = LaunchExecutablePath(runtimeRoot);
        // Written only after every file of the runtime is in place, so an install that stopped
        // part-way, after the executable but before the rest, is installed again.
        var installedMarker = Path.Combine(runtimeRoot, ".installed");

        // A runtime that already launches is left alone, so an ordinary launch
        // does not spend time re-proving it. verifyFiles is what a person asks
        // for when they suspect the files have been tampered with or broken.
        //
        // "Already launches" means the executable exists and the install that wrote it finished.
        if (!verifyFiles && File.Exists(launchExecutable) && File.Exists(installedMarker))
        {
            JavaLog.AlreadyInstalled(_logger, component, launchExecutable);
            return launchExecutable;
        }

        // The key is picked from the OS architecture, not the process architecture, so an x64
        // process on an Arm64 Windows machine fetches the arm64 runtime.
        var platform = CurrentPlatformKey();
        // majorVersion is only logged. The release chosen and the executable returned are not
        // checked against it.
        JavaLog.Installing(_logger, component, platform, majorVersion);

        var release = await FindReleaseAsync(component, platform, cancellationToken).ConfigureAwait(false);
        var listing = await GetListingAsync(release, cancellationToken).ConfigureAwait(false);

        await InstallListingAsync(listing, runtimeRoot, progress, verifyFiles, cancellationToken)
            .ConfigureAwait(false);

        // Intentionally no fallback to an ordinary `java`.
        if (!File.Exists(launchExecutable))
        {
            throw new InvalidOperationException(
                $"The {component} runtime installed but produced no executable at " +
                $"'{launchExecutable}'. Nothing will be launched with it.");
        }

        await File.WriteAllTextAsync(installedMarker, release.Version?.Name ?? "unknown", cancellationToken)
            .ConfigureAwait(false);
        JavaLog.Installed(_logger, component, release.Version?.Name ?? "unknown", runtimeRoot);
        return launchExecutable;
    }

    /// <inheritdoc />
    public async Task<JavaRuntimeInfo?> InspectAsync(
        string javaExecutablePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(javaExecutablePath);

        if (!File.Exists(javaExecutablePath))
        {
            return null;
        }

        // For a javaw.exe, `java -version` is run through the java.exe beside it
        // when there is one; the result keeps the original path.
        var probe = javaExecutablePath;
        if (string.Equals(Path.GetFileName(probe), "javaw.exe", StringComparison.OrdinalIgnoreCase))
        {
            // GetDirectoryName cannot be null here, because the file name was matched and the file
            // exists.
            var sibling = Path.Combine(Path.GetDirectoryName(probe)!, "java.exe");
            if (File.Exists(sibling))
            {
                probe = sibling;
            }
        }

        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo(probe, "-version")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            process.Start();
            // Both streams are read to their end before the wait for exit, so a full pipe cannot
            // leave the child blocked and the wait hung. They are read one after the other,
            // though, so a child that fills its standard output pipe while standard error is still
            // open could stall here.
            var error = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

            // Standard error comes first because `java -version` writes there; standard output is
            // appended so a build that prints to it still parses.
            var versionOutput = error + output;
            // The result keeps the path it was asked about, which may be javaw.exe, even when
            // java.exe was the process that ran.
            return Parse(javaExecutablePath, versionOutput, _paths.Runtime);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Not executable, wrong architecture and the like; the reason is logged.
            JavaLog.InspectFailed(_logger, probe, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Reads `java -version`, which writes to standard error and states the
    /// version and architecture.
    /// </summary>
    [GeneratedRegex("version \"(?<version>[0-9][0-9._]*)\"", RegexOptions.CultureInvariant, 1000)]
    private static partial Regex VersionPattern();

    public static JavaRuntimeInfo? Parse(
        string executablePath, string versionOutput, string managedRuntimeRoot)
    {
        ArgumentNullException.ThrowIfNull(versionOutput);

        var match = VersionPattern().Match(versionOutput);
        if (!match.Success)
        {
            return null;
        }

        var version = match.Groups["version"].Value;
        var components = version.Split('.', '_');
        int major;
        // A leading "1" marks the old numbering, where the real major is the second component.
        // "1.8.0_312" splits into 1, 8, 0, 312 and gives 8, while "17.0.2" gives 17.
        if (components[0] == "1" && components.Length > 1 && int.TryParse(components[1], out var legacyMajor))
        {
            major = legacyMajor; // 1.8.0_312 is Java 8.
        }
        else if (!int.TryParse(components[0], out major))
        {
            return null;
        }

        // Approximate: a 64-bit build names itself as such in its version output.
        var is64Bit = versionOutput.Contains("64-Bit", StringComparison.OrdinalIgnoreCase) ||
                      versionOutput.Contains("64-bit", StringComparison.OrdinalIgnoreCase);

        // Only an executable inside the runtime root counts as managed, not one under a sibling
        // directory whose name starts with the same text.
        var managed = RunningGameDetector.IsUnder(executablePath, managedRuntimeRoot);

        return new JavaRuntimeInfo(executablePath, major, version, is64Bit, managed);
    }

    /// <summary>
    /// The executable within an installed runtime, which differs by platform:
    /// on Windows it is javaw.exe, so the game runs without a console window.
    /// </summary>
    public static string LaunchExecutablePath(string runtimeRoot)
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(runtimeRoot, "bin", "javaw.exe");
        }

        return OperatingSystem.IsMacOS()
            ? Path.Combine(runtimeRoot, "jre.bundle", "Contents", "Home", "bin", "java")
            : Path.Combine(runtimeRoot, "bin", "java");
    }

    /// <summary>
    /// Mojang's platform key for this machine, matching the keys in its runtime
    /// index. Windows is the realistic target here; the others are kept correct
    /// so the launcher does not fall apart elsewhere.
    /// </summary>
    public static string CurrentPlatformKey()
    {
        if (OperatingSystem.IsWindows())
        {
            return RuntimeInformation.OSArchitecture switch
            {
                Architecture.X86 => "windows-x86",
                Architecture.Arm64 => "windows-arm64",
                _ => "windows-x64",
            };
        }

        if (OperatingSystem.IsMacOS())
        {
            return RuntimeInformation.OSArchitecture == Architecture.Arm64
                ? "mac-os-arm64"
                : "mac-os";
        }

        return RuntimeInformation.OSArchitecture == Architecture.X86
            ? "linux-i386"
            : "linux";
    }

    private async Task<JavaRuntimeRelease> FindReleaseAsync(
        string component, string platform, CancellationToken cancellationToken)
    {
        // The fixed index URL still goes through the allow-list, so a policy that blocks it stops
        // the install before any request is sent.
        _allowList.EnsureAllowed(RuntimeIndexUrl);

        var client = _httpClientFactory.CreateClient("obrabex-metadata");
        var json = await client.GetStringAsync(RuntimeIndexUrl, cancellationToken).ConfigureAwait(false);

        var index = MinecraftJson.Deserialize<Dictionary<string, Dictionary<string, List<JavaRuntimeRelease>>>>(
            json, "Mojang's Java runtime index");

        if (!index.TryGetValue(platform, out var byComponent))
        {
            throw new InvalidOperationException($"Mojang publishes no Java runtimes for '{platform}'.");
        }

        // The first release is the one used.
        if (!byComponent.TryGetValue(component, out var releases) || releases.Count == 0)
        {
            throw new InvalidOperationException(
                $"Mojang publishes no '{component}' runtime for '{platform}'. " +
                "This Minecraft version cannot be run on this machine without a manual Java override.");
        }

        return releases[0];
    }

    private async Task<JavaRuntimeFileListing> GetListingAsync(
        JavaRuntimeRelease release, CancellationToken cancellationToken)
    {
        _allowList.EnsureAllowed(release.Manifest.Url);

        var client = _httpClientFactory.CreateClient("obrabex-metadata");
        var json = await client.GetStringAsync(release.Manifest.Url, cancellationToken).ConfigureAwait(false);

        // The index itself carries a digest for each listing; it is checked
        // rather than trusted.
        if (!DigestMatches(json, release.Manifest.Sha1))
        {
            throw new InvalidOperationException(
                "The Java runtime file listing did not match the digest Mojang published. Nothing was installed.");
        }

        return MinecraftJson.Deserialize<JavaRuntimeFileListing>(json, "The Java runtime file listing");
    }

    private async Task InstallListingAsync(
        JavaRuntimeFileListing listing,
        string runtimeRoot,
        IProgress<DownloadProgress>? progress,
        bool verifyFiles,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(runtimeRoot);

        var downloads = new List<DownloadRequest>();
        var links = new List<(string Path, string Target)>();
        var rejected = 0;

        foreach (var (name, entry) in listing.Files)
        {
            // An entry whose name could escape the root or is malformed is counted and skipped,
            // while the rest of the runtime still installs.
            if (!SafeRelativePath.TryCreate(name, out var relative, out var reason))
            {
                JavaLog.EntryRejected(_logger, name, reason!);
                rejected++;
                continue;
            }

            var destination = relative.Resolve(runtimeRoot);

            // A directory entry is only created, so the layout is reproduced
            // faithfully; it has nothing to download.
            if (entry.IsDirectory)
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            if (entry.IsLink)
            {
                // Never followed out of the runtime directory: a link whose
                // target escaped it is skipped rather than created.
                if (IsLinkTargetInside(destination, entry.Target, runtimeRoot))
                {
                    links.Add((destination, entry.Target));
                }
                else
                {
                    JavaLog.EntryRejected(
                        _logger,
                        name,
                        $"its link target '{entry.Target}' leaves the runtime directory");
                    rejected++;
                }

                continue;
            }

            // A file entry with no raw download is skipped without being counted as rejected.
            var artifact = entry.Downloads?.Raw;
            if (artifact is null)
            {
                continue;
            }

            downloads.Add(new DownloadRequest(
                artifact.Url,
                destination,
                FileHash.TryParse(HashAlgorithmKind.Sha1, artifact.Sha1, out var hash) ? hash : null,
                artifact.Size,
                name,
                VerifyExisting: verifyFiles));
        }

        var totalBytes = downloads.Sum(static r => r.ExpectedSize);
        JavaLog.Planned(_logger, downloads.Count, totalBytes, links.Count, rejected);

        var results = await _downloads.DownloadAsync(
            downloads, "Installing Java runtime", progress, cancellationToken).ConfigureAwait(false);

        // A single failed file aborts the whole install before any links or modes are applied.
        if (results.Any(static r => !r.Succeeded))
        {
            throw new InvalidOperationException(
                "The Java runtime could not be installed. " +
                DownloadResults.DescribeFailures(results));
        }

        // Links are made only after every download has succeeded, so a failed install never leaves
        // links pointing at files that are absent.
        CreateLinks(links);
        // Modes are set last, because the files have to exist first. A file that failed to
        // download is skipped by the existence check.
        MarkExecutable(listing, runtimeRoot);
    }

    /// <summary>
    /// True when a link at <paramref name="linkPath"/> resolving to
    /// <paramref name="target"/> stays within <paramref name="root"/>, so a
    /// listing cannot plant a link that points something else outside the
    /// runtime directory.
    /// </summary>
    internal static bool IsLinkTargetInside(string linkPath, string target, string root)
    {
        // A rooted target, or one holding a colon (a drive letter or a stream name), could name a
        // place anywhere on disk, so it is refused before any path is combined.
        if (string.IsNullOrWhiteSpace(target) ||
            Path.IsPathRooted(target) ||
            target.Contains(':', StringComparison.Ordinal))
        {
            return false;
        }

        var directory = Path.GetDirectoryName(linkPath);
        if (directory is null)
        {
            return false;
        }

        try
        {
            // The target is resolved against the link's own directory, which is how a relative
            // symlink resolves. "../lib/x" from bin/java lands on lib/x under the same root.
            var resolved = Path.GetFullPath(Path.Combine(directory, target));
            // The trailing separator stops "runtime-evil" from passing as inside "runtime". It
            // also means the root itself is never counted as inside.
            var boundary = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
            return resolved.StartsWith(boundary, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
                                        or PathTooLongException)
        {
            // A target that cannot even be turned into a path is treated as escaping.
            return false;
        }
    }

    private void CreateLinks(IReadOnlyList<(string Path, string Target)> links)
    {
        foreach (var (path, target) in links)
        {
            try
            {
                var directory = Path.GetDirectoryName(path);
                if (directory is not null)
                {
                    Directory.CreateDirectory(directory);
                }

                // Anything already at the path, whether a file, a directory or an earlier link, is
                // left in place. A stale link is therefore never retargeted.
                if (File.Exists(path) || Directory.Exists(path))
                {
                    continue; // already present from a previous run
                }

                // On Windows this can need elevation or developer mode. Such a failure is caught
                // below and only logged.
                File.CreateSymbolicLink(path, target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A link that cannot be created is logged and skipped.
                JavaLog.LinkFailed(_logger, path, ex.Message);
            }
        }
    }

    private void MarkExecutable(JavaRuntimeFileListing listing, string runtimeRoot)
    {
        if (OperatingSystem.IsWindows())
        {
            return; // Windows decides executability by extension, not mode bits.
        }

        foreach (var (name, entry) in listing.Files)
        {
            if (!entry.Executable || !entry.IsFile)
            {
                continue;
            }

            // Names that were rejected during install are rejected again here in the same way, so
            // no mode is ever set outside the root.
            if (!SafeRelativePath.TryCreate(name, out var relative, out _))
            {
                continue;
            }

            var path = relative.Resolve(runtimeRoot);
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                // The result is 0755, so owner, group and others can read and execute, and only
                // the owner can write.
                File.SetUnixFileMode(
                    path,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                    UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }
            catch (IOException ex)
            {
                JavaLog.ChmodFailed(_logger, path, ex.Message);
            }
        }
    }

    private static bool DigestMatches(string json, string expectedSha1)
    {
        var actual = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(json)));
        return string.Equals(actual, expectedSha1, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Java runtime lifecycle. Every message carries its component and path where
/// one exists, so a person reading the log can see exactly which Java was in
/// play.
/// </summary>
internal static partial class JavaLog
{
    [LoggerMessage(
        EventId = 3401,
        Level = LogLevel.Debug,
        Message = "Java runtime {Component} is already installed at {Path}")]
    public static partial void AlreadyInstalled(ILogger logger, string component, string path);

    [LoggerMessage(
        EventId = 3402,
        Level = LogLevel.Information,
        Message = "Installing Java runtime {Component} for {Platform} (expecting major version {Major})")]
    public static partial void Installing(ILogger logger, string component, string platform, int major);

    [LoggerMessage(
        EventId = 3403,
        Level = LogLevel.Information,
        Message = "Java runtime listing: {Files} file(s), {Bytes} bytes, {Links} link(s), {Rejected} rejected")]
    public static partial void Planned(ILogger logger, int files, long bytes, int links, int rejected);

    [LoggerMessage(
        EventId = 3404,
        Level = LogLevel.Information,
        Message = "Java runtime {Component} {Version} installed at {Path}")]
    public static partial void Installed(ILogger logger, string component, string version, string path);

    [LoggerMessage(
        EventId = 3405,
        Level = LogLevel.Error,
        Message = "Refused Java runtime entry {Path}: {Reason}")]
    public static partial void EntryRejected(ILogger logger, string path, string reason);

    [LoggerMessage(
        EventId = 3406,
        Level = LogLevel.Warning,
        Message = "Could not create symlink {Path}: {Reason}")]
    public static partial void LinkFailed(ILogger logger, string path, string reason);

    [LoggerMessage(
        EventId = 3407,
        Level = LogLevel.Warning,
        Message = "Could not mark {Path} executable: {Reason}")]
    public static partial void ChmodFailed(ILogger logger, string path, string reason);

    [LoggerMessage(
        EventId = 3408,
        Level = LogLevel.Warning,
        Message = "Could not inspect Java at {Path}: {Reason}")]
    public static partial void InspectFailed(ILogger logger, string path, string reason);
}
