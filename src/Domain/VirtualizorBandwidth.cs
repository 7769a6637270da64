/*
 * Carries a server's used and limit bandwidth figures as one immutable value.
 */
namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

public sealed record VirtualizorBandwidth(long UsedMb, long LimitMb);
