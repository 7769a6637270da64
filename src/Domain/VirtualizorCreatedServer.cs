/*
 * Holds the numeric id returned for a newly created server.
 */
namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

public sealed record VirtualizorCreatedServer(int Id);
