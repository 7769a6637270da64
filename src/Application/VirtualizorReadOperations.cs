using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Virtualizor.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Application;

/// <summary>The reads of the module: console, usage, the panel's catalogue, the connection test
/// and the owner's servers. None of them changes anything on the panel.</summary>
internal sealed class VirtualizorReadOperations
{
    private readonly TimeProvider _time;

    public VirtualizorReadOperations(TimeProvider time) => _time = time;

    /// <summary>The console details of the server of the service.</summary>
    public static async Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> ConsoleAsync(
        IVirtualizorApi api,
        PanelService service,
        CancellationToken ct)
    {
        var loaded = await VirtualizorServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return VirtualizorServerAccess.ValueFor<VirtualServerConsole>(failure);
        }

        var vnc = await api.GetVncAsync(loaded.Value.Id, ct);
        return vnc.Failure is { } vncFailure
            ? VirtualizorServerAccess.ValueFor<VirtualServerConsole>(vncFailure)
            : ValueResult<VirtualServerConsole, PanelRefusalReason>.Done(
                new VirtualServerConsole(vnc.Value.Host, vnc.Value.Port, vnc.Value.Password));
    }

    /// <summary>Power, hold, sizes and transfer of the server of the service, in bytes, stamped
    /// with the time they were read.</summary>
    public async Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> UsageAsync(
        IVirtualizorApi api,
        IVirtualizorMarks marks,
        PanelService service,
        CancellationToken ct)
    {
        var loaded = await VirtualizorServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return VirtualizorServerAccess.ValueFor<VirtualServerUsage>(failure);
        }

        var server = loaded.Value;
        var bandwidth = await api.GetBandwidthAsync(server.Id, ct);
        if (bandwidth.Failure is { } bandwidthFailure)
        {
            return VirtualizorServerAccess.ValueFor<VirtualServerUsage>(bandwidthFailure);
        }

        return ValueResult<VirtualServerUsage, PanelRefusalReason>.Done(new VirtualServerUsage(
            server.Power == VirtualizorPowerState.Running,
            await marks.IsSuspendedAsync(server.Id, ct),
            VirtualizorSizes.FromMegabytes(server.RamMb),
            VirtualizorSizes.FromGigabytes(server.DiskGb),
            VirtualizorSizes.FromMegabytes(bandwidth.Value.UsedMb),
            VirtualizorSizes.FromMegabytes(bandwidth.Value.LimitMb),
            _time.GetUtcNow()));
    }

    /// <summary>The panel's OS templates.</summary>
    public static async Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        IVirtualizorApi api,
        CancellationToken ct)
    {
        var images = await api.ListImagesAsync(ct);
        return images.Failure is { } failure
            ? VirtualizorServerAccess.ValueFor<IReadOnlyList<VirtualServerImage>>(failure)
            : ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Done(images.Value);
    }

    /// <summary>The panel's plans, each named by its formatted id, the name create and change plan
    /// read back from the host's package.</summary>
    public static async Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        IVirtualizorApi api,
        CancellationToken ct)
    {
        var plans = await api.ListPlansAsync(ct);
        if (plans.Failure is { } failure)
        {
            return VirtualizorServerAccess.ValueFor<IReadOnlyList<VirtualServerPlan>>(failure);
        }

        return ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Done(plans.Value
            .Select(plan => new VirtualServerPlan(
                VirtualizorIds.Format(plan.Id),
                plan.Name,
                plan.Cores,
                VirtualizorSizes.FromMegabytes(plan.RamMb),
                VirtualizorSizes.FromGigabytes(plan.SpaceGb)))
            .ToList());
    }

    /// <summary>Whether the panel answers a listing with these credentials. A failure to get an
    /// answer is told apart by its kind rather than thrown, since telling them apart is what the
    /// test is for.</summary>
    public static async Task<PanelConnectionTestResult> TestConnectionAsync(IVirtualizorApi api, CancellationToken ct)
    {
        try
        {
            // An `error` answer (a wrong key or password) is the panel rejecting the credentials.
            return (await api.ListPlansAsync(ct)).Failure is null
                ? PanelConnectionTestResult.Succeeded()
                : PanelConnectionTestResult.Failed(PanelConnectionOutcome.Rejected);
        }
        catch (VirtualizorApiException exception)
        {
            return PanelConnectionTestResult.Failed(exception.Kind switch
            {
                VirtualizorApiFailureKind.Unreachable => PanelConnectionOutcome.Unreachable,
                VirtualizorApiFailureKind.TimedOut => PanelConnectionOutcome.TimedOut,
                _ => PanelConnectionOutcome.UnexpectedAnswer,
            });
        }
    }

    /// <summary>One page of the owner's servers. No cursor is page 1; a cursor is the page number
    /// an earlier call handed out, and the last page hands out none.</summary>
    public static async Task<PanelAccountListResult> ListServersAsync(
        IVirtualizorApi api,
        IVirtualizorMarks marks,
        string? cursor,
        CancellationToken ct)
    {
        var page = 1;
        if (cursor is not null && !VirtualizorIds.TryParse(cursor, out page))
        {
            return PanelAccountListResult.Refused(PanelRefusalReason.InvalidConfiguration);
        }

        var listing = await api.ListServersAsync(page, ct);
        if (listing.Failure is { } failure)
        {
            return PanelAccountListResult.Refused(VirtualizorErrors.ToRefusal(failure));
        }

        var accounts = new List<PanelAccount>();
        foreach (var server in listing.Value.Items.Where(server => server.OwnerId == api.OwnerId))
        {
            accounts.Add(new PanelAccount(
                VirtualizorIds.Format(server.Id),
                server.Hostname,
                server.IpAddress,
                await marks.IsSuspendedAsync(server.Id, ct)));
        }

        return PanelAccountListResult.Listed(
            accounts,
            listing.Value.HasMore ? VirtualizorIds.Format(page + 1) : null);
    }
}
