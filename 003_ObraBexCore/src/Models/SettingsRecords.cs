namespace ObraBex.Core.Models;

/// <summary>Launcher-wide preferences.</summary>
/// <param name="SelectedAccount">The UUID of the account last chosen, or null.</param>
/// <param name="WindowBehaviour">What the launcher window does once the game starts.</param>
/// <param name="Language">The interface language, e.g. <c>en-US</c>.</param>
public sealed record GeneralSettings(
    string? SelectedAccount,
    LauncherWindowBehaviour WindowBehaviour,
    string Language);

/// <summary>Which Java runs the game.</summary>
/// <param name="UseManagedRuntime">True to use the Mojang runtime the launcher installs.</param>
/// <param name="CustomJavaPath">The Java executable used when the managed runtime is off.</param>
public sealed record JavaSettings(bool UseManagedRuntime, string? CustomJavaPath);

/// <summary>The game's heap range, in megabytes.</summary>
public sealed record MemorySettings(int MinimumMegabytes, int MaximumMegabytes);

/// <summary>The game window.</summary>
public sealed record VideoSettings(int Width, int Height, bool Fullscreen);
