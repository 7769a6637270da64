using Renrelia.Hostpanel.Plugins.Virtualizor.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Application;

/// <summary>The power and suspension actions of the module: start, stop, restart and the hold.
/// Every order acts on the server loaded for the service. A suspended server is held: it is
/// neither started nor restarted until the suspension is lifted.</summary>
internal sealed class VirtualizorPowerOperations
{
    private readonly ILogger _logger;

    public VirtualizorPowerOperations(ILogger logger) => _logger = logger;

    /// <summary>Boots the server of the service. A suspended server is refused, and a server
    /// already running completes as already done.</summary>
    public async Task<PanelActionResult> StartAsync(
        IVirtualizorApi api,
        IVirtualizorMarks marks,
        PanelService service,
        CancellationToken ct)
    {
        var loaded = await VirtualizorServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return VirtualizorServerAccess.ActionFor(failure);
        }

        var server = loaded.Value;
        // The hold is checked before the power state, so a suspended server that is running
        // reports as suspended, not as already done.
        if (await marks.IsSuspendedAsync(server.Id, ct))
        {
            return VirtualizorServerAccess.Suspended();
        }

        if (server.Power == VirtualizorPowerState.Running)
        {
            return PanelActionResult.AlreadyDone();
        }

        var started = await api.StartAsync(server, ct);
        // Only a successful call is logged. Done is the result handed over for a successful call,
        // and a failure decides the result otherwise.
        if (started.Failure is null)
        {
            _logger.LogInformation(
                "Virtualizor server of service {ServiceId} started.",
                service.ServiceId);
        }

        return VirtualizorServerAccess.ActionFor(started, PanelActionResult.Done());
    }

    /// <summary>Shuts the server of the service down, and completes as already done against a
    /// server already stopped.</summary>
    public async Task<PanelActionResult> StopAsync(
        IVirtualizorApi api,
        PanelService service,
        CancellationToken ct)
    {
        var loaded = await VirtualizorServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return VirtualizorServerAccess.ActionFor(failure);
        }

        var server = loaded.Value;
        // Stop has no suspension check, so a suspended server can still be shut down.
        if (server.Power == VirtualizorPowerState.Stopped)
        {
            return PanelActionResult.AlreadyDone();
        }

        var stopped = await api.StopAsync(server, ct);
        if (stopped.Failure is null)
        {
            _logger.LogInformation(
                "Virtualizor server of service {ServiceId} stopped.",
                service.ServiceId);
        }

        return VirtualizorServerAccess.ActionFor(stopped, PanelActionResult.Done());
    }

    /// <summary>Reboots the server of the service. A suspended server is refused, and so is a
    /// server that is stopped: a reboot has nothing running to replace, so the order never
    /// reaches it.</summary>
    public async Task<PanelActionResult> RestartAsync(
        IVirtualizorApi api,
        IVirtualizorMarks marks,
        PanelService service,
        CancellationToken ct)
    {
        var loaded = await VirtualizorServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return VirtualizorServerAccess.ActionFor(failure);
        }

        var server = loaded.Value;
        if (await marks.IsSuspendedAsync(server.Id, ct))
        {
            return VirtualizorServerAccess.Suspended();
        }

        // A stopped server is refused here and is not booted in place of a reboot. Starting it
        // remains the job of StartAsync.
        if (server.Power == VirtualizorPowerState.Stopped)
        {
            return PanelActionResult.Refused(PanelRefusalReason.ActionNotAvailable);
        }

        var restarted = await api.RestartAsync(server, ct);
        if (restarted.Failure is null)
        {
            _logger.LogInformation(
                "Virtualizor server of service {ServiceId} restarted.",
                service.ServiceId);
        }

        return VirtualizorServerAccess.ActionFor(restarted, PanelActionResult.Done());
    }

    /// <summary>Suspends the server and marks it as held. The mark is what keeps a suspended
    /// server from being started or restarted; a server already marked completes as already
    /// done.</summary>
    public async Task<PanelActionResult> SuspendAsync(
        IVirtualizorApi api,
        IVirtualizorMarks marks,
        PanelService service,
        CancellationToken ct)
    {
        var loaded = await VirtualizorServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return VirtualizorServerAccess.ActionFor(failure);
        }

        var server = loaded.Value;
        if (await marks.IsSuspendedAsync(server.Id, ct))
        {
            return PanelActionResult.AlreadyDone();
        }

        var suspended = await api.SuspendAsync(server.Id, ct);
        if (suspended.Failure is { } suspendFailure)
        {
            return VirtualizorServerAccess.ActionFor(suspendFailure);
        }

        // The hold is marked only after the suspend call succeeds. If that call fails, nothing is
        // marked and a retry sends the order again. This mark, not the power state, is what start
        // and restart check.
        await marks.SetSuspendedAsync(server.Id, true, ct);
        _logger.LogInformation(
            "Virtualizor server of service {ServiceId} suspended.",
            service.ServiceId);
        return PanelActionResult.Done();
    }

    /// <summary>Lifts the suspension and clears the hold. A server that was not suspended
    /// completes as already done: there is nothing to undo.</summary>
    public async Task<PanelActionResult> UnsuspendAsync(
        IVirtualizorApi api,
        IVirtualizorMarks marks,
        PanelService service,
        CancellationToken ct)
    {
        var loaded = await VirtualizorServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return VirtualizorServerAccess.ActionFor(failure);
        }

        var server = loaded.Value;
        // Whether the server is held is decided by the mark alone. A server suspended without the
        // mark completes as already done here and is never sent the order.
        if (!await marks.IsSuspendedAsync(server.Id, ct))
        {
            return PanelActionResult.AlreadyDone();
        }

        var unsuspended = await api.UnsuspendAsync(server.Id, ct);
        if (unsuspended.Failure is { } unsuspendFailure)
        {
            return VirtualizorServerAccess.ActionFor(unsuspendFailure);
        }

        // The mark is cleared only after the unsuspend call succeeds, so a failed call leaves the
        // server held.
        await marks.SetSuspendedAsync(server.Id, false, ct);
        _logger.LogInformation(
            "Virtualizor server of service {ServiceId} unsuspended.",
            service.ServiceId);
        return PanelActionResult.Done();
    }
}
