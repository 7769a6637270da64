/*
 * Holds one server from a listing: id, hostname, owner id and an optional IP address.
 */
namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

public sealed record VirtualizorListedServer(int Id, string Hostname, int OwnerId, string? IpAddress);
