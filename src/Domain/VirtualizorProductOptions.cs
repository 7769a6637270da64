/*
 * Reads a product's node id and IPv4 count from a string dictionary. It returns null when any
 * value that is present is malformed.
 */
namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

public sealed record VirtualizorProductOptions(int? NodeId, int Ipv4Count)
{
    public const string ServerIdKey = "serverId";
    public const string Ipv4Key = "ipv4";
    public const int MaxIpv4 = 16;
    public const int DefaultIpv4 = 1;

    public static VirtualizorProductOptions? TryRead(IReadOnlyDictionary<string, string>? options)
    {
        int? node = null;
        var ipv4 = DefaultIpv4;
        // When the dictionary or a key is missing, the result falls back to no node and one IPv4
        // address.
        if (options is null)
        {
            return new VirtualizorProductOptions(node, ipv4);
        }

        if (options.TryGetValue(ServerIdKey, out var serverId))
        {
            // A serverId that is present must be a non-negative id, and "0" is accepted.
            if (!VirtualizorIds.TryParseNonNegative(serverId, out var parsed))
            {
                return null;
            }

            node = parsed;
        }

        if (options.TryGetValue(Ipv4Key, out var count))
        {
            // Counts from 0 to 16 pass; "17" or "-1" make the whole read return null.
            if (!VirtualizorIds.TryParseNonNegative(count, out var parsed) || parsed > MaxIpv4)
            {
                return null;
            }

            ipv4 = parsed;
        }

        return new VirtualizorProductOptions(node, ipv4);
    }
}
