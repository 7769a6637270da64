using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Panels;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Virtualizor.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Application;

/// <summary>
///     Create, terminate, rebuild, change and reset of a Virtualizor virtual server. The server is
///     one the owner owns, found by the service mark first.
/// </summary>
internal sealed class VirtualizorLifecycleOperations
{
    private readonly ILogger _logger;

    public VirtualizorLifecycleOperations(ILogger logger) => _logger = logger;

    /// <summary>
    ///     Creates the requested server on the owner's behalf, or finds one an earlier create of the
    ///     same service made. The plan and the OS template are given by their numeric ids.
    /// </summary>
    public async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateAsync(
        IVirtualizorApi api,
        IVirtualizorMarks marks,
        VirtualServerCreateContext context,
        int defaultNodeId,
        CancellationToken ct)
    {
        // Determine whether these conditions afford the attempt to succeed before any effect;
        // anything failing them is refused with the mapped reason and nothing sent to the panel.
        if (!VirtualizorNames.IsValid(context.Name))
        {
            return Refused<VirtualServerInstance>(PanelRefusalReason.HostnameRejected);
        }

        // The plan name carries its numeric id, e.g. a plan named "12" selects plan 12 on the
        // panel.
        if (!VirtualizorIds.TryParse(context.Plan.Name, out var planId))
        {
            return Refused<VirtualServerInstance>(PanelRefusalReason.PackageUnsuitable);
        }

        if (!VirtualizorIds.TryParse(context.ImageId, out var osId))
        {
            return Refused<VirtualServerInstance>(PanelRefusalReason.ImageUnsupported);
        }

        // An empty password is refused the same as a missing one.
        if (string.IsNullOrEmpty(context.RootPassword))
        {
            return Refused<VirtualServerInstance>(PanelRefusalReason.PasswordRequired);
        }

        // check the login key and read the product options before making the server on the panel
        if (!IsSingleLine(context.SshPublicKey)
            || VirtualizorProductOptions.TryRead(context.ProductOptions) is not { } options)
        {
            return Refused<VirtualServerInstance>(PanelRefusalReason.InvalidConfiguration);
        }

        // determine if the owner already has a server their earlier create made beside the mark
        var earlier = await FindEarlierAsync(api, marks, context, ct);
        // The earlier server is looked for before the plan and image checks, so a retry still
        // adopts it even if the plan or template has been withdrawn since.
        if (earlier is not null)
        {
            return earlier;
        }

        // determine the configured plan and image still exist and are suitable
        var plans = await api.ListPlansAsync(ct);
        if (plans.Failure is { } planFailure)
        {
            return VirtualizorServerAccess.ValueFor<VirtualServerInstance>(planFailure);
        }

        // An empty plan list also refuses, since All is true for no elements.
        if (plans.Value.All(plan => plan.Id != planId))
        {
            return Refused<VirtualServerInstance>(PanelRefusalReason.PackageUnsuitable);
        }

        if (!await HasImageAsync(api, osId, ct))
        {
            return Refused<VirtualServerInstance>(PanelRefusalReason.ImageUnsupported);
        }

        // record the hostname before the create, so a retry can find the server again
        await marks.SetCreatedHostnameAsync(context.Service.ServiceId, context.Name!, ct);

        // The node from the product options takes precedence; without one the default node given
        // by the caller is used.
        var created = await api.CreateServerAsync(
            new VirtualizorNewServer(
                api.OwnerId,
                options.NodeId ?? defaultNodeId,
                planId,
                osId,
                context.Name!,
                context.RootPassword!,
                context.SshPublicKey!,
                options.Ipv4Count),
            ct);
        if (created.Failure is not null)
        {
            // A refused create is not taken at its word, since the panel may still have made the
            // server; the hostname is searched again before anything is reported.
            return await AfterRefusedCreateAsync(api, marks, context, ct);
        }

        _logger.LogInformation("Virtualizor server created for service {ServiceId}.", context.Service.ServiceId);
        return ValueResult<VirtualServerInstance, PanelRefusalReason>.Done(
            await DescribeAsync(api, created.Value.Id, ct));
    }

