/*
 * Checks every outgoing URL against a fixed set of hosts taken from configuration. A URL passes
 * only if it is absolute, uses https, and names a host in that set.
 */
using ObraBex.Core.Security;

namespace ObraBex.Infrastructure.Net;

/// <summary>
/// Allows https URLs on the hosts named by the setting <c>Network:AllowedHosts</c>, and nothing else.
/// </summary>
public sealed class UrlAllowList : IUrlAllowList
{
    private readonly HashSet<string> _hosts;

    public UrlAllowList(IEnumerable<string> allowedHosts)
    {
        ArgumentNullException.ThrowIfNull(allowedHosts);
        // Blank entries are dropped and the rest trimmed; matching ignores case, and an empty list
        // makes every URL fail.
        _hosts = new HashSet<string>(
            allowedHosts.Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h.Trim()),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public void EnsureAllowed(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        if (!url.IsAbsoluteUri || !string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The launcher only fetches over https, and refused {url}.");
        }

        // IdnHost gives the ASCII punycode form of the host, so a non-ASCII host matches only an
        // entry written in that form. Port, path and query are not checked.
        if (!_hosts.Contains(url.IdnHost))
        {
            throw new InvalidOperationException(
                $"The launcher is not allowed to contact {url.Host}. Add it to Network:AllowedHosts if it is trusted.");
        }
    }
}
