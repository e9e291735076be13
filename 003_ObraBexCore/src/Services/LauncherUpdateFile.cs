using System.Text.Json;
using ObraBex.Core.IO;

namespace ObraBex.Core.Services;

/// <summary>The platform-specific launcher archive to download, described in the same
/// <c>zalmerex-manifest.json</c> as everything else so the existing hash check covers it too.</summary>
public sealed record LauncherUpdateFile(string Name, Uri Url, FileHash Hash, long SizeInBytes);
