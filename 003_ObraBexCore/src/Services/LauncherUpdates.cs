namespace ObraBex.Core.Services;

/// <summary>A verified launcher release offered by the update feed.</summary>
public sealed record LauncherUpdateInfo(
    SemanticVersion Version,
    IReadOnlyList<LauncherUpdateFile> Files,
    string? ReleaseNotes,
    DateTimeOffset PublishedUtc);

/// <summary>A release downloaded, verified and waiting in <paramref name="Directory"/>.</summary>
public sealed record StagedUpdate(LauncherUpdateInfo Update, string Directory);
