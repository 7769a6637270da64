using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure;

/// <summary>Turns decoded Virtualizor replies into panel models.</summary>
internal static class VirtualizorWireMapper
{
    /// <summary>Key/value rows of a reply member, whether PHP emitted them as an object or an array.</summary>
    public static IEnumerable<KeyValuePair<string, JsonElement>> Rows(JsonElement parent, string name)
    {
        // A parent that is not an object, or lacks the member, yields no rows rather than failing,
        // so callers can chain lookups on partial replies.
        if (parent.ValueKind != JsonValueKind.Object
            || !parent.TryGetProperty(name, out var member))
        {
            return [];
        }

        // An object gives its property names as keys, and an array gives its index as a numeral
        // ("0", "1", …), so both shapes read alike. A null, string or other scalar member yields
        // no rows.
        return member.ValueKind switch
        {
            JsonValueKind.Object => member.EnumerateObject()
                .Select(member => KeyValuePair.Create(member.Name, member.Value)),
            JsonValueKind.Array => member.EnumerateArray()
                .Select((row, index) => KeyValuePair.Create(
                    index.ToString(CultureInfo.InvariantCulture), row)),
            _ => [],
        };
    }

    /// <summary>Integer, whether un-encoded by the wire decoder or still a quoted numeral.</summary>
    public static long? Long(JsonElement parent, string name)
    {
        // A missing member and a non-object parent both read as absent, the same as a value that
        // cannot be read.
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var member))
        {
            return null;
        }

        // A quoted numeral is parsed only after IsInteger accepts it, so this parse cannot throw.
        // A JSON number that TryGetInt64 cannot read, or any other kind, gives null: "12" or 12
        // gives 12, "12a" gives null.
        return member.ValueKind switch
        {
            JsonValueKind.String when member.GetString() is { } text && IsInteger(text) =>
                long.Parse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture),
            JsonValueKind.Number when member.TryGetInt64(out var number) => number,
            _ => null,
        };
    }

    /// <summary>Identifier the panel can hold; blank, zero, negative and out-of-range are missing.</summary>
    public static int? Id(JsonElement parent, string name) => Long(parent, name) is > 0 and <= int.MaxValue
        ? (int)Long(parent, name)!.Value
        : null;

    /// <summary>Human-facing text, trimmed by the caller.</summary>
    public static string? Text(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object
        && parent.TryGetProperty(name, out var member)
        && member.ValueKind == JsonValueKind.String
        ? member.GetString()
        : null;

    /// <summary>The Power word of the queried server's status block.</summary>
    public static long? PowerWord(JsonElement root, int id) =>
        root.TryGetProperty("status", out var status)
            ? Long(status, VirtualizorIds.Format(id))
            : null;

    /// <summary>Panel verb for the power word; null is anything dangerous that cannot be mapped.</summary>
    public static VirtualizorPowerState? Power(long word) => word switch
    {
        0 => VirtualizorPowerState.Stopped,
        1 => VirtualizorPowerState.Running,
        _ => null,
    };

    /// <summary>The addressed server, or null when the reply is not about it.</summary>
    public static VirtualizorServer? Server(JsonElement root, int id, VirtualizorPowerState power)
    {
        // A reply naming another server, or one without a usable owner, gives null, so it is never
        // taken as this server.
        if (!root.TryGetProperty("vps", out var vps)
            || Id(vps, "vpsid") != id || Id(vps, "uid") is not { } uid)
        {
            return null;
        }

        // Non-string entries are dropped and panel order is kept, because the first address of
        // each family is the one reported.
        var addresses = Rows(vps, "ips")
            .Select(row => row.Value.ValueKind == JsonValueKind.String ? row.Value.GetString() : null)
            .OfType<string>()
            .ToList();

        // A negative or out-of-range serid becomes 0 rather than making the whole server
        // unreadable.
        return new VirtualizorServer(
            id,
            Text(vps, "hostname") ?? string.Empty,
            uid,
            (int)(Long(vps, "serid") is >= 0 and <= int.MaxValue ? Long(vps, "serid")!.Value : 0),
            power,
            VirtualizorAddresses.FirstIpv4(addresses),
            VirtualizorAddresses.FirstIpv6(addresses),
            Long(vps, "ram"),
            Long(vps, "space"));
    }

    /// <summary>Every listed server the reply names, a record without both identifiers skipped.</summary>
    public static List<VirtualizorListedServer> ListedServers(JsonElement root)
    {
        var result = new List<VirtualizorListedServer>();
        foreach (var server in Rows(root, "vs").Select(pair => pair.Value))
        {
            // The hostname must be a string but may be empty, unlike image names below, which must
            // be non-empty.
            if (Id(server, "vpsid") is not { } id
                || Id(server, "uid") is not { } uid
                || Text(server, "hostname") is not { } hostname)
            {
                continue;
            }

            result.Add(new VirtualizorListedServer(id, hostname, uid, Text(server, "ip")));
        }

        return result;
    }

    /// <summary>Every plan the reply names; a record without its identifier is skipped.</summary>
    public static List<VirtualizorPlan> Plans(JsonElement root)
    {
        var result = new List<VirtualizorPlan>();
        foreach (var plan in Rows(root, "plans").Select(pair => pair.Value))
        {
            if (Id(plan, "plid") is not { } id)
            {
                continue;
            }

            // Zero, negative or oversized core counts become null, not 0, so "unknown" stays
            // distinct from a real value.
            var cores = Long(plan, "cores") is > 0 and <= int.MaxValue
                ? (int)Long(plan, "cores")!.Value
                : (int?)null;
            result.Add(new VirtualizorPlan(
                id,
                Text(plan, "plan_name") ?? string.Empty,
                cores,
                Long(plan, "ram"),
                Long(plan, "space")));
        }

        return result;
    }

    /// <summary>Operating systems the panel can name, the first record per identifier kept.</summary>
    public static List<VirtualServerImage> Images(JsonElement root)
    {
        var byCode = new Dictionary<int, VirtualServerImage>();
        foreach (var os in Rows(root, "ostemplates").Select(pair => pair.Value))
        {
            if (Id(os, "osid") is not { } code
                || Text(os, "name") is not { Length: > 0 } name)
            {
                continue;
            }

            // TryAdd keeps the first record for a repeated osid and silently ignores later ones.
            byCode.TryAdd(code, new VirtualServerImage(VirtualizorIds.Format(code), name));
        }

        return [.. byCode.Values];
    }

    /// <summary>Transfer of the addressed server, or null if it is not reported usable.</summary>
    public static VirtualizorBandwidth? Bandwidth(JsonElement root, int id)
    {
        // Usage is keyed by the formatted server id. Both used and limit must be present and
        // non-negative, and a limit of 0 is accepted as is.
        if (root.TryGetProperty("vpsusage", out var usage)
            && usage.ValueKind == JsonValueKind.Object
            && usage.TryGetProperty(VirtualizorIds.Format(id), out var server)
            && Long(server, "used") is >= 0 and { } used
            && Long(server, "limit") is >= 0 and { } limit)
        {
            return new VirtualizorBandwidth(used, limit);
        }

        return null;
    }

    /// <summary>Console details of the addressed server, or null when they are not usable.</summary>
    public static VirtualizorVnc? Vnc(JsonElement root)
    {
        // The port is checked against 1–65535 before the cast, so the int conversion cannot
        // overflow. A hostname that is blank after trimming means no console.
        if (root.TryGetProperty("info", out var info)
            && Text(info, "vnc_hostname")?.Trim() is { Length: > 0 } address
            && Long(info, "port") is >= 1 and <= 65535 and { } port)
        {
            // An empty password becomes null, so callers test only for null.
            var password = Text(info, "password");
            return new VirtualizorVnc(
                address,
                (int)port,
                string.IsNullOrEmpty(password) ? null : password);
        }

        return null;
    }

    /// <summary>Highest activity number in the reply, so "after it" matches what was created.</summary>
    public static long NewestTask(JsonElement root) =>
        Rows(root, "tasks").Select(pair => Long(pair.Value, "actid") ?? 0).DefaultIfEmpty(0).Max();

    /// <summary>Identifier a create replied with, inside its new-server instructions.</summary>
    public static int? CreatedId(JsonElement root) =>
        root.TryGetProperty("vs_info", out var created) ? Id(created, "vpsid") : null;

    /// <summary>
    /// Accepts an optional leading minus and then 1–18 ASCII digits. 18 digits always fit in a
    /// long, so parsing cannot overflow. "-", "", "+5" and "1.0" are rejected. The assignment
    /// inside the condition strips the sign before the length and digit checks.
    /// </summary>
    private static bool IsInteger(string text) =>
        text.Length > 0
        && (text[0] != '-' || !(text = text[1..]).Equals(string.Empty, System.StringComparison.Ordinal))
        && text.Length <= 18
        && text.All(char.IsAsciiDigit);
}
