using ObraBex.Core.Services;

namespace ObraBex.Infrastructure.Platform;

/// <summary>What this machine has, as the runtime reports it.</summary>
public sealed class SystemInformation : ISystemInformation
{
    /// <inheritdoc />
    public int TotalPhysicalMemoryMegabytes =>
        (int)Math.Min(int.MaxValue, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
}
