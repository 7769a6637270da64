/*
 * Carries one page of items and whether more pages follow.
 */
namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

public sealed record VirtualizorPage<T>(IReadOnlyList<T> Items, bool HasMore);
