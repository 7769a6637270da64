// Stand-in for a Virtualizor panel (a server that commands hypervisors, not rebuilt): the admin
// API acts the plug-in's client sends, each doing its work on in-memory servers, plans, OS
// templates, tasks and bandwidth figures.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace VirtualizorPanel;

public sealed record PanelPlan(int Id, string Name, long Ram, long Space, int Cores, long Bandwidth);

public sealed record PanelTemplate(int Id, string Name);

/// <summary>The admin key and password the panel accepts, and the plans and templates it offers.</summary>
public sealed record PanelSettings(string AdminKey, string AdminPass, List<PanelPlan> Plans, List<PanelTemplate> Templates);

public sealed class Panel(PanelSettings settings)
{
    private const int DefaultPageSize = 50;
    private const int FirstVncPort = 5900;
    private const string RebuildAction = "rebuildvs";
    private const int TaskCompleted = 2;

    private readonly SortedDictionary<int, Server> _servers = [];
    private readonly List<PanelTask> _tasks = [];
    private readonly Lock _gate = new();
    private int _lastServerId;
    private long _lastTaskId;
    private int _lastAddress;

    /// <summary>The JSON answer to one call; <paramref name="host"/> is the address the caller reached.</summary>
    public JsonObject Answer(IReadOnlyDictionary<string, string> args, string host)
    {
        lock (_gate)
        {
            if (!Authenticated(args))
            {
                return Error("the admin API key or password is wrong");
            }

            return args.GetValueOrDefault("act") switch
            {
                "vs" => Servers(args),
                "managevps" => Find(args, "vpsid") is { } server ? new JsonObject { ["vps"] = Details(server) } : [],
                "addvs" => Add(args),
                "rebuild" => Rebuild(args),
                "editvs" => Edit(args),
                "plans" => new JsonObject { ["plans"] = Keyed(Page(settings.Plans, args), plan => plan.Id, PlanRow) },
                "ostemplates" => new JsonObject { ["ostemplates"] = Keyed(settings.Templates, os => os.Id, os => new JsonObject { ["osid"] = os.Id, ["name"] = os.Name }) },
                "vsbandwidth" => Bandwidth(args),
                "vnc" => Find(args, "novnc") is { } server
                    ? new JsonObject { ["info"] = new JsonObject { ["vnc_hostname"] = host, ["port"] = FirstVncPort + server.Id, ["password"] = server.VncPassword } }
                    : Error("no such server"),
                "tasks" => Tasks(args),
                _ => Error("unknown act"),
            };
        }
    }

