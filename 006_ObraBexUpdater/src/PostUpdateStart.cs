using System.Diagnostics.CodeAnalysis;

namespace ObraBex.Updater;

/// <summary>What the previous version passed on the command line to signal it is healthy.</summary>
public sealed record PostUpdateStart(
    string HealthEventName,
    int OldProcessId,
    string PreviousVersion);
