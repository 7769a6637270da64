using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.Virtualizor.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Application;

/// <summary>
/// The way every server job reaches its server: the one the service's reference names, owned by
/// the api's owner, and the host's answer for each way that can fail.
/// </summary>
internal static class VirtualizorServerAccess
{
    /// <summary>
    /// The server the service's ProvisioningRef names. A reference that does not parse is NotFound
    /// with no panel call, and so is a server another owner holds.
    /// </summary>
    public static async Task<VirtualizorResult<VirtualizorServer>> LoadAsync(
        IVirtualizorApi api,
        PanelService service,
        CancellationToken ct)
    {
        if (!VirtualizorIds.TryParse(service.ProvisioningRef, out var id))
        {
            return VirtualizorResult<VirtualizorServer>.Fail(VirtualizorFailure.NotFound);
        }

        var loaded = await api.GetServerAsync(id, ct);
        return loaded.Failure is null && loaded.Value.OwnerId != api.OwnerId
            ? VirtualizorResult<VirtualizorServer>.Fail(VirtualizorFailure.NotFound)
            : loaded;
    }

    /// <summary>The host's answer to an order that failed.</summary>
    public static PanelActionResult ActionFor(VirtualizorFailure failure) =>
        PanelActionResult.Refused(ReasonFor(failure));

    /// <summary><paramref name="done"/> for an accepted order, else the answer to its failure.</summary>
    public static PanelActionResult ActionFor(VirtualizorResult result, PanelActionResult done) =>
        result.Failure is { } failure ? ActionFor(failure) : done;

    /// <summary>The host's answer to a value job that failed.</summary>
    public static ValueResult<T, PanelRefusalReason> ValueFor<T>(VirtualizorFailure failure) =>
        ValueResult<T, PanelRefusalReason>.Refused(ReasonFor(failure));

    /// <summary>The refusal of an order to a suspended server.</summary>
    public static PanelActionResult Suspended() => PanelActionResult.Refused(PanelRefusalReason.ServiceSuspended);

    /// <summary>The refusal of a value job on a suspended server.</summary>
    public static ValueResult<T, PanelRefusalReason> Suspended<T>() =>
        ValueResult<T, PanelRefusalReason>.Refused(PanelRefusalReason.ServiceSuspended);

    /// <summary>
    /// NotFound is refused as such and a refusal as the panel's. An order the panel accepted but
    /// whose change was not seen within the wait is no refusal: its outcome is unsettled.
    /// </summary>
    private static PanelRefusalReason ReasonFor(VirtualizorFailure failure) => failure switch
    {
        VirtualizorFailure.NotFound => PanelRefusalReason.NotFound,
        VirtualizorFailure.Unfinished => throw new VirtualizorApiException(
            VirtualizorApiFailureKind.Unsettled,
            "the panel accepted the order but the change was not seen in time"),
        _ => VirtualizorErrors.ToRefusal(failure),
    };
}
