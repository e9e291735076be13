using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ObraBex.Core.IO;
using ObraBex.Core.Models;

namespace ObraBex.Core.Services;
/// <summary>What the launcher should say (and how much to show) while it works.</summary>
public sealed record PlayProgress(PlayState State, string Headline, DownloadProgress? Progress = null);

/// <summary>Outcome of a successful check-sync-launch.</summary>
public sealed record PlayResult(IGameProcess Process, string VersionLaunched, int ContentChanges);

/// <summary>Outcome of a manual repair/redownload pass.</summary>
public sealed record RepairResult(int FilesChecked, int FilesReplaced, TimeSpan Duration);
