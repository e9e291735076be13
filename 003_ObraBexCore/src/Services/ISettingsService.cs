/*
 * Declares the saved-settings store: the current settings, and load, save and reset, each
 * returning the settings that result.
 */
using ObraBex.Core.Models;

namespace ObraBex.Core.Services;

/// <summary>The player's saved settings.</summary>
public interface ISettingsService
{
    LauncherSettings Current { get; }

    Task<LauncherSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task<LauncherSettings> SaveAsync(LauncherSettings settings, CancellationToken cancellationToken = default);

    Task<LauncherSettings> ResetAsync(CancellationToken cancellationToken = default);
}
