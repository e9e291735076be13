using System.Runtime.Versioning;
using ObraBex.Core.Services;
using ObraBex.Updater;

namespace ObraBex.Launcher;

/// <summary>
/// The named lock that makes one launcher run at a time on Windows. The updater releases it
/// for the new version to start, and takes it back if that version is rolled back. It is a
/// semaphore, not a mutex: after an await the release runs on another thread than the take,
/// and a semaphore, unlike a mutex, may be given back from any thread.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class SingleInstance
{
    private const string Name = "Local\\ObraBex.SingleInstance";

    private static Semaphore? _held;

    /// <summary>Takes the lock; false when another launcher holds it.</summary>
    public static bool TryAcquire()
    {
        var semaphore = new Semaphore(1, 1, Name);
        if (semaphore.WaitOne(0))
        {
            _held = semaphore;
            return true;
        }

        semaphore.Dispose();
        return false;
    }

    public static void Release()
    {
        _held?.Release();
        _held?.Dispose();
        _held = null;
    }

    public static Task<UpdateApplyResult> ApplyAsync(SelfUpdater updater, StagedUpdate staged, CancellationToken cancellationToken) =>
        updater.ApplyAsync(staged, AppContext.BaseDirectory, Release, () => TryAcquire(), cancellationToken);
}
