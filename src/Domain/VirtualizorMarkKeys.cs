/*
 * Builds string keys for per-server marks and per-service create markers. Each key starts with
 * "server:" and the panel id, and VirtualizorIds.Format writes every id.
 */
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

public static class VirtualizorMarkKeys
{
    public const string SetValue = "1";

    private const string Prefix = "server:";
    private const string SuspendedWord = "suspended";
    private const string RebuildingWord = "rebuilding";

    public static string For(int panelId, int vpsId, VirtualizorMark mark)
    {
        // Any mark other than Suspended or Rebuilding throws instead of producing a key.
        var word = mark switch
        {
            VirtualizorMark.Suspended => SuspendedWord,
            VirtualizorMark.Rebuilding => RebuildingWord,
            _ => throw new InvalidOperationException("The mark is a value this code does not handle.")
        };
        // For example, panel 3, VPS 42 and Suspended give "server:3:vps:42:suspended".
        return $"{Prefix}{VirtualizorIds.Format(panelId)}:vps:{VirtualizorIds.Format(vpsId)}:{word}";
    }

    public static string Create(int panelId, int serviceId)
    {
        return $"{Prefix}{VirtualizorIds.Format(panelId)}:service:{VirtualizorIds.Format(serviceId)}:create";
    }
}
