namespace ObraBex.Core.Security;

/// <summary>Decides which URLs the launcher may fetch metadata from.</summary>
public interface IUrlAllowList
{
    /// <summary>Throws, naming the host, when the URL may not be fetched.</summary>
    void EnsureAllowed(Uri url);
}
