/*
 * Loads and saves the launcher settings file, settings.json, in the configured config directory.
 * Load and save both run the memory settings through WithValidatedMemory against the machine's
 * physical memory and log any adjustment. The result is cached in the field behind Current. Saves
 * are serialized by a semaphore and write a ".tmp" sibling before moving it over the real file.
 * SettingsChanged is raised only after the lock is released, and reset is a save of the defaults.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ObraBex.Core.IO;
using ObraBex.Core.Models;
using ObraBex.Core.Services;

namespace ObraBex.Infrastructure.Configuration;

/// <summary>
/// Persists launcher settings as JSON with atomic full-snapshot writes.
///
/// The file is the whole user configuration, and every save writes a temporary
/// file before moving it into place, so a crash can never leave a half-written
/// file behind. Unknown properties deserialize to nothing and are dropped on
/// the next save instead of failing the load.
///
/// An unreadable file falls back to defaults rather than failing startup: a
/// settings file the user can always regenerate is not worth refusing to
/// launch over. Every fallback is logged, so the cause stays diagnosable.
/// </summary>
public sealed class SettingsService : ISettingsService, IDisposable
{
	private readonly LauncherPaths _paths;

	private readonly ISystemInformation _system;

	private readonly ILogger<SettingsService> _logger;
	/// <summary>
	/// Only saves take this lock, and it is held just for the file write and the cache update, so
	/// concurrent saves never write the same temporary file at once; loads do not wait on it.
	/// </summary>
	private readonly SemaphoreSlim _writeLock = new(1, 1);

	/// <summary>
	/// Starts at defaults so Current is never null before LoadAsync has run.
	/// </summary>
	private LauncherSettings _current = LauncherSettings.CreateDefault();

	public SettingsService(LauncherPaths paths, ISystemInformation system, ILogger<SettingsService> logger)
	{
		ArgumentNullException.ThrowIfNull(paths);
		ArgumentNullException.ThrowIfNull(system);
		ArgumentNullException.ThrowIfNull(logger);

		_paths = paths;
		_system = system;
		_logger = logger;
	}

	public LauncherSettings Current => _current;

	public event EventHandler<LauncherSettings>? SettingsChanged;

	private string SettingsFilePath => Path.Combine(_paths.Config, "settings.json");

	public async Task<LauncherSettings> LoadAsync(CancellationToken cancellationToken = default)
	{
		// A memory adjustment made on load lives only in the cached settings; the file keeps its
		// old values until the next save.
		var (settings, adjustment) = (await ReadOrDefaultAsync(cancellationToken).ConfigureAwait(false))
			.WithValidatedMemory(_system.TotalPhysicalMemoryMegabytes);

		if (adjustment is not null)
		{
			SettingsLog.AdjustedMemory(_logger, "load", adjustment);
		}

		_current = settings;
		return _current;
	}

	private async Task<LauncherSettings> ReadOrDefaultAsync(CancellationToken cancellationToken)
	{
		var path = SettingsFilePath;

		// A missing file is the normal first-run case, so it is logged at Information level, not
		// as a warning.
		if (!File.Exists(path))
		{
			SettingsLog.NoSettingsFile(_logger, path);
			return LauncherSettings.CreateDefault();
		}

		// Only JSON, I/O and access errors fall back to defaults; cancellation and any other
		// exception propagate to the caller.
		try
		{
			await using var stream = File.OpenRead(path);

			var settings = await JsonSerializer
				.DeserializeAsync(stream, SettingsJsonContext.Default.LauncherSettings, cancellationToken)
				.ConfigureAwait(false);

			// The deserializer yields null when the file's JSON is the literal null.
			if (settings is null)
			{
				SettingsLog.EmptySettingsFile(_logger, path);
				return LauncherSettings.CreateDefault();
			}

			return settings;
		}
		catch (JsonException exception)
		{
			SettingsLog.UnreadableSettingsFile(_logger, path, exception);
			return LauncherSettings.CreateDefault();
		}
		catch (IOException exception)
		{
			SettingsLog.UnreadableSettingsFile(_logger, path, exception);
			return LauncherSettings.CreateDefault();
		}
		catch (UnauthorizedAccessException exception)
		{
			SettingsLog.UnreadableSettingsFile(_logger, path, exception);
			return LauncherSettings.CreateDefault();
		}
	}

	public async Task<LauncherSettings> SaveAsync(LauncherSettings settings, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(settings);

		// Validation runs before the lock is taken, so the memory check never holds up another
		// save.
		var (validated, adjustment) = settings.WithValidatedMemory(_system.TotalPhysicalMemoryMegabytes);

		if (adjustment is not null)
		{
			SettingsLog.AdjustedMemory(_logger, "save", adjustment);
		}

		await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);

		try
		{
			Directory.CreateDirectory(_paths.Config);

			var path = SettingsFilePath;
			var temporary = path + ".tmp";

			// The inner block disposes the stream before the replace step, so the temporary file
			// is closed when it is moved.
			await using (var stream = File.Create(temporary))
			{
				await JsonSerializer
					.SerializeAsync(stream, validated, SettingsJsonContext.Default.LauncherSettings, cancellationToken)
					.ConfigureAwait(false);
			}

			ReplaceAtomically(temporary, path);
			// The cache changes only after the file is in place; if writing or replacing throws,
			// Current keeps the previous settings.
			_current = validated;

			SettingsLog.Saved(_logger, path);
		}
		finally
		{
			_writeLock.Release();
		}

		// Raised outside the lock, so a handler that saves again does not wait on the lock this
		// call still holds.
		SettingsChanged?.Invoke(this, validated);
		return validated;
	}

	private static void ReplaceAtomically(string temporaryPath, string destinationPath)
	{
		// File.Replace needs an existing destination, so the first save uses Move instead; with
		// overwrite false, Move throws if a file appears at the path in between.
		if (File.Exists(destinationPath))
		{
			File.Replace(temporaryPath, destinationPath, destinationBackupFileName: null);
		}
		else
		{
			File.Move(temporaryPath, destinationPath, overwrite: false);
		}
	}

	public Task<LauncherSettings> ResetAsync(CancellationToken cancellationToken = default)
	{
		SettingsLog.Resetting(_logger);
		// Going through SaveAsync gives the defaults the same memory validation, locking, logging
		// and change event as any other save.
		return SaveAsync(LauncherSettings.CreateDefault(), cancellationToken);
	}

	public void Dispose()
	{
		_writeLock.Dispose();
	}
}

internal static partial class SettingsLog
{
	/// <summary>
	/// Event IDs for this service run from 1301 to 1306, one per message.
	/// </summary>
	[LoggerMessage(EventId = 1301, EventName = nameof(AdjustedMemory), Level = LogLevel.Information, Message = "Adjusted memory settings on {Phase}: {Reason}")]
	public static partial void AdjustedMemory(ILogger logger, string phase, string reason);

	[LoggerMessage(EventId = 1302, EventName = nameof(NoSettingsFile), Level = LogLevel.Information, Message = "No settings file at {Path}; using defaults")]
	public static partial void NoSettingsFile(ILogger logger, string path);

	[LoggerMessage(EventId = 1303, EventName = nameof(EmptySettingsFile), Level = LogLevel.Warning, Message = "Settings file {Path} was empty; using defaults")]
	public static partial void EmptySettingsFile(ILogger logger, string path);

	[LoggerMessage(EventId = 1304, EventName = nameof(UnreadableSettingsFile), Level = LogLevel.Warning, Message = "Could not read settings file {Path}; using defaults")]
	public static partial void UnreadableSettingsFile(ILogger logger, string path, Exception exception);

	[LoggerMessage(EventId = 1305, EventName = nameof(Saved), Level = LogLevel.Information, Message = "Saved settings to {Path}")]
	public static partial void Saved(ILogger logger, string path);

	[LoggerMessage(EventId = 1306, EventName = nameof(Resetting), Level = LogLevel.Information, Message = "Resetting settings to defaults")]
	public static partial void Resetting(ILogger logger);
}
