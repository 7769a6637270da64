/*
 * Flags a server can carry; default(VirtualizorMark) matches neither member.
 */
namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;

public enum VirtualizorMark
{
    Suspended = 1,

    Rebuilding = 2
}
