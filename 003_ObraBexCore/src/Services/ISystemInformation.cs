namespace ObraBex.Core.Services;

/// <summary>Facts about this machine.</summary>
public interface ISystemInformation
{
    /// <summary>Total physical memory, or 0 when it cannot be read.</summary>
    int TotalPhysicalMemoryMegabytes { get; }
}