    /// <summary>
    ///     Terminates the owned server the service records, with everything it holds. A server
    ///     already gone is taken as done.
    /// </summary>
    public async Task<PanelActionResult> TerminateAsync(
        IVirtualizorApi api,
        IVirtualizorMarks marks,
        PanelService service,
        CancellationToken ct)
    {
        // determine whether these conditions affords the terminate to succeed
        var loaded = await VirtualizorServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            if (failure == VirtualizorFailure.NotFound)
            {
                // a server gone already never needs another delete, only its marks are cleared
                if (VirtualizorIds.TryParse(service.ProvisioningRef, out var id))
                {
                    // A reference that does not parse clears only the hostname mark; there is no
                    // server id to clear.
                    await marks.ClearServerAsync(id, ct);
                }

                await marks.ClearCreatedHostnameAsync(service.ServiceId, ct);
                // AlreadyDone lets a repeated terminate succeed after the server was deleted by an
                // earlier attempt or by other means.
                return PanelActionResult.AlreadyDone();
            }

            return VirtualizorServerAccess.ActionFor(failure);
        }

        var server = loaded.Value;

        // delete the server, then clear its marks
        var deleted = await api.DeleteAsync(server.Id, ct);
        if (deleted.Failure is { } deleteFailure)
        {
            return VirtualizorServerAccess.ActionFor(deleteFailure);
        }

