using System.Net.Sockets;

namespace ObraBex.Infrastructure.Net;

/// <summary>
/// How the deployer should respond when a manifest-file download fails.
/// </summary>
/// <remarks>
/// This describes only the two retry budgets below. What to do about a given
/// failure, and what message to show, remains the deployer's decision, so this
/// enum is deliberately free of presentation concerns.
/// </remarks>
internal enum DownloadFailureKind
{
    /// <summary>An HTTP failure worth retrying.</summary>
    Transient,

    /// <summary>
    /// A network problem worth retrying, but tracked separately from
    /// <see cref="Transient"/> so a flaky link cannot exhaust the HTTP budget.
    /// </summary>
    Connectivity,

    /// <summary>
    /// The file could be fetched but failed its size or hash check. Retrying
    /// against the same authoritative source reproduces the failure.
    /// </summary>
    Verification,

    /// <summary>A failure that will not be fixed by retrying.</summary>
    Permanent,

    /// <summary>The destination volume is out of space; no source will fix this.</summary>
    DiskFull,
}
