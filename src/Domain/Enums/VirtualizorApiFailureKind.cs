/*
 * Categories of API call failure; numbering starts at 1, so 0 is unnamed.
 */
namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;

public enum VirtualizorApiFailureKind
{
    Unexpected = 1,

    ServerError = 2,

    Unreachable = 3,

    TimedOut = 4,

    Unsettled = 5
}
