/*
 * Contract for calls to a Virtualizor panel: reading servers, plans and OS images, creating and
 * changing servers, and tracking rebuild tasks. Every method is asynchronous and takes a
 * CancellationToken. Most methods wrap their outcome in a VirtualizorResult, which is generic when
 * data comes back. Only NewestRebuildTaskAsync and RebuildTaskStateAsync return plain values.
 */
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Application.Interfaces;

public interface IVirtualizorApi
{
    int OwnerId { get; }

    Task<VirtualizorResult<VirtualizorServer>> GetServerAsync(int id, CancellationToken ct);

    Task<VirtualizorResult<VirtualizorPage<VirtualizorListedServer>>> ListServersAsync(int page, CancellationToken ct);

    /// <summary>
    /// Returns a list, so one hostname may match several servers or none.
    /// </summary>
    Task<VirtualizorResult<IReadOnlyList<VirtualizorListedServer>>> FindByHostnameAsync(string hostname, CancellationToken ct);

    Task<VirtualizorResult<IReadOnlyList<VirtualizorPlan>>> ListPlansAsync(CancellationToken ct);

    Task<VirtualizorResult<IReadOnlyList<VirtualServerImage>>> ListImagesAsync(CancellationToken ct);

    Task<VirtualizorResult<VirtualizorCreatedServer>> CreateServerAsync(VirtualizorNewServer server, CancellationToken ct);

    /// <summary>
    /// Power actions take the whole server record, while suspend, unsuspend, delete and rebuild
    /// need only its id.
    /// </summary>
    Task<VirtualizorResult> StartAsync(VirtualizorServer server, CancellationToken ct);

    Task<VirtualizorResult> StopAsync(VirtualizorServer server, CancellationToken ct);

    Task<VirtualizorResult> RestartAsync(VirtualizorServer server, CancellationToken ct);

    Task<VirtualizorResult> SuspendAsync(int id, CancellationToken ct);

    Task<VirtualizorResult> UnsuspendAsync(int id, CancellationToken ct);

    Task<VirtualizorResult> DeleteAsync(int id, CancellationToken ct);

    Task<VirtualizorResult> RebuildAsync(int id, int osId, string rootPassword, string sshKey, CancellationToken ct);

    Task<VirtualizorResult> ApplyPlanAsync(int id, VirtualizorPlan plan, CancellationToken ct);

    Task<VirtualizorResult<VirtualizorBandwidth>> GetBandwidthAsync(int id, CancellationToken ct);

    Task<VirtualizorResult<VirtualizorVnc>> GetVncAsync(int id, CancellationToken ct);

    /// <summary>
    /// Returns a task id as a long, the same type that RebuildTaskStateAsync takes as afterTaskId
    /// and IVirtualizorMarks.SetPendingRebuildAsync accepts.
    /// </summary>
    Task<long> NewestRebuildTaskAsync(int id, CancellationToken ct);

    Task<VirtualizorTaskState?> RebuildTaskStateAsync(int id, long afterTaskId, CancellationToken ct);
}
