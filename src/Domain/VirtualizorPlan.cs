/*
 * Describes a plan by id and name, with optional core, RAM and space sizes.
 */
namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain;

public sealed record VirtualizorPlan(int Id, string Name, int? Cores, long? RamMb, long? SpaceGb);
