using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

/// <summary>Picks the first address of one address family out of a server's address list.</summary>
public static class VirtualizorAddresses
{
    /// <summary>First IPv4 address in panel order, or null when there is none.</summary>
    public static string? FirstIpv4(IEnumerable<string> addresses) =>
        First(addresses, AddressFamily.InterNetwork);

    /// <summary>First IPv6 address in panel order, or null when there is none.</summary>
    public static string? FirstIpv6(IEnumerable<string> addresses) =>
        First(addresses, AddressFamily.InterNetworkV6);

    /// <summary>
    /// Entries that do not parse are skipped. IPAddress.TryParse also accepts short forms, so "1"
    /// counts as IPv4 0.0.0.1.
    /// </summary>
    private static string? First(IEnumerable<string> addresses, AddressFamily family) =>
        addresses.FirstOrDefault(text => IPAddress.TryParse(text, out var address) && address.AddressFamily == family);
}