        // Marks are cleared only after the delete succeeds; a failed delete keeps them so a retry
        // still finds the server's record.
        await marks.ClearServerAsync(server.Id, ct);
        await marks.ClearCreatedHostnameAsync(service.ServiceId, ct);
        _logger.LogInformation("Virtualizor server of service {ServiceId} deleted.", service.ServiceId);
        return PanelActionResult.Done();
    }

    /// <summary>
    ///     Rebuilds the owned server from an OS template with a new root password and login key.
    /// </summary>
    public async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildAsync(
        IVirtualizorApi api,
        IVirtualizorMarks marks,
        VirtualServerRebuildContext context,
        CancellationToken ct)
    {
        // determine whether these conditions affords the rebuild to succeed
        var loaded = await VirtualizorServerAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } failure)
        {
            return VirtualizorServerAccess.ValueFor<VirtualServerRootPassword>(failure);
        }

        var server = loaded.Value;

        // a suspended server is never changed on the panel
        if (await marks.IsSuspendedAsync(server.Id, ct))
        {
            // The suspension check comes before request validation, so a suspended server reports
            // suspension even for a malformed request.
            return VirtualizorServerAccess.Suspended<VirtualServerRootPassword>();
        }

        // pre-validation: refuse a malformed request before consulting the marker or panel
        if (!VirtualizorIds.TryParse(context.ImageId, out var osId))
        {
            return Refused<VirtualServerRootPassword>(PanelRefusalReason.ImageUnsupported);
        }

        if (string.IsNullOrEmpty(context.RootPassword))
        {
            return Refused<VirtualServerRootPassword>(PanelRefusalReason.PasswordRequired);
        }

        if (!IsSingleLine(context.SshPublicKey))
        {
            return Refused<VirtualServerRootPassword>(PanelRefusalReason.InvalidConfiguration);
        }

        // determine the outcome of the rebuild a retry finds pending
        var pending = await marks.PendingRebuildAsync(server.Id, ct);
        // A marker left by an interrupted rebuild must be settled before a new rebuild is allowed.
        if (pending is not null)
        {
            switch (await api.RebuildTaskStateAsync(server.Id, pending.Value, ct))
            {
                // Throwing rather than refusing reports the outcome as unsettled; a new rebuild is
                // not started on top of the running one.
                case VirtualizorTaskState.InProgress:
                    // an earlier rebuild still running leaves the outcome unsettled
                    throw new VirtualizorApiException(
                        VirtualizorApiFailureKind.Unsettled,
                        "an earlier rebuild of the server is still running");
                case VirtualizorTaskState.Completed:
                    await marks.ClearPendingRebuildAsync(server.Id, ct);
                    // The earlier rebuild already finished, so this retry reports it as done
                    // without touching the panel; the password is null because the caller supplied
                    // it.
                    return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.AlreadyDone(
                        new VirtualServerRootPassword(password: null));
                case VirtualizorTaskState.Errored:
                    // an errored task settles that rebuild failed; the stale marker clears so a
                    // later attempt is not misjudged as unsettled
                    await marks.ClearPendingRebuildAsync(server.Id, ct);
                    // The earlier attempt's failure is reported as this request's refusal; a
                    // further call with no marker will try again.
                    return Refused<VirtualServerRootPassword>(PanelRefusalReason.InvalidConfiguration);
                // an unknown or absent task leaves the marker stale, so it clears
                default:
                    // No task could be matched, so the marker says nothing; after clearing it the
                    // request goes on as a fresh rebuild.
                    await marks.ClearPendingRebuildAsync(server.Id, ct);
                    break;
            }
        }

        // a template the owner no longer offers is refused before the panel changes
        if (!await HasImageAsync(api, osId, ct))
        {
            return Refused<VirtualServerRootPassword>(PanelRefusalReason.ImageUnsupported);
        }

        // mark the rebuild pending at the newest task, so a retry can settle its outcome
        await marks.SetPendingRebuildAsync(
            server.Id,
            await api.NewestRebuildTaskAsync(server.Id, ct),
            ct);

        // The pending marker is already written when this call is made, so an attempt cut off here
        // leaves the next one to settle the outcome rather than start a second rebuild.
        var rebuilt = await api.RebuildAsync(
            server.Id, osId, context.RootPassword!, context.SshPublicKey!, ct);
        // The marker is cleared as soon as the panel answers, whether it accepted or refused,
        // because it only has to survive an attempt interrupted before any answer came back.
        await marks.ClearPendingRebuildAsync(server.Id, ct);
        if (rebuilt.Failure is { } rebuildFailure)
        {
            return VirtualizorServerAccess.ValueFor<VirtualServerRootPassword>(rebuildFailure);
        }

        _logger.LogInformation("Virtualizor server of service {ServiceId} rebuild started.", context.Service.ServiceId);
        return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Done(
            new VirtualServerRootPassword(password: null));
    }

    /// <summary>
    ///     Moves the owned server to another plan, only a plan with a size or cores is accepted, so
    ///     the plan controls the size.
    /// </summary>
    public async Task<PanelActionResult> ChangePlanAsync(
        IVirtualizorApi api,
        IVirtualizorMarks marks,
        PanelChangePackageContext context,
        CancellationToken ct)
    {
        var loaded = await VirtualizorServerAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } failure)
        {
            return VirtualizorServerAccess.ActionFor(failure);
        }

        var server = loaded.Value;

        // a suspended server is never changed on the panel
        if (await marks.IsSuspendedAsync(server.Id, ct))
        {
            return VirtualizorServerAccess.Suspended();
        }

        // a plan id that is not the panel's own identifier is unsuitable, no panel read happens
        if (!VirtualizorIds.TryParse(context.Package.Name, out var planId))
        {
            // The package name carries the plan id; a name that does not parse is refused without
            // reading the panel.
            return PanelActionResult.Refused(PanelRefusalReason.PackageUnsuitable);
        }

        // determine the configured plan still exists
        var plans = await api.ListPlansAsync(ct);
        if (plans.Failure is { } planFailure)
        {
            return VirtualizorServerAccess.ActionFor(planFailure);
        }

        var plan = plans.Value.FirstOrDefault(candidate => candidate.Id == planId);
        if (plan is null)
        {
            return PanelActionResult.Refused(PanelRefusalReason.PackageUnsuitable);
        }

        // a plan with no size and no cores cannot drive the server, so it is never applied alone
        if (plan.RamMb is null && plan.SpaceGb is null && plan.Cores is null)
        {
            return PanelActionResult.Refused(PanelRefusalReason.InvalidConfiguration);
        }

        // apply the plan to the server
        var moved = await api.ApplyPlanAsync(server.Id, plan, ct);
        if (moved.Failure is null)
        {
            _logger.LogInformation("Virtualizor server of service {ServiceId} moved to a plan.", context.Service.ServiceId);
        }

        // A failed apply is mapped to its action result; Done is returned only when the panel
        // accepted the plan, matching the log above.
        return VirtualizorServerAccess.ActionFor(moved, PanelActionResult.Done());
    }

    /// <summary>
    ///     Resetting the root password is not supported; a server that cannot be loaded reports
    ///     that failure instead.
    /// </summary>
    public static async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        IVirtualizorApi api,
        PanelChangePasswordContext context,
        CancellationToken ct)
    {
        // a server that cannot be loaded reports its failure, any other is not supported
        return (await VirtualizorServerAccess.LoadAsync(api, context.Service, ct)).Failure
            is VirtualizorFailure failure
            ? VirtualizorServerAccess.ValueFor<VirtualServerRootPassword>(failure)
            : ValueResult<VirtualServerRootPassword, PanelRefusalReason>.NotSupported();
    }

    private static ValueResult<T, PanelRefusalReason> Refused<T>(PanelRefusalReason reason)
        where T : class
    {
        return ValueResult<T, PanelRefusalReason>.Refused(reason);
    }

    /// <summary>
    ///     Determines whether the key is one safe in the URL-encoded request body: no key at all, or
    ///     a non-empty one with no control character that would split the posted parameters.
    /// </summary>
    private static bool IsSingleLine(string? sshKey) => sshKey is null || (sshKey.Length > 0
        && sshKey.All(character => !char.IsControl(character)));

    /// <summary>
    ///     Determines whether the panel still offers the OS template.
    /// </summary>
    private static async Task<bool> HasImageAsync(IVirtualizorApi api, int osId, CancellationToken ct)
    {
        // a panel that cannot list its images can never do a create or a rebuild, retrying will not help, so it throws
        var images = await api.ListImagesAsync(ct);
        if (images.Failure is not null)
        {
            throw new VirtualizorApiException(
                VirtualizorApiFailureKind.Unexpected,
                "the panel refused to list its OS templates");
        }

        // Image ids are compared as formatted strings, so the numeric template id is formatted the
        // same way the panel lists it.
        var wanted = VirtualizorIds.Format(osId);
        return images.Value.Any(image => image.Id == wanted);
    }

    /// <summary>
    ///     The server an earlier create of the same service made, looked for by its hostname and
    ///     accepted only when the service's recorded hostname matches; no match leaves the create
    ///     for a fresh server, another service's hostname is refused.
    /// </summary>
    private static async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>?> FindEarlierAsync(
        IVirtualizorApi api,
        IVirtualizorMarks marks,
        VirtualServerCreateContext context,
        CancellationToken ct)
    {
        var found = await api.FindByHostnameAsync(context.Name!, ct);
        if (found.Failure is { } failure)
        {
            return VirtualizorServerAccess.ValueFor<VirtualServerInstance>(failure);
        }

        if (found.Value.Count == 0)
        {
            return null;
        }

        // With two candidates there is no way to pick the one the earlier create made, so neither
        // is adopted.
        if (found.Value.Count > 1)
        {
            // two servers with the hostname leave the earlier create unsettled
            throw new VirtualizorApiException(
                VirtualizorApiFailureKind.Unexpected,
                "more than one server of the owner carries the hostname of the create");
        }

        var made = await marks.CreatedHostnameAsync(context.Service.ServiceId, ct);
        // The hostname recorded before the create must match case-insensitively; a missing record
        // (null) never matches, so a server with this name not made by this service is refused.
        if (!string.Equals(made, context.Name, StringComparison.OrdinalIgnoreCase))
        {
            return Refused<VirtualServerInstance>(PanelRefusalReason.HostnameRejected);
        }

        return ValueResult<VirtualServerInstance, PanelRefusalReason>.AlreadyDone(
            await DescribeAsync(api, found.Value[0].Id, ct));
    }

    /// <summary>
    ///     The instance of an owned server, its addresses read from the panel.
    /// </summary>
    private static async Task<VirtualServerInstance> DescribeAsync(
        IVirtualizorApi api,
        int id,
        CancellationToken ct)
    {
        // a read refusal leaves the instance empty rather than failing the result after the server
        var fresh = await api.GetServerAsync(id, ct);
        var sid = VirtualizorIds.Format(id);
        // The server already exists at this point, so a failed read only leaves the addresses null
        // instead of failing the create.
        return fresh.Failure is null
            ? new VirtualServerInstance(sid, fresh.Value.IpAddress, fresh.Value.Ipv6Address, null)
            : new VirtualServerInstance(sid, null, null, null);
    }

    /// <summary>
    ///     Re-reads Virtualizor for the server a refused create may or may not have made, one found
    ///     is adopted, a create proven still unmade releases the hostname, a second match or an
    ///     unreadable list throws as an unsettled outcome.
    /// </summary>
    private async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> AfterRefusedCreateAsync(
        IVirtualizorApi api,
        IVirtualizorMarks marks,
        VirtualServerCreateContext context,
        CancellationToken ct)
    {
        var found = await api.FindByHostnameAsync(context.Name!, ct);
        // A list that cannot be read, or more than one match, proves neither outcome; throwing
        // keeps the create from being reported as refused while a server may exist.
        if (found.Failure is not null || found.Value.Count > 1)
        {
            throw new VirtualizorApiException(
                VirtualizorApiFailureKind.Unexpected,
                "the panel refused the create and it could not be confirmed that no server was made");
        }

        // Exactly one match after a refused create is the server this attempt made, so it is
        // reported as Done rather than AlreadyDone.
        if (found.Value.Count == 1)
        {
            return ValueResult<VirtualServerInstance, PanelRefusalReason>.Done(
                await DescribeAsync(api, found.Value[0].Id, ct));
        }

        // Zero matches shows nothing was made, so the recorded hostname is released; a later
        // create that finds a server under this name will then refuse it instead of adopting it.
        await marks.ClearCreatedHostnameAsync(context.Service.ServiceId, ct);
        _logger.LogWarning("Virtualizor refused the create of service {ServiceId}.", context.Service.ServiceId);
        return Refused<VirtualServerInstance>(PanelRefusalReason.InvalidConfiguration);
    }
}
