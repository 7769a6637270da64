/*
 * Failure reasons for server operations; no member has the value 0.
 */
namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;

public enum VirtualizorFailure
{
    NotFound = 1,

    Refused = 2,

    Unfinished = 3
}
