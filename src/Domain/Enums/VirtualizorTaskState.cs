/*
 * States a task can report, as returned by RebuildTaskStateAsync.
 */
namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;

public enum VirtualizorTaskState
{
    InProgress = 1,

    Completed = 2,

    Errored = 3
}
