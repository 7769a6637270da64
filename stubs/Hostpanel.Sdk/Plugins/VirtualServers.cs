// Stand-in for the host's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the members
// the plug-in and the example call.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Panels;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Hostpanel.Sdk.Plugins.VirtualServers;

public sealed record VirtualServerCreateContext(
    PanelServerConnection Server,
    PanelService Service,
    string? Name,
    PanelPackage Plan,
    string? ImageId,
    string? RootPassword,
    string? SshPublicKey,
    IReadOnlyDictionary<string, string>? ProductOptions);

public sealed record VirtualServerRebuildContext(
    PanelServerConnection Server,
    PanelService Service,
    string? ImageId,
    string? RootPassword,
    string? SshPublicKey);

public sealed record VirtualServerCatalogContext(PanelServerConnection Server);

/// <summary>A server made for a service: the id the host keeps as its ProvisioningRef.</summary>
public sealed record VirtualServerInstance(string Id, string? Ipv4Address, string? Ipv6Address, string? RootPassword);

/// <summary>A root password the panel set, or null when the caller's own stands.</summary>
public sealed class VirtualServerRootPassword
{
    public VirtualServerRootPassword(string? password) => Password = password;

    public string? Password { get; }
}

public sealed record VirtualServerImage(string Id, string Name);

/// <summary>A plan the panel offers: Name is what the host hands back as a package name.</summary>
public sealed record VirtualServerPlan(string Name, string Label, int? Cores, long? MemoryBytes, long? DiskBytes);

public sealed record VirtualServerConsole(string Host, int Port, string? Password);

public sealed record VirtualServerUsage(
    bool Running,
    bool Suspended,
    long? MemoryBytes,
    long? DiskBytes,
    long? BandwidthUsedBytes,
    long? BandwidthLimitBytes,
    DateTimeOffset ReadAt);

/// <summary>The jobs the host calls a virtual-server plug-in for.</summary>
public interface IVirtualServerListPlugin
{
    Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateServerAsync(VirtualServerCreateContext context, CancellationToken ct);

    Task<PanelActionResult> StartServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> StopServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> RebootServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> SuspendServerAsync(PanelSuspendContext context, CancellationToken ct);

    Task<PanelActionResult> UnsuspendServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> TerminateServerAsync(PanelTerminateContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildServerAsync(VirtualServerRebuildContext context, CancellationToken ct);

    Task<PanelActionResult> ChangePlanAsync(PanelChangePackageContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(PanelChangePasswordContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> CreateConsoleSessionAsync(PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> GetServerUsageAsync(PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(VirtualServerCatalogContext context, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(VirtualServerCatalogContext context, CancellationToken ct);

    Task<PanelConnectionTestResult> TestServerConnectionAsync(PanelTestConnectionContext context, CancellationToken ct);

    Task<PanelAccountListResult> ListServersAsync(PanelListAccountsContext context, CancellationToken ct);
}
