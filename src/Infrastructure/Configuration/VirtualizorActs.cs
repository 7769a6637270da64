/*
 * Fixed strings for building Virtualizor API requests: endpoint names, query keys and the values
 * those keys take.
 */
namespace Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure.Configuration;

internal static class VirtualizorActs
{
    /// <summary>
    /// Key whose value picks the endpoint, one of the names from Servers through Tasks.
    /// </summary>
    public const string Act = "act";

    public const string AdminKey = "adminapikey";

    public const string AdminPassword = "adminapipass";

    /// <summary>
    /// Format is the key and Json its value, asking for JSON responses.
    /// </summary>
    public const string Format = "api";

    public const string Json = "json";

    public const string Signature = "apikey";

    public const string Servers = "vs";

    public const string ManageServer = "managevps";

    public const string AddServer = "addvs";

    public const string EditServer = "editvs";

    public const string Rebuild = "rebuild";

    public const string Plans = "plans";

    public const string Templates = "ostemplates";

    public const string Bandwidth = "vsbandwidth";

    public const string Vnc = "vnc";

    public const string VncServer = "novnc";

    public const string Tasks = "tasks";

    /// <summary>
    /// Value for TaskAction that picks out rebuild tasks.
    /// </summary>
    public const string RebuildTaskAction = "rebuildvs";

    public const string Page = "page";

    public const string PageSize = "reslen";

    public const string VpsId = "vpsid";

    public const string NodeId = "serid";

    public const string Status = "vs_status";

    public const string Action = "action";

    /// <summary>
    /// Start through Delete are the values for the Action key.
    /// </summary>
    public const string Start = "start";

    public const string Stop = "stop";

    public const string Restart = "restart";

    public const string Suspend = "suspend";

    public const string Unsuspend = "unsuspend";

    public const string Delete = "delete";

    public const string VmIds = "vm_ids";

    /// <summary>
    /// Same string as Action, so both constants name a single parameter.
    /// </summary>
    public const string TaskAction = "action";

    public const string TaskStatus = "status";

    public const string SortColumn = "sortcolumn";

    public const string SortBy = "sortby";

    public const string TaskId = "actid";

    /// <summary>
    /// Value for SortBy; descending order puts the newest entries first.
    /// </summary>
    public const string Descending = "desc";

    public const string Error = "error";

    public const string Done = "done";
}
