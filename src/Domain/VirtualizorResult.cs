/*
 * Represents an operation outcome. A null Failure means the operation was accepted; otherwise
 * Failure holds the reason.
 */
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

public sealed record VirtualizorResult(VirtualizorFailure? Failure)
{
    public static VirtualizorResult Accept()
    {
        // The cast selects the Failure constructor over the record's copy constructor, which a
        // bare null would also match.
        return new VirtualizorResult((VirtualizorFailure?)null);
    }

    public static VirtualizorResult Fail(VirtualizorFailure failure)
    {
        return new VirtualizorResult(failure);
    }
}
