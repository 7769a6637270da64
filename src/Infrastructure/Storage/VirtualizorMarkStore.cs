/*
 * Keeps per-server state in the host's plugin key-value store. It holds a suspended flag that
 * counts as set whenever its key exists, a pending rebuild that stores the task number to wait
 * beyond, and the hostname a create used for each service. A stored rebuild number is parsed with
 * NumberStyles.None, so a missing, signed or padded value reads as null. Server marks are keyed by
 * panel, server and mark kind through VirtualizorMarkKeys.For. Hostnames are keyed by panel and
 * service through VirtualizorMarkKeys.Create, so ClearServerAsync does not touch them.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Virtualizor.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure.Storage;

/// <summary>
/// Plugin storage behind the marks; the panel identifier joins every key.
/// </summary>
internal sealed class VirtualizorMarkStore : IVirtualizorMarks
{
    private readonly IPluginStore _store;
    /// <summary>
    /// Panel server identifier joined into every key, so two panels sharing one store keep separate
    /// marks for the same server number.
    /// </summary>
    private readonly int _panelId;

    /// <summary>Creates the store for one panel server.</summary>
    public VirtualizorMarkStore(IPluginStore store, int panelId)
    {
        _store = store;
        _panelId = panelId;
    }

    /// <inheritdoc />
    public async Task<bool> IsSuspendedAsync(int vpsId, CancellationToken ct) =>
        await _store.GetAsync(Key(vpsId, VirtualizorMark.Suspended), ct) is not null;

    /// <inheritdoc />
    public async Task SetSuspendedAsync(int vpsId, bool suspended, CancellationToken ct)
    {
        var key = Key(vpsId, VirtualizorMark.Suspended);
        // Suspension is recorded only by the key's presence, since IsSuspendedAsync ignores the
        // stored value; false must therefore remove the key rather than write a different value.
        if (suspended)
        {
            await _store.SetAsync(key, VirtualizorMarkKeys.SetValue, ct);
        }
        else
        {
            await _store.RemoveAsync(key, ct);
        }
    }

    /// <inheritdoc />
    public async Task<long?> PendingRebuildAsync(int vpsId, CancellationToken ct) =>
        long.TryParse(
            await _store.GetAsync(Key(vpsId, VirtualizorMark.Rebuilding), ct),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var afterTaskId) ? afterTaskId : null;

    /// <inheritdoc />
    public Task SetPendingRebuildAsync(int vpsId, long afterTaskId, CancellationToken ct) =>
        _store.SetAsync(
            Key(vpsId, VirtualizorMark.Rebuilding),
            afterTaskId.ToString(CultureInfo.InvariantCulture),
            ct);

    /// <inheritdoc />
    public async Task ClearPendingRebuildAsync(int vpsId, CancellationToken ct) =>
        await _store.RemoveAsync(Key(vpsId, VirtualizorMark.Rebuilding), ct);

    /// <inheritdoc />
    public Task<string?> CreatedHostnameAsync(int serviceId, CancellationToken ct) =>
        _store.GetAsync(VirtualizorMarkKeys.Create(_panelId, serviceId), ct);

    /// <inheritdoc />
    public Task SetCreatedHostnameAsync(int serviceId, string hostname, CancellationToken ct) =>
        _store.SetAsync(VirtualizorMarkKeys.Create(_panelId, serviceId), hostname, ct);

    /// <inheritdoc />
    public async Task ClearCreatedHostnameAsync(int serviceId, CancellationToken ct) =>
        await _store.RemoveAsync(VirtualizorMarkKeys.Create(_panelId, serviceId), ct);

    /// <inheritdoc />
    public async Task ClearServerAsync(int vpsId, CancellationToken ct)
    {
        // Walks every value of the mark enum, so a mark kind added to the enum is cleared here as
        // well.
        foreach (var mark in Enum.GetValues<VirtualizorMark>())
        {
            await _store.RemoveAsync(Key(vpsId, mark), ct);
        }
    }

    private string Key(int vpsId, VirtualizorMark mark)
        => VirtualizorMarkKeys.For(_panelId, vpsId, mark);
}
