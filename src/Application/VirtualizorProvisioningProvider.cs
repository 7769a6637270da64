/*
 * Maps the host panel's virtual server operations onto Virtualizor calls. Every public operation
 * goes through OnPanelAsync, which first tries to build an endpoint from the request's server
 * connection. If that fails, the operation returns a fixed fallback result; if it succeeds,
 * OnPanelAsync creates a fresh API client and a mark store scoped to that server, then hands both
 * to the power, lifecycle or read helpers. Those helpers are built once in the constructor and
 * reused across calls. CreateServerAsync additionally resolves the node id from configuration
 * before any of this.
 */
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Virtualizor.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain;
using Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure;
using Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Application;

/// <summary>
/// Virtualizor provider composing power, lifecycle and read operations. <c>PluginId</c> is <c>virtualizor</c>.
/// </summary>
public sealed class VirtualizorProvisioningProvider : ProvisioningProviderBase, IVirtualServerListPlugin
{
    /// <summary>
    /// The plugin id this provider registers under.
    /// </summary>
    public const string PluginId = "virtualizor";

    /// <summary>
    /// Kept as a factory rather than a client, because OnPanelAsync asks it for a new client for
    /// each server connection on every call.
    /// </summary>
    private readonly IPanelTransport _transport;
    /// <summary>
    /// Shared across servers; OnPanelAsync wraps it per call in a VirtualizorMarkStore keyed by the
    /// server id.
    /// </summary>
    private readonly IPluginStore _store;
    /// <summary>
    /// Passed to both the API client and the read helper, so the internal constructor can
    /// substitute a controllable clock.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>
    /// The three helpers receive the API client and mark store as arguments on each call instead of
    /// holding them, which lets one instance of each serve every server.
    /// </summary>
    private readonly VirtualizorPowerOperations _power;
    private readonly VirtualizorLifecycleOperations _lifecycle;
    private readonly VirtualizorReadOperations _reads;
    /// <summary>
    /// Binds the provider to configuration, the panel transport, and the shared store under the production clock.
    /// </summary>
    public VirtualizorProvisioningProvider(
        IConfiguration configuration,
        ILogger<VirtualizorProvisioningProvider> logger,
        IPanelTransport transport,
        IPluginStore store)
        : this(configuration, logger, transport, store, TimeProvider.System)
    {
    }

    /// <summary>
    /// Binds the provider under an explicit clock.
    /// </summary>
    internal VirtualizorProvisioningProvider(
        IConfiguration configuration,
        ILogger<VirtualizorProvisioningProvider> logger,
        IPanelTransport transport,
        IPluginStore store,
        TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        _transport = transport;
        _store = store;
        _time = time;
        // The power and lifecycle helpers log through the provider's logger, while the read helper
        // gets the clock instead.
        _power = new VirtualizorPowerOperations(logger);
        _lifecycle = new VirtualizorLifecycleOperations(logger);
        _reads = new VirtualizorReadOperations(time);
    }

    /// <summary>
    /// Creates a VPS on the configured node; a non-numeric node is refused before any panel call.
    /// </summary>
    public Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateServerAsync(
        VirtualServerCreateContext context,
        CancellationToken ct)
    {
        // Resolved before any panel work, so a bad node setting costs no transport client or mark
        // store.
        int? maybeNode = ConfiguredNodeId();
        if (maybeNode is not int node)
        {
            // Refuses with NotFound, which differs from the TransportFailure fallback used when
            // the endpoint cannot be built; callers can tell the two causes apart.
            return Task.FromResult(
                ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(PanelRefusalReason.NotFound));
        }

        // The resolved node is captured in the lambda and only used if OnPanelAsync finds a usable
        // endpoint.
        return OnPanelAsync(
            context.Server,
            Denied<VirtualServerInstance>(),
            (api, marks) => _lifecycle.CreateAsync(api, marks, context, node, ct));
    }

