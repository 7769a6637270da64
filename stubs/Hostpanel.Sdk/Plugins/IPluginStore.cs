// Stand-in for the host's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the members
// the plug-in and the example call.
namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>The host's key/value store for a plug-in's own state.</summary>
public interface IPluginStore
{
    Task<string?> GetAsync(string key, CancellationToken ct);

    Task SetAsync(string key, string value, CancellationToken ct);

    Task RemoveAsync(string key, CancellationToken ct);
}
