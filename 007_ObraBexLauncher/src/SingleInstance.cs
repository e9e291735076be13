using System.Runtime.Versioning;
using ObraBex.Core.Services;
using ObraBex.Updater;

namespace ObraBex.Launcher;

/// <summary>
/// The named mutex that makes one launcher run at a time on Windows. The updater releases it
/// for the new version to start, and takes it back if that version is rolled back.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class SingleInstance
{
    private const string Name = "Local\\ObraBex.SingleInstance";

    private static Mutex? _held;

    /// <summary>Takes the mutex; false when another launcher holds it.</summary>
    public static bool TryAcquire()
    {
        var mutex = new Mutex(false, Name);
        try
        {
            if (mutex.WaitOne(0))
            {
                _held = mutex;
                return true;
            }
        }
        catch (AbandonedMutexException)
        {
            _held = mutex;
            return true;
        }

        mutex.Dispose();
        return false;
    }

    public static void Release()
    {
        _held?.ReleaseMutex();
        _held?.Dispose();
        _held = null;
    }

    public static Task<UpdateApplyResult> ApplyAsync(SelfUpdater updater, StagedUpdate staged, CancellationToken cancellationToken) =>
        updater.ApplyAsync(staged, AppContext.BaseDirectory, Release, () => TryAcquire(), cancellationToken);
}
