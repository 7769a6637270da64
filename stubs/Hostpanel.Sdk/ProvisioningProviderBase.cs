// Stand-in for the host's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the members
// the plug-in calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>Base of a provisioning plug-in: its id, its own settings and its logger.</summary>
public abstract class ProvisioningProviderBase
{
    private readonly string _pluginId;
    private readonly IConfiguration _configuration;

    protected ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        _pluginId = pluginId;
        _configuration = configuration;
        Logger = logger;
    }

    protected ILogger Logger { get; }

    /// <summary>The plug-in's own setting: <c>key</c> under the section named by the plug-in id.</summary>
    protected string? GetConfig(string key) => _configuration[$"{_pluginId}:{key}"];
}
