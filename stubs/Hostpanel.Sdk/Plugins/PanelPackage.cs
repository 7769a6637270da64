// Stand-in for the host's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the members
// the plug-in and the example call.
namespace Hostpanel.Sdk.Plugins.Panels;

/// <summary>A package of the host; its Name is what the plug-in reads the panel's plan from.</summary>
public sealed record PanelPackage(string Name);