    /// <inheritdoc />
    public Task<PanelActionResult> StartServerAsync(PanelAccountContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, DeniedAction(), (api, marks) => _power.StartAsync(api, marks, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> StopServerAsync(PanelAccountContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, DeniedAction(), (api, _) => _power.StopAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> RebootServerAsync(PanelAccountContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, DeniedAction(), (api, marks) => _power.RestartAsync(api, marks, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> SuspendServerAsync(PanelSuspendContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, DeniedAction(), (api, marks) => _power.SuspendAsync(api, marks, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> UnsuspendServerAsync(PanelAccountContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, DeniedAction(), (api, marks) => _power.UnsuspendAsync(api, marks, context.Service, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> TerminateServerAsync(PanelTerminateContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, DeniedAction(), (api, marks) => _lifecycle.TerminateAsync(api, marks, context.Service, ct));

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildServerAsync(
        VirtualServerRebuildContext context,
        CancellationToken ct) =>
        OnPanelAsync(
            context.Server,
            Denied<VirtualServerRootPassword>(),
            (api, marks) => _lifecycle.RebuildAsync(api, marks, context, ct));

    /// <inheritdoc />
    public Task<PanelActionResult> ChangePlanAsync(PanelChangePackageContext context, CancellationToken ct) =>
        OnPanelAsync(context.Server, DeniedAction(), (api, marks) => _lifecycle.ChangePlanAsync(api, marks, context, ct));

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        PanelChangePasswordContext context,
        CancellationToken ct) =>
        OnPanelAsync(
            context.Server,
            Denied<VirtualServerRootPassword>(),
            (api, _) => VirtualizorLifecycleOperations.ResetRootPasswordAsync(api, context, ct));

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> CreateConsoleSessionAsync(
        PanelAccountContext context,
        CancellationToken ct) =>
        OnPanelAsync(
            context.Server,
            Denied<VirtualServerConsole>(),
            (api, _) => VirtualizorReadOperations.ConsoleAsync(api, context.Service, ct));

    /// <inheritdoc />
    public Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> GetServerUsageAsync(
        PanelAccountContext context,
        CancellationToken ct) =>
        OnPanelAsync(
            context.Server,
            Denied<VirtualServerUsage>(),
            (api, marks) => _reads.UsageAsync(api, marks, context.Service, ct));

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        VirtualServerCatalogContext context,
        CancellationToken ct) =>
        OnPanelAsync(
            context.Server,
            Denied<IReadOnlyList<VirtualServerImage>>(),
            (api, _) => VirtualizorReadOperations.ListImagesAsync(api, ct));

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        VirtualServerCatalogContext context,
        CancellationToken ct) =>
        OnPanelAsync(
            context.Server,
            Denied<IReadOnlyList<VirtualServerPlan>>(),
            (api, _) => VirtualizorReadOperations.ListPlansAsync(api, ct));

    /// <inheritdoc />
    public Task<PanelConnectionTestResult> TestServerConnectionAsync(
        PanelTestConnectionContext context,
        CancellationToken ct) =>
        OnPanelAsync(
            context.Server,
            PanelConnectionTestResult.Failed(PanelConnectionOutcome.Misconfigured),
            (api, _) => VirtualizorReadOperations.TestConnectionAsync(api, ct));

    /// <summary>
    /// Read-only VPS enumeration, one page per call starting at the context's cursor.
    /// </summary>
    public Task<PanelAccountListResult> ListServersAsync(PanelListAccountsContext context, CancellationToken ct) =>
        OnPanelAsync(
            context.Server,
            PanelAccountListResult.Refused(PanelRefusalReason.TransportFailure),
            (api, marks) => VirtualizorReadOperations.ListServersAsync(api, marks, context.Cursor, ct));

    /// <summary>
    /// Fallback for the action-style operations when OnPanelAsync cannot create an endpoint; a new
    /// refusal is built on every call.
    /// </summary>
    private static PanelActionResult DeniedAction() => PanelActionResult.Refused(PanelRefusalReason.TransportFailure);

    /// <summary>
    /// Value-returning counterpart of DeniedAction, refusing with the same TransportFailure reason
    /// for any result type.
    /// </summary>
    private static ValueResult<T, PanelRefusalReason> Denied<T>() where T : class =>
        ValueResult<T, PanelRefusalReason>.Refused(PanelRefusalReason.TransportFailure);

    /// <summary>
    /// The configured node's id, or <c>null</c> when its value is not a non-negative number; a missing or
    /// blank value defaults to node <c>0</c>.
    /// </summary>
    private int? ConfiguredNodeId()
    {
        // The null-conditional call covers an absent key. Trimming makes a whitespace-only value
        // count as blank and lets padded numbers such as " 7 " parse.
        string? raw = GetConfig(VirtualizorConfigKeys.ServerId)?.Trim();
        if (string.IsNullOrEmpty(raw))
        {
            // A blank or missing setting selects node 0 rather than refusing the create.
            return 0;
        }

        // For example, "7" yields node 7 and "abc" yields null, which CreateServerAsync turns into
        // a NotFound refusal.
        return VirtualizorIds.TryParseNonNegative(raw, out int node) ? node : null;
    }

    /// <summary>
    /// Per-call transport scoping: one client over this server's endpoint and one mark store for the server;
    /// no endpoint, no execution.
    /// </summary>
    private Task<TResult> OnPanelAsync<TResult>(
        PanelServerConnection server,
        TResult unusable,
        Func<IVirtualizorApi, IVirtualizorMarks, Task<TResult>> run)
    {
        // TryCreate gives null when the server connection cannot yield an endpoint. The property
        // pattern binds the non-null value for use below.
        if (VirtualizorEndpoint.TryCreate(server) is not { } endpoint)
        {
            // The run delegate is never invoked on this path, so no transport client or mark store
            // is created and the panel is not contacted.
            return Task.FromResult(unusable);
        }

        // A new client is built on every call from the transport's client for this server, the
        // endpoint, the shared clock, the provider's logger and the default limits; nothing is
        // cached between calls.
        var client = new VirtualizorApiClient(_transport.CreateClient(server), endpoint, _time, Logger, VirtualizorLimits.Default);
        // The mark store is keyed by server.ServerId so marks for different servers stay apart in
        // the shared store. The delegate's task is returned as is, with no await or error handling
        // added here.
        return run(client, new VirtualizorMarkStore(_store, server.ServerId));
    }
}
