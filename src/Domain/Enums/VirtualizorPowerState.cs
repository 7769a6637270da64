/*
 * Two power states; the zero default names neither Running nor Stopped.
 */
namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;

public enum VirtualizorPowerState
{
    Running = 1,

    Stopped = 2
}
