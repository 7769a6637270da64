/*
 * Stored per-server flags: suspension, a pending rebuild recorded by task id, and the hostname set
 * at creation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Application.Interfaces;

public interface IVirtualizorMarks
{
    Task<bool> IsSuspendedAsync(int vpsId, CancellationToken ct);

    Task SetSuspendedAsync(int vpsId, bool suspended, CancellationToken ct);

    Task<long?> PendingRebuildAsync(int vpsId, CancellationToken ct);

    Task SetPendingRebuildAsync(int vpsId, long afterTaskId, CancellationToken ct);

    Task ClearPendingRebuildAsync(int vpsId, CancellationToken ct);

    /// <summary>
    /// Keyed by service id, unlike the suspension and rebuild members, which take a VPS id.
    /// </summary>
    Task<string?> CreatedHostnameAsync(int serviceId, CancellationToken ct);

    Task SetCreatedHostnameAsync(int serviceId, string hostname, CancellationToken ct);

    Task ClearCreatedHostnameAsync(int serviceId, CancellationToken ct);

    Task ClearServerAsync(int vpsId, CancellationToken ct);
}
