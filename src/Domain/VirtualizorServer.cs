using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

/// <summary>
/// A Virtualizor guest as this plugin reports it, on whatever node the panel keeps it.
/// </summary>
/// <param name="Id">The guest's identifier here.</param>
/// <param name="Hostname">The fully-qualified domain name the guest carries.</param>
/// <param name="OwnerId">The owner the guest belongs to.</param>
/// <param name="NodeId">The node the guest runs on, or zero when it is not placed.</param>
/// <param name="Power">Whether the guest is running or stopped.</param>
/// <param name="IpAddress">
/// The primary address the guest holds, or <see langword="null"/> when it holds none.
/// </param>
/// <param name="Ipv6Address">
/// The primary IPv6 address the guest holds, or <see langword="null"/> when it holds none.
/// </param>
/// <param name="RamMb">
/// The guest's memory in megabytes, or <see langword="null"/> when the panel withheld it.
/// </param>
/// <param name="DiskGb">
/// The guest's disk in gigabytes, or <see langword="null"/> when the panel withheld it.
/// </param>
public sealed record VirtualizorServer(
    int Id,
    string Hostname,
    int OwnerId,
    int NodeId,
    VirtualizorPowerState Power,
    string? IpAddress,
    string? Ipv6Address,
    long? RamMb,
    long? DiskGb);
