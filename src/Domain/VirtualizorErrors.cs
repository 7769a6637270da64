/*
 * Maps a VirtualizorFailure to the SDK's refusal reason. Only Refused maps, to OperationRefused;
 * any other failure throws a VirtualizorApiException of kind Unexpected instead of returning a
 * reason.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

public static class VirtualizorErrors
{
    public static PanelRefusalReason ToRefusal(VirtualizorFailure failure)
    {
        if (failure != VirtualizorFailure.Refused)
        {
            throw new VirtualizorApiException(VirtualizorApiFailureKind.Unexpected,
                "the panel answered something that is no refusal where a refusal was expected");
        }

        return PanelRefusalReason.OperationRefused;
    }
}
