using System.Net;
using System.Net.Sockets;

namespace LorbeZo.Local.Core.Sources;

/// <summary>
/// Which web addresses a source link may open: public https pages only. Never this computer,
/// the local network or a link-local address, neither by name nor by what the name resolves to,
/// so a link cannot reach the local API or a device on the office network.
/// </summary>
public sealed class UrlGuard(Func<string, CancellationToken, Task<IPAddress[]>>? resolve = null)
{
    /// <summary>
    /// A resolver can be passed in; otherwise the system DNS is used.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<IPAddress[]>> _resolve =
        resolve ?? ((host, cancellationToken) => Dns.GetHostAddressesAsync(host, cancellationToken));

    /// <summary>The address as an https URL of an allowed form, or <c>null</c>.</summary>
    public static Uri? Parse(string url) =>
        Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) && IsAllowedForm(uri) ? uri : null;

    /// <summary>
    /// https, no user name or password, not a local name (localhost, *.localhost, *.local,
    /// *.internal) and, when the host is an IP address, a public one.
    /// </summary>
    public static bool IsAllowedForm(Uri uri)
    {
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0)
            return false;
        // IdnHost gives the ASCII form of the name. The trailing dot is trimmed, so "localhost."
        // and "printer.local." are caught as well.
        var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        if (host.Length == 0 || host == "localhost"
            || host.EndsWith(".localhost", StringComparison.Ordinal)
            || host.EndsWith(".local", StringComparison.Ordinal)
            || host.EndsWith(".internal", StringComparison.Ordinal))
            return false;
        // A literal IP is judged here. A name passes here and is judged by what it resolves to in
        // IsAllowedAsync.
        return !IPAddress.TryParse(uri.DnsSafeHost, out var literal) || IsPublic(literal);
    }

    /// <summary>The form is allowed and every address the host resolves to is public.</summary>
    public async Task<bool> IsAllowedAsync(Uri uri, CancellationToken cancellationToken)
    {
        if (!IsAllowedForm(uri)) return false;
        if (IPAddress.TryParse(uri.DnsSafeHost, out _)) return true;
        IPAddress[] addresses;
        try
        {
            addresses = await _resolve(uri.DnsSafeHost, cancellationToken);
        }
        catch (SocketException)
        {
            // A name that does not resolve cannot be opened either.
            return false;
        }
        // Every resolved address must be public. A name giving one public and one private address
        // is refused, and so is an empty answer.
        return addresses.Length > 0 && addresses.All(IsPublic);
    }

    private static bool IsPublic(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return false;
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            // The masks cover ranges: (b[1] & 0xC0) == 64 is 100.64–100.127, (b[1] & 0xF0) == 16
            // is 172.16–172.31, and (b[0] & 0xF0) == 224 is a first byte of 224–239.
            var b = address.GetAddressBytes();
            return !(b[0] == 0
                || b[0] == 10
                || (b[0] == 100 && (b[1] & 0xC0) == 64)
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 172 && (b[1] & 0xF0) == 16)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] & 0xF0) == 224);
        }
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // (b[0] & 0xFE) == 0xFC matches a first byte of both FC and FD. Loopback ::1 was
            // refused above.
            var b = address.GetAddressBytes();
            return !(address.Equals(IPAddress.IPv6Any)
                || (b[0] & 0xFE) == 0xFC
                || address.IsIPv6LinkLocal
                || address.IsIPv6Multicast);
        }
        // Any other address family is never treated as public.
        return false;
    }
}
