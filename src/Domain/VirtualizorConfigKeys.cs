/*
 * Configuration key under which the Virtualizor server id is kept.
 */
namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

public static class VirtualizorConfigKeys
{
    public const string ServerId = "serverId";
}