    /// <summary>The signature is an 8-character salt, then the lowercase MD5 hex of password + salt.</summary>
    private bool Authenticated(IReadOnlyDictionary<string, string> args) =>
        args.GetValueOrDefault("adminapikey") == settings.AdminKey
        && args.GetValueOrDefault("adminapipass") == settings.AdminPass
        && args.GetValueOrDefault("apikey") is { Length: 40 } signature
        && signature[8..] == Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(settings.AdminPass + signature[..8])));

    /// <summary>The act "vs": a power reading, a power order, suspend, unsuspend, delete, or the list.</summary>
    private JsonObject Servers(IReadOnlyDictionary<string, string> args)
    {
        if (args.ContainsKey("vs_status"))
        {
            var status = new JsonObject();
            if (Find(args, "vs_status") is { } read)
            {
                status[Key(read.Id)] = read.Running ? 1 : 0;
            }

            return new JsonObject { ["status"] = status };
        }

        // A power order names its server by vpsid; suspend, unsuspend and delete by themselves.
        var named = args.ContainsKey("action") ? "vpsid" : new[] { "suspend", "unsuspend", "delete" }.FirstOrDefault(args.ContainsKey);
        if (named is null)
        {
            return new JsonObject { ["vs"] = Keyed(Page(_servers.Values, args), server => server.Id, Row) };
        }

        if (Find(args, named) is not { } server)
        {
            return Error("no such server");
        }

        switch (args.GetValueOrDefault("action") ?? named)
        {
            case "start" or "restart" when server.Suspended:
                return Error("the server is suspended");
            case "start" or "restart":
                // Power changes take effect at once and are only flags here, unlike a real panel,
                // where the hypervisor boots or shuts down the guest over time.
                server.Running = true;
                break;
            case "stop":
                server.Running = false;
                break;
            case "suspend":
                server.Suspended = true;
                server.Running = false;
                break;
            case "unsuspend":
                server.Suspended = false;
                break;
            case "delete":
                _servers.Remove(server.Id);
                break;
            default:
                return Error("unknown action");
        }

        return Done();
    }

    private JsonObject Add(IReadOnlyDictionary<string, string> args)
    {
        if (settings.Plans.FirstOrDefault(plan => plan.Id == Number(args, "plid")) is not { } chosen
            || !settings.Templates.Any(os => os.Id == Number(args, "osid"))
            || Number(args, "uid") is not { } uid
            || uid <= 0
            || args.GetValueOrDefault("hostname") is not { Length: > 0 } hostname
            || args.GetValueOrDefault("rootpass") is not { Length: > 0 } password)
        {
            return Error("the server cannot be made as asked");
        }

        var server = new Server
        {
            Id = ++_lastServerId,
            Uid = uid,
            Node = Number(args, "serid") ?? 0,
            Os = Number(args, "osid")!.Value,
            Hostname = hostname,
            Password = password,
            SshKey = args.GetValueOrDefault("sshkey"),
            VncPassword = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)),
            Ram = chosen.Ram,
            Space = chosen.Space,
            Cores = chosen.Cores,
            BandwidthLimit = chosen.Bandwidth,
            Running = true,
        };
        for (var count = Number(args, "num_ips") ?? 1; count > 0; count--)
        {
            // Documentation addresses (192.0.2.0/24 and on), handed out in turn.
            var next = _lastAddress++;
            // Addresses come from this counter shared by all servers, unlike a real Virtualizor
            // panel, which assigns them from the IP pools configured on it.
            server.Ips.Add($"192.0.{2 + next / 250}.{next % 250 + 1}");
        }

        _servers[server.Id] = server;
        var done = Done();
        done["vs_info"] = new JsonObject { ["vpsid"] = server.Id };
        return done;
    }

    private JsonObject Rebuild(IReadOnlyDictionary<string, string> args)
    {
        if (Find(args, "vpsid") is not { } server
            || !settings.Templates.Any(os => os.Id == Number(args, "osid"))
            || args.GetValueOrDefault("newpass") is not { Length: > 0 } password
            || password != args.GetValueOrDefault("conf"))
        {
            return Error("the server cannot be rebuilt as asked");
        }

        server.Os = Number(args, "osid")!.Value;
        server.Password = password;
        server.SshKey = args.GetValueOrDefault("sshkey");
        // The OS, password and key change at once and the task is logged as already completed,
        // unlike a real panel, where a rebuild reinstalls the disk over time and its task stays in
        // progress until it ends.
        _tasks.Add(new PanelTask(++_lastTaskId, server.Id, RebuildAction, TaskCompleted));
        return Done();
    }

    private JsonObject Edit(IReadOnlyDictionary<string, string> args)
    {
        if (Find(args, "vpsid") is not { } server)
        {
            return Error("no such server");
        }

        server.Ram = Number(args, "ram") ?? server.Ram;
        server.Space = Number(args, "space") ?? server.Space;
        server.Cores = Number(args, "cores") ?? server.Cores;
        return Done();
    }

    private JsonObject Bandwidth(IReadOnlyDictionary<string, string> args)
    {
        var usage = new JsonObject();
        if (Find(args, "vm_ids") is { } server)
        {
            usage[Key(server.Id)] = new JsonObject { ["used"] = server.BandwidthUsed, ["limit"] = server.BandwidthLimit };
        }

        return new JsonObject { ["vpsusage"] = usage };
    }

    /// <summary>Tasks filtered by vpsid, action and status, newest first, reslen rows.</summary>
    private JsonObject Tasks(IReadOnlyDictionary<string, string> args)
    {
        var rows = _tasks
            .Where(task => !args.ContainsKey("vpsid") || task.VpsId == Number(args, "vpsid"))
            .Where(task => !args.ContainsKey("action") || task.Action == args["action"])
            .Where(task => !args.ContainsKey("status") || task.Status == Number(args, "status"))
            .OrderByDescending(task => task.ActId)
            .Take(Number(args, "reslen") is > 0 and var size ? size : DefaultPageSize);
        return new JsonObject
        {
            ["tasks"] = Keyed(rows, task => task.ActId, task => new JsonObject
            {
                ["actid"] = task.ActId, ["vpsid"] = task.VpsId, ["action"] = task.Action, ["status"] = task.Status,
            }),
        };
    }

    /// <summary>The page the call asks for; a page below 1 is the first.</summary>
    private static IEnumerable<T> Page<T>(IEnumerable<T> items, IReadOnlyDictionary<string, string> args)
    {
        var size = Number(args, "reslen") is > 0 and var asked ? asked : DefaultPageSize;
        var page = Math.Max(1, Number(args, "page") ?? 1);
        return items.Skip((page - 1) * size).Take(size);
    }

    private static JsonObject Keyed<T>(IEnumerable<T> items, Func<T, long> id, Func<T, JsonNode> row)
    {
        var keyed = new JsonObject();
        foreach (var item in items)
        {
            keyed[Key(id(item))] = row(item);
        }

        return keyed;
    }

    private static JsonObject Row(Server server) => new()
    {
        ["vpsid"] = server.Id,
        ["uid"] = server.Uid,
        ["serid"] = server.Node,
        ["hostname"] = server.Hostname,
        ["ip"] = server.Ips.FirstOrDefault(),
    };

    private static JsonObject Details(Server server)
    {
        var details = Row(server);
        details["osid"] = server.Os;
        details["ram"] = server.Ram;
        details["space"] = server.Space;
        details["cores"] = server.Cores;
        details["ips"] = Keyed(server.Ips.Select((ip, index) => (ip, index)), pair => pair.index + 1, pair => JsonValue.Create(pair.ip));
        return details;
    }

    private static JsonObject PlanRow(PanelPlan plan) => new()
    {
        ["plid"] = plan.Id, ["plan_name"] = plan.Name, ["ram"] = plan.Ram, ["space"] = plan.Space, ["cores"] = plan.Cores,
    };

    private Server? Find(IReadOnlyDictionary<string, string> args, string name) =>
        Number(args, name) is { } id && _servers.TryGetValue(id, out var server) ? server : null;

    private static int? Number(IReadOnlyDictionary<string, string> args, string name) =>
        int.TryParse(args.GetValueOrDefault(name), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static string Key(long id) => id.ToString(CultureInfo.InvariantCulture);

    private static JsonObject Done() => new() { ["done"] = true };

    private static JsonObject Error(string message) => new() { ["error"] = new JsonArray(message) };

    private sealed class Server
    {
        public int Id { get; init; }
        public int Uid { get; init; }
        public int Node { get; init; }
        public int Os { get; set; }
        public string Hostname { get; init; } = "";
        public string Password { get; set; } = "";
        public string? SshKey { get; set; }
        public string VncPassword { get; init; } = "";
        public long Ram { get; set; }
        public long Space { get; set; }
        public int Cores { get; set; }
        /// <summary>
        /// This is never set after creation, so every server reports zero bandwidth used, unlike a
        /// real panel, which reports the traffic it has measured.
        /// </summary>
        public long BandwidthUsed { get; init; }
        public long BandwidthLimit { get; init; }
        public List<string> Ips { get; } = [];
        public bool Running { get; set; }
        public bool Suspended { get; set; }
    }

    private sealed record PanelTask(long ActId, int VpsId, string Action, int Status);
}
