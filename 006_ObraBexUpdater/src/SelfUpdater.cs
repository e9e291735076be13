using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using ObraBex.Core.Services;

namespace ObraBex.Updater;

/// <summary>
/// Swaps the staged launcher in, starts it and only then accepts the new version. If it does
/// not announce itself as healthy within <see cref="HealthTimeout"/>, or dies, the previous files
/// are restored and the version is parked until the next release rather than retried on every start.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SelfUpdater
{
    /// <summary>
    /// Each constant below is read back by TryParsePostUpdate. Renaming one changes what the new
    /// version accepts.
    /// </summary>
    public const string HealthArgument = "--update-health";
    public const string OldProcessArgument = "--update-old-pid";
    public const string PreviousVersionArgument = "--updated-from";
    /// <summary>
    /// Suffixes go after the full file name, as in ObraBex.exe.new. RemoveUpdaterFiles deletes
    /// every top-level install file ending in any of them, whatever the file's name.
    /// </summary>
    public const string NewSuffix = ".new";
    public const string OldSuffix = ".old";
    public const string FailedSuffix = ".failed";

    private readonly ILauncherUpdateService _updates;
    private readonly ILogger<SelfUpdater> _logger;

    public TimeSpan HealthTimeout { get; init; } = TimeSpan.FromSeconds(90);

    public SelfUpdater(ILauncherUpdateService updates, ILogger<SelfUpdater> logger)
    {
        ArgumentNullException.ThrowIfNull(updates);
        ArgumentNullException.ThrowIfNull(logger);
        _updates = updates;
        _logger = logger;
    }

    /// <summary>
    /// The staged files are swapped in and the new version is started. <see cref="UpdateApplyResult.Healthy"/>
    /// means the caller should exit; a rolled back result means the previous version should keep running.
    /// </summary>
    public async Task<UpdateApplyResult> ApplyAsync(
        StagedUpdate staged,
        string installDirectory,
        Action releaseSingleInstance,
        Action reclaimSingleInstance,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(staged);
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);
        ArgumentNullException.ThrowIfNull(releaseSingleInstance);
        ArgumentNullException.ThrowIfNull(reclaimSingleInstance);

        var version = staged.Update.Version.ToString();
        // This is the swap order, with ObraBex.exe last. The same list drives every cleanup, so a
        // name that was never copied is simply skipped by DeleteIfPresent.
        var names = OrderForSwap(staged.Update.Files.Select(f => f.Name));

        // Step 1 - copy every new file in under a sibling name. Verified as it is copied so a
        // half-written file is caught now instead of after the swap. A failure here has touched
        // nothing in the install; only the copies in progress are cleaned up.
        try
        {
            await PrepareAsync(staged, installDirectory, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // This runs over all names, including ones the copy never reached; missing files are
            // ignored.
            RemoveLeftovers(installDirectory, names, NewSuffix);
            SelfUpdateLog.PrepareFailed(_logger, version, exception.Message);
            return UpdateApplyResult.RolledBack($"The update to {version} could not be prepared: {exception.Message}");
        }

        // Step 2 - the renames. Leaves the install half upgraded whichever way it fails, so this
        // step is rolled back inside Swap itself.
        List<string> swapped;
        try
        {
            swapped = Swap(installDirectory, names);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Swap has already moved back the names it reached, so this only removes the copies of
            // names it never reached.
            RemoveLeftovers(installDirectory, names, NewSuffix);
            SelfUpdateLog.SwapFailed(_logger, version, exception.Message);
            return UpdateApplyResult.RolledBack($"The update to {version} could not be installed: {exception.Message}");
        }

        // A fresh GUID for each attempt keeps an event from an earlier attempt from counting. The
        // prefix must match the one TryParsePostUpdate checks.
        var eventName = $"Local\\ObraBex.UpdateHealthy.{Guid.NewGuid():N}";
        // The event is created before the new process starts, so its OpenExisting finds it. Manual
        // reset keeps it set once signalled, which the polling in WaitForHealthAsync relies on.
        var healthy = new EventWaitHandle(false, EventResetMode.ManualReset, eventName);
        try
        {
            // The new version must not find this process holding the single instance, or it
            // would treat itself as a duplicate and exit.
            releaseSingleInstance();

            Process? started = null;
            string? failure;
            try
            {
                // The value of _updates.CurrentVersion goes to the new process as the version it
                // was updated from.
                started = StartNewVersion(installDirectory, eventName, _updates.CurrentVersion.ToString());
                failure = await WaitForHealthAsync(healthy, started, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
            {
                // started is still null when Process.Start threw, and StopQuietly accepts null.
                failure = $"it could not be started ({exception.Message})";
            }

            if (failure is null)
            {
                // Disposing only releases this process's handle; the new version keeps running.
                started?.Dispose();
                SelfUpdateLog.Healthy(_logger, version);
                return UpdateApplyResult.Healthy;
            }

            SelfUpdateLog.RollingBack(_logger, version, failure);
            // The failed version is stopped before Rollback so it no longer has the files open
            // while they are moved.
            StopQuietly(started);
            // swapped holds every name here, since Swap only returns once all renames have
            // succeeded.
            Rollback(installDirectory, swapped);

            // Taken back only once the failed version is stopped and the files are restored.
            reclaimSingleInstance();

            // Parked so the same version is not offered again.
            await _updates.MarkFailedAsync(staged.Update.Version, cancellationToken).ConfigureAwait(false);
            _updates.DiscardStaged();

            return UpdateApplyResult.RolledBack(
                $"Launcher {version} did not start correctly ({failure}), so you are still on {_updates.CurrentVersion}. It will not be offered again.");
        }
        finally
        {
            // This is also reached when cancellation propagates out of the wait.
            healthy.Dispose();
        }
    }

    /// <summary>
    /// Copies each new file beside its live one under <see cref="NewSuffix"/> and verifies the copy.
    /// </summary>
    internal static async Task PrepareAsync(StagedUpdate staged, string installDirectory, CancellationToken cancellationToken)
    {
        foreach (var file in staged.Update.Files)
        {
            var source = Path.Combine(staged.Directory, file.Name);
            var beside = Path.Combine(installDirectory, file.Name + NewSuffix);
            // overwrite replaces a copy left by an earlier attempt.
            File.Copy(source, beside, overwrite: true);

            if (!await LauncherUpdateService.MatchesAsync(beside, file, cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException($"{file.Name} did not verify after copying");
            }
        }
    }

    /// <summary>
    /// Puts each live file aside and its copy in place. On failure whatever was swapped so far
    /// is rolled back before the exception is rethrown.
    /// </summary>
    internal static List<string> Swap(string installDirectory, IReadOnlyList<string> names)
    {
        // Clear out whatever the last attempt left behind.
        foreach (var name in names)
        {
            // File.Move below does not overwrite, so a leftover .old would make the first rename
            // throw.
            DeleteIfPresent(Path.Combine(installDirectory, name + OldSuffix));
            DeleteIfPresent(Path.Combine(installDirectory, name + FailedSuffix));
        }

        // Check every copy is there before any rename, so one missing file means nothing changed.
        foreach (var name in names)
        {
            var copy = Path.Combine(installDirectory, name + NewSuffix);
            // FileNotFoundException is an IOException, so ApplyAsync handles it like a failed
            // rename, before anything has been moved.
            if (!File.Exists(copy))
            {
                throw new FileNotFoundException($"The update file {name}{NewSuffix} is missing.", copy);
            }
        }

        var swapped = new List<string>();
        try
        {
            foreach (var name in names)
            {
                var live = Path.Combine(installDirectory, name);

                // A file that is new in this release has no live version and so no .old; Rollback
                // then only moves it aside.
                if (File.Exists(live))
                {
                    File.Move(live, live + OldSuffix);
                }

                // The name is added before the copy is moved in. If that move fails, the live file
                // is already aside as .old and Rollback must still restore it; the missing live
                // file is skipped by MoveWithRetry.
                swapped.Add(name);
                File.Move(live + NewSuffix, live);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only the names reached so far are undone; the rest still have their untouched live
            // files.
            Rollback(installDirectory, swapped);
            throw;
        }

        return swapped;
    }

    /// <summary>
    /// Works back across the same names: the new file is moved aside as failed and, where an
    /// old copy was put aside, it goes back into place.
    /// </summary>
    internal static void Rollback(string installDirectory, IReadOnlyList<string> swapped)
    {
        foreach (var name in swapped)
        {
            var live = Path.Combine(installDirectory, name);
            var old = live + OldSuffix;

            // The file did not exist before the update, so there is nothing to restore.
            if (!File.Exists(old))
            {
                MoveWithRetry(live, live + FailedSuffix);
                continue;
            }

            // The order matters: the live file must be out of the way before .old takes its name.
            MoveWithRetry(live, live + FailedSuffix);
            MoveWithRetry(old, live);
        }
    }

    /// <summary>
    /// The entry binary is swapped last; the other files keep their manifest order.
    /// </summary>
    private static List<string> OrderForSwap(IEnumerable<string> names) =>
        names.OrderBy(n => string.Equals(n, "ObraBex.exe", StringComparison.OrdinalIgnoreCase) ? 1 : 0).ToList();

    private static Process StartNewVersion(string installDirectory, string eventName, string previousVersion)
    {
        var start = new ProcessStartInfo
        {
            FileName = Path.Combine(installDirectory, "ObraBex.exe"),
            WorkingDirectory = installDirectory,
            UseShellExecute = false,
            ArgumentList = { HealthArgument, eventName, OldProcessArgument },
        };
        // The arguments go out as pairs: --update-health with the event, --update-old-pid with
        // this process id, and --updated-from with the version. ArgumentList passes each entry as
        // a separate argument.
        start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        start.ArgumentList.Add(PreviousVersionArgument);
        start.ArgumentList.Add(previousVersion);

        // A null result becomes an InvalidOperationException, which ApplyAsync reports as a failed
        // start.
        return Process.Start(start) ?? throw new InvalidOperationException("the process did not start");
    }

    private async Task<string?> WaitForHealthAsync(EventWaitHandle healthy, Process started, CancellationToken cancellationToken)
    {
        // The check is polled every 250 ms, so the default 90 seconds allows about 360 checks.
        var deadline = DateTime.UtcNow + HealthTimeout;
        while (DateTime.UtcNow < deadline)
        {
            // This is checked before HasExited, so a version that signalled and then exited still
            // counts as healthy.
            if (healthy.WaitOne(0)) return null;

            if (started.HasExited)
            {
                return $"it exited with code {started.ExitCode.ToString(CultureInfo.InvariantCulture)} before starting up";
            }

            // Cancellation throws out of here rather than returning a failure.
            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
        }

        return $"it did not report that it was running within {HealthTimeout.TotalSeconds.ToString(CultureInfo.InvariantCulture)} seconds";
    }

    private void StopQuietly(Process? process)
    {
        if (process is null) return;
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(milliseconds: 10_000);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            SelfUpdateLog.StopFailed(_logger, exception.Message);
        }
        finally
        {
            // The process is disposed in every case, including when stopping it failed.
            process.Dispose();
        }
    }

    /// <summary>
    /// Reads the arguments the swapping version passes. `false` for anything that is not one.
    /// </summary>
    public static bool TryParsePostUpdate(IReadOnlyList<string> args, [NotNullWhen(true)] out PostUpdateStart? start)
    {
        ArgumentNullException.ThrowIfNull(args);
        start = null;

        var eventName = ValueAfter(args, HealthArgument);
        var old = ValueAfter(args, OldProcessArgument);
        var previous = ValueAfter(args, PreviousVersionArgument);

        // Only the prefix ApplyAsync builds is accepted. int.TryParse returns false for a missing
        // pid, and NumberStyles.None takes digits only, so "-5" or " 12" fail.
        if (eventName is null || !eventName.StartsWith("Local\\ObraBex.UpdateHealthy.", StringComparison.Ordinal)
            || !int.TryParse(old, NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
        {
            return false;
        }

        // A missing --updated-from is not an error; it shows as "unknown".
        start = new PostUpdateStart(eventName, pid, previous ?? "unknown");
        return true;
    }

    /// <summary>
    /// Tells the previous version that this one is up. A failure is only logged: the previous
    /// version treats a missing signal as a failed start.
    /// </summary>
    public void SignalHealthy(PostUpdateStart start)
    {
        ArgumentNullException.ThrowIfNull(start);
        try
        {
            // OpenExisting throws WaitHandleCannotBeOpenedException when no event of that name
            // exists.
            using var handle = EventWaitHandle.OpenExisting(start.HealthEventName);
            handle.Set();
            SelfUpdateLog.SignalledHealthy(_logger, start.PreviousVersion);
        }
        catch (Exception exception) when (exception is WaitHandleCannotBeOpenedException or UnauthorizedAccessException)
        {
            SelfUpdateLog.SignalFailed(_logger, exception.Message);
        }
    }

    /// <summary>
    /// Waits on the old process and not for a fixed delay so it proceeds the moment the old version is
    /// out of the way, and gives up after two minutes on a launcher that never exits.
    /// </summary>
    public async Task CleanUpAfterUpdateAsync(PostUpdateStart start, string installDirectory)
    {
        ArgumentNullException.ThrowIfNull(start);

        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which the catch
            // below treats as already exited.
            using var old = Process.GetProcessById(start.OldProcessId);
            // After two minutes WaitForExitAsync throws OperationCanceledException.
            using var wait = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await old.WaitForExitAsync(wait.Token).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            // Already gone - the normal case.
        }
        catch (OperationCanceledException)
        {
            SelfUpdateLog.OldStillRunning(_logger, start.OldProcessId);
            return;
        }

        RemoveUpdaterFiles(installDirectory);
        _updates.DiscardStaged();
    }

    /// <summary>
    /// Removes the files the swap left behind under its suffixes.
    /// </summary>
    public static void RemoveUpdaterFiles(string installDirectory)
    {
        if (!Directory.Exists(installDirectory)) return;
        // Only top-level files are searched; subdirectories are left alone.
        foreach (var path in Directory.EnumerateFiles(installDirectory))
        {
            if (path.EndsWith(OldSuffix, StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(NewSuffix, StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(FailedSuffix, StringComparison.OrdinalIgnoreCase))
            {
                DeleteIfPresent(path);
            }
        }
    }

    private static void RemoveLeftovers(string installDirectory, IEnumerable<string> names, string suffix)
    {
        foreach (var name in names)
        {
            DeleteIfPresent(Path.Combine(installDirectory, name + suffix));
        }
    }

    private static void DeleteIfPresent(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }

    // The files being renamed may still be held briefly by another process, so a failed move
    // is retried a few times.
    private static void MoveWithRetry(string from, string to)
    {
        // A missing source is not an error. Rollback relies on this for a live file that was never
        // moved in.
        if (!File.Exists(from)) return;
        // This allows up to 20 attempts with 19 pauses of 250 ms, about 4.75 seconds, and the
        // twentieth IOException propagates. Other exceptions are not retried.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // The target is cleared first, since File.Move does not overwrite it.
                DeleteIfPresent(to);
                File.Move(from, to);
                return;
            }
            catch (IOException) when (attempt < 20)
            {
                Thread.Sleep(250);
            }
        }
    }

    private static string? ValueAfter(IReadOnlyList<string> args, string name)
    {
        // The loop stops one short of the end, so a name given last with no value after it yields
        // null. The first match wins.
        for (var i = 0; i < args.Count - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.Ordinal)) return args[i + 1];
        }
        return null;
    }
}

internal static partial class SelfUpdateLog
{
    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Launcher {Version} is running and healthy; handing over",
        EventId = 6101)]
    public static partial void Healthy(ILogger logger, string version);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "Launcher {Version} failed ({Reason}); rolling back",
        EventId = 6102)]
    public static partial void RollingBack(ILogger logger, string version, string reason);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "Could not prepare launcher {Version}: {Reason}",
        EventId = 6103)]
    public static partial void PrepareFailed(ILogger logger, string version, string reason);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "Could not swap in launcher {Version}: {Reason}",
        EventId = 6104)]
    public static partial void SwapFailed(ILogger logger, string version, string reason);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Could not stop the failed launcher process: {Reason}",
        EventId = 6105)]
    public static partial void StopFailed(ILogger logger, string reason);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Updated from {PreviousVersion}; told the previous launcher we are up",
        EventId = 6106)]
    public static partial void SignalledHealthy(ILogger logger, string previousVersion);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Could not signal the previous launcher: {Reason}",
        EventId = 6107)]
    public static partial void SignalFailed(ILogger logger, string reason);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Previous launcher (pid {Pid}) is still running; leaving its files for next start",
        EventId = 6108)]
    public static partial void OldStillRunning(ILogger logger, int pid);
}
