using System;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure.Configuration;

/// <summary>
/// Bounds keeping every panel round trip inside the host's outbound window: a slow panel can
/// neither hold a request forever nor grow the response held in memory, and a list never
/// grows without limit.
/// </summary>
/// <param name="Deadline">Whole round trip, continuation pages included.</param>
/// <param name="MaxBodyBytes">Largest reply accepted, whatever its media type.</param>
/// <param name="PollInterval">Delay between work checks.</param>
/// <param name="ChangeWait">Longest to wait for an accepted change to be visible.</param>
/// <param name="PageSize">Inventory entries asked for in one request.</param>
/// <param name="MaxPages">Continuation pages followed for one cycle, so a misreporting panel cannot loop.</param>
internal sealed record VirtualizorLimits(
    TimeSpan Deadline,
    int MaxBodyBytes,
    TimeSpan PollInterval,
    TimeSpan ChangeWait,
    int PageSize,
    int MaxPages)
{
    /// <summary>Shipped bounds.</summary>
    public static VirtualizorLimits Default { get; } = new(
        Deadline: TimeSpan.FromSeconds(30),
        MaxBodyBytes: 4 * 1_048_576,
        PollInterval: TimeSpan.FromSeconds(3),
        ChangeWait: TimeSpan.FromSeconds(90),
        PageSize: 50,
        MaxPages: 400);
}
