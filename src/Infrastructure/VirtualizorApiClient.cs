/*
 * Wraps a Virtualizor panel's HTTP API behind IVirtualizorApi. Each method builds a
 * VirtualizorCall, sends it through one shared VirtualizorSender, and maps the answer's Root with
 * VirtualizorWireMapper into a VirtualizorResult. Failures the sender reports are passed on as
 * Fail results, while answers that cannot be interpreted throw VirtualizorApiException of kind
 * Unexpected. Start, stop and delete do not return as soon as the request is accepted: they poll
 * the power status through WaitAsync until the wanted state appears or the ChangeWait deadline
 * passes. Listings read pages up to MaxPages, and rebuild progress is read from the panel's task
 * list, newest rebuild task first.
 */
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Virtualizor.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure;

/// <summary>
/// Talks to Virtualizor over its HTTP API.
/// </summary>
internal sealed class VirtualizorApiClient : IVirtualizorApi
{
    /// <summary>
    /// Shared by GetServerAsync and ReadPowerAsync, so the status read and the detail read report
    /// under the same operation name.
    /// </summary>
    private const string GetServerOperation = "get server";
    private const string ListServersOperation = "list servers";

    /// <summary>
    /// Every request in this class goes through this one sender, which is built from the same
    /// client, endpoint, logger, limits and clock passed to the constructor.
    /// </summary>
    private readonly VirtualizorSender _sender;
    /// <summary>
    /// Both the wait deadline and the delay between polls come from this clock, so they always
    /// agree.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Supplies PageSize and MaxPages for listings, and ChangeWait and PollInterval for the power
    /// and delete waits.
    /// </summary>
    private readonly VirtualizorLimits _limits;

    public VirtualizorApiClient(
        HttpClient client,
        VirtualizorEndpoint endpoint,
        TimeProvider time,
        ILogger logger,
        VirtualizorLimits limits)
    {
        _sender = new VirtualizorSender(client, endpoint, logger, limits, time);
        _time = time;
        _limits = limits;
        // FindByHostnameAsync keeps only listed servers whose OwnerId equals this value.
        OwnerId = endpoint.OwnerId;
    }

    public int OwnerId { get; }

    /// <inheritdoc />
    public async Task<VirtualizorResult<VirtualizorServer>> GetServerAsync(
        int id,
        CancellationToken ct)
    {
        // The power status is read first, so each call makes two requests. If the status read
        // fails, including NotFound, its failure is returned and the detail request is never sent.
        VirtualizorResult<VirtualizorPowerReading> power = await ReadPowerAsync(id, ct);
        if (power.Failure is { } powerFailure)
        {
            return VirtualizorResult<VirtualizorServer>.Fail(powerFailure);
        }

        VirtualizorResult<VirtualizorAnswer> answer = await _sender.SendAsync(
            VirtualizorCall.Get(GetServerOperation, VirtualizorActs.ManageServer, Arg(VirtualizorActs.VpsId, id)),
            ct);
        if (answer.Failure is { } failure)
        {
            return VirtualizorResult<VirtualizorServer>.Fail(failure);
        }

        // The mapper gets the state from the first request and folds it into the server. A null
        // result means the answer held no server for this id, which is reported as NotFound rather
        // than thrown.
        VirtualizorServer? server = VirtualizorWireMapper.Server(answer.Value.Root, id, power.Value.State);
        return server is null
            ? VirtualizorResult<VirtualizorServer>.Fail(VirtualizorFailure.NotFound)
            : VirtualizorResult<VirtualizorServer>.Accept(server);
    }

    /// <inheritdoc />
    public async Task<VirtualizorResult<VirtualizorPage<VirtualizorListedServer>>> ListServersAsync(
        int page,
        CancellationToken ct)
    {
        // Reads a single page, with its size set by PageSize, and does not follow further pages
        // itself.
        VirtualizorResult<VirtualizorAnswer> answer = await _sender.SendAsync(
            VirtualizorCall.Get(ListServersOperation, VirtualizorActs.Servers, Arg(VirtualizorActs.Page, page), Arg(VirtualizorActs.PageSize, _limits.PageSize)),
            ct);
        if (answer.Failure is { } failure)
        {
            return VirtualizorResult<VirtualizorPage<VirtualizorListedServer>>.Fail(failure);
        }

        IReadOnlyList<VirtualizorListedServer> items = VirtualizorWireMapper.ListedServers(answer.Value.Root);
        // Counts raw "vs" rows rather than mapped items, so the result does not depend on how many
        // items the mapper produced. With PageSize 50, a page of exactly 50 rows sets hasMore even
        // when nothing follows, which costs the caller one more request that returns fewer rows.
        bool hasMore = VirtualizorWireMapper.Rows(answer.Value.Root, "vs").Count() >= _limits.PageSize;
        return VirtualizorResult<VirtualizorPage<VirtualizorListedServer>>.Accept(
            new VirtualizorPage<VirtualizorListedServer>(items, hasMore));
    }

    /// <inheritdoc />
    public async Task<VirtualizorResult<IReadOnlyList<VirtualizorListedServer>>> FindByHostnameAsync(
        string hostname,
        CancellationToken ct)
    {
        // Found once, kept once, even when the panel reports it on two pages.
        var found = new Dictionary<int, VirtualizorListedServer>();

        // Pages are numbered from 1, and at most MaxPages requests are made.
        for (int page = 1; page <= _limits.MaxPages; page++)
        {
            VirtualizorResult<VirtualizorPage<VirtualizorListedServer>> listing =
                await ListServersAsync(page, ct);
            if (listing.Failure is { } failure)
            {
                return VirtualizorResult<IReadOnlyList<VirtualizorListedServer>>.Fail(failure);
            }

            // Matches on owner and on hostname, ignoring case with ordinal comparison, so "Web1"
            // matches "web1".
            foreach (VirtualizorListedServer server in listing.Value.Items.Where(
                server => server.OwnerId == OwnerId &&
                    string.Equals(server.Hostname, hostname, StringComparison.OrdinalIgnoreCase)))
            {
                // When the same id shows up twice, the first entry seen is kept and later
                // duplicates are ignored.
                found.TryAdd(server.Id, server);
            }

            if (!listing.Value.HasMore)
            {
                // The list comes in the dictionary's order of values, with no sort applied. If
                // nothing matched, it is an empty list rather than a failure.
                return VirtualizorResult<IReadOnlyList<VirtualizorListedServer>>.Accept(found.Values.ToList());
            }
        }

        // Reached only when every page from 1 through MaxPages reported HasMore. The method throws
        // here instead of returning a list that might be incomplete.
        throw new VirtualizorApiException(
            VirtualizorApiFailureKind.Unexpected,
            ListServersOperation,
            "the listing did not end within the pages the plugin reads");
    }

    /// <inheritdoc />
    public async Task<VirtualizorResult<IReadOnlyList<VirtualizorPlan>>> ListPlansAsync(
        CancellationToken ct)
    {
        // Plans are keyed by id, so a plan repeated on two pages is kept once, as the first copy
        // seen.
        var plans = new Dictionary<int, VirtualizorPlan>();

        // Ended by an incomplete page, bounded by the page limit all the same.
        for (int page = 1; page <= _limits.MaxPages; page++)
        {
            VirtualizorResult<VirtualizorAnswer> answer = await _sender.SendAsync(
                VirtualizorCall.Get("list plans", VirtualizorActs.Plans, Arg(VirtualizorActs.Page, page), Arg(VirtualizorActs.PageSize, _limits.PageSize)),
                ct);
            if (answer.Failure is { } failure)
            {
                return VirtualizorResult<IReadOnlyList<VirtualizorPlan>>.Fail(failure);
            }

            foreach (VirtualizorPlan plan in VirtualizorWireMapper.Plans(answer.Value.Root))
            {
                plans.TryAdd(plan.Id, plan);
            }

            // Same rule as the server listing: a page with fewer raw rows than PageSize is the
            // last. The loop reads pages 1 through MaxPages, as the server listing does, which is
            // MaxPages requests at most.
            if (VirtualizorWireMapper.Rows(answer.Value.Root, "plans").Count() < _limits.PageSize)
            {
                return VirtualizorResult<IReadOnlyList<VirtualizorPlan>>.Accept(plans.Values.ToList());
            }
        }

        throw new VirtualizorApiException(
            VirtualizorApiFailureKind.Unexpected,
            "list plans",
            "the listing did not end within the pages the plugin reads");
    }

    /// <inheritdoc />
    public async Task<VirtualizorResult<IReadOnlyList<VirtualServerImage>>> ListImagesAsync(
        CancellationToken ct)
    {
        // Templates come back from a single request, with no paging.
        VirtualizorResult<VirtualizorAnswer> answer = await _sender.SendAsync(
            VirtualizorCall.Get("list templates", VirtualizorActs.Templates),
            ct);

        return answer.Failure is { } failure
            ? VirtualizorResult<IReadOnlyList<VirtualServerImage>>.Fail(failure)
            : VirtualizorResult<IReadOnlyList<VirtualServerImage>>.Accept(
                VirtualizorWireMapper.Images(answer.Value.Root));
    }

    /// <inheritdoc />
    public async Task<VirtualizorResult<VirtualizorCreatedServer>> CreateServerAsync(
        VirtualizorNewServer server,
        CancellationToken ct)
    {
        // Numbers go through Arg and are formatted in the invariant culture. The hostname and root
        // password are sent as they are given.
        var arguments = new List<KeyValuePair<string, string>>
        {
            Arg("addvps", 1),
            Arg("uid", server.OwnerId),
            Arg(VirtualizorActs.NodeId, server.NodeId),
            Arg("plid", server.PlanId),
            Arg("osid", server.OsId),
            new("hostname", server.Hostname),
            new("rootpass", server.RootPassword),
            Arg("num_ips", server.Ipv4Count),
        };

        // The two SSH fields are added together and only when a key is given; without a key
        // neither field is sent.
        if (server.SshKey is { } sshKey)
        {
            arguments.Add(new KeyValuePair<string, string>("ssh_options", "add_ssh_keys"));
            arguments.Add(new KeyValuePair<string, string>("sshkey", sshKey));
        }

        // The act pair is passed apart from the server arguments, as the first list given to Post.
        VirtualizorResult<VirtualizorAnswer> answer = await _sender.SendAsync(
            VirtualizorCall.Post("create server", [new KeyValuePair<string, string>(VirtualizorActs.Act, VirtualizorActs.AddServer)], arguments),
            ct);
        if (answer.Failure is { } failure)
        {
            return VirtualizorResult<VirtualizorCreatedServer>.Fail(failure);
        }

        // The panel accepted the request, but if the answer holds no id there is nothing to
        // return, so this throws rather than returning a failure.
        int? created = VirtualizorWireMapper.CreatedId(answer.Value.Root);
        return created is { } id
            ? VirtualizorResult<VirtualizorCreatedServer>.Accept(new VirtualizorCreatedServer(id))
            : throw new VirtualizorApiException(
                VirtualizorApiFailureKind.Unexpected,
                "create server",
                "the answer names no new server");
    }

    /// <inheritdoc />
    public async Task<VirtualizorResult> StartAsync(VirtualizorServer server, CancellationToken ct)
    {
        // A failed start request is returned at once. Otherwise the method waits for Running, so
        // the result can be Unfinished even though the start request was accepted.
        VirtualizorResult result = await PowerAsync("start server", VirtualizorActs.Start, server, ct);
        return result.Failure is null
            ? await WaitForPowerAsync(server.Id, VirtualizorPowerState.Running, ct)
            : result;
    }

    /// <inheritdoc />
    public async Task<VirtualizorResult> StopAsync(VirtualizorServer server, CancellationToken ct)
    {
        // Works the same way as StartAsync but waits for Stopped. RestartAsync, by contrast,
        // returns as soon as its request is accepted, with no wait.
        VirtualizorResult result = await PowerAsync("stop server", VirtualizorActs.Stop, server, ct);
        return result.Failure is null
            ? await WaitForPowerAsync(server.Id, VirtualizorPowerState.Stopped, ct)
            : result;
    }

    /// <inheritdoc />
    public Task<VirtualizorResult> RestartAsync(VirtualizorServer server, CancellationToken ct) =>
        PowerAsync("restart server", VirtualizorActs.Restart, server, ct);

    /// <inheritdoc />
    public Task<VirtualizorResult> SuspendAsync(int id, CancellationToken ct) =>
        SendOnlyAsync(VirtualizorCall.Get("suspend server", VirtualizorActs.Servers, Arg(VirtualizorActs.Suspend, id)), ct);

    /// <inheritdoc />
    public Task<VirtualizorResult> UnsuspendAsync(int id, CancellationToken ct) =>
        SendOnlyAsync(VirtualizorCall.Get("unsuspend server", VirtualizorActs.Servers, Arg(VirtualizorActs.Unsuspend, id)), ct);

    /// <inheritdoc />
    public async Task<VirtualizorResult> DeleteAsync(int id, CancellationToken ct)
    {
        // After the delete request is accepted, the method polls until the status read reports
        // NotFound. Any other read failure counts as the server still being present and is retried
        // until the deadline.
        VirtualizorResult result = await SendOnlyAsync(VirtualizorCall.Get("delete server", VirtualizorActs.Servers, Arg(VirtualizorActs.Delete, id)), ct);
        return result.Failure is not null ? result : await WaitAsync(async () =>
            (await ReadPowerAsync(id, ct)).Failure == VirtualizorFailure.NotFound, ct);
    }

    /// <inheritdoc />
    public async Task<VirtualizorResult> RebuildAsync(
        int id,
        int osId,
        string rootPassword,
        string? sshKey,
        CancellationToken ct)
    {
        // The root password is sent twice, as both newpass and conf.
        var arguments = new List<KeyValuePair<string, string>>
        {
            Arg("reos", 1),
            Arg(VirtualizorActs.VpsId, id),
            Arg("osid", osId),
            new("newpass", rootPassword),
            new("conf", rootPassword),
        };

        // Only sshkey is added here, with no ssh_options field, which differs from how
        // CreateServerAsync adds its key.
        if (sshKey is not null)
        {
            arguments.Add(new KeyValuePair<string, string>("sshkey", sshKey));
        }

        // WriteAsync requires the answer's IsDone, so an accepted request without it throws
        // instead of succeeding.
        return await WriteAsync(
            VirtualizorCall.Post("rebuild server", [new KeyValuePair<string, string>(VirtualizorActs.Act, VirtualizorActs.Rebuild)], arguments),
            ct);
    }

    /// <inheritdoc />
    public Task<VirtualizorResult> ApplyPlanAsync(
        int id,
        VirtualizorPlan plan,
        CancellationToken ct)
    {
        // The server id appears both among these arguments and in the act list given to Post.
        var arguments = new List<KeyValuePair<string, string>>
        {
            Arg(VirtualizorActs.VpsId, id),
            Arg("editvps", 1),
        };

        // Each of ram, space and cores is sent only when the plan has a value for it. A plan with
        // none of them sends only the id and editvps.
        if (plan.RamMb is { } ram)
        {
            arguments.Add(Arg("ram", ram));
        }

        if (plan.SpaceGb is { } space)
        {
            arguments.Add(Arg("space", space));
        }

        if (plan.Cores is { } cores)
        {
            arguments.Add(Arg("cores", cores));
        }

        return WriteAsync(
            VirtualizorCall.Post("change plan", [new KeyValuePair<string, string>(VirtualizorActs.Act, VirtualizorActs.EditServer), Arg(VirtualizorActs.VpsId, id)], arguments),
            ct);
    }

    /// <inheritdoc />
    public async Task<VirtualizorResult<VirtualizorBandwidth>> GetBandwidthAsync(int id, CancellationToken ct)
    {
        // The server id is passed as the VmIds argument. If the answer maps to no bandwidth for
        // this id, the result is NotFound.
        VirtualizorResult<VirtualizorAnswer> answer = await _sender.SendAsync(
            VirtualizorCall.Get("read bandwidth", VirtualizorActs.Bandwidth, Arg(VirtualizorActs.VmIds, id)),
            ct);
        if (answer.Failure is { } failure)
        {
            return VirtualizorResult<VirtualizorBandwidth>.Fail(failure);
        }

        VirtualizorBandwidth? bandwidth = VirtualizorWireMapper.Bandwidth(answer.Value.Root, id);
        return bandwidth is not null
            ? VirtualizorResult<VirtualizorBandwidth>.Accept(bandwidth)
            : VirtualizorResult<VirtualizorBandwidth>.Fail(VirtualizorFailure.NotFound);
    }

    /// <inheritdoc />
    public async Task<VirtualizorResult<VirtualizorVnc>> GetVncAsync(int id, CancellationToken ct)
    {
        VirtualizorResult<VirtualizorAnswer> answer = await _sender.SendAsync(
            VirtualizorCall.Get("read vnc", VirtualizorActs.Vnc, Arg(VirtualizorActs.VncServer, id)),
            ct);
        if (answer.Failure is { } failure)
        {
            return VirtualizorResult<VirtualizorVnc>.Fail(failure);
        }

        // A missing VNC block is reported as Refused, not NotFound.
        VirtualizorVnc? vnc = VirtualizorWireMapper.Vnc(answer.Value.Root);
        return vnc is not null
            ? VirtualizorResult<VirtualizorVnc>.Accept(vnc)
            : VirtualizorResult<VirtualizorVnc>.Fail(VirtualizorFailure.Refused);
    }

    /// <inheritdoc />
    public async Task<long> NewestRebuildTaskAsync(int id, CancellationToken ct) =>
        await NewestTaskAsync(id, state: null, ct) ?? 0L;

    /// <inheritdoc />
    public async Task<VirtualizorTaskState?> RebuildTaskStateAsync(
        int id,
        long afterTaskId,
        CancellationToken ct)
    {
        // Failure is told before completion and the live state.
        foreach (VirtualizorTaskState state in new[]
        {
            VirtualizorTaskState.Errored,
            VirtualizorTaskState.Completed,
            VirtualizorTaskState.InProgress,
        })
        {
            // The states are tried in order, and the first one whose newest rebuild task id is
            // greater than afterTaskId is returned. For example, with afterTaskId 40, a newest
            // errored task of 38 and a newest completed task of 45, the result is Completed. This
            // takes up to three requests.
            if (await NewestTaskAsync(id, state, ct) is { } task && task > afterTaskId)
            {
                return state;
            }
        }

        // Null means that in none of the three states is there a rebuild task newer than
        // afterTaskId.
        return null;
    }

    /// <summary>
    /// Takes a long, so int ids widen without loss. The invariant culture keeps the text free of
    /// culture-specific formatting.
    /// </summary>
    private static KeyValuePair<string, string> Arg(string name, long value) =>
        new(name, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Turns a state into the status word the task filter sends. Any enum value not listed throws.
    /// </summary>
    private static string TaskStatusWord(VirtualizorTaskState state) => state switch
    {
        VirtualizorTaskState.InProgress => "1",
        VirtualizorTaskState.Completed => "2",
        VirtualizorTaskState.Errored => "-1",
        _ => throw new InvalidOperationException("The task state is a value this code does not handle."),
    };

    private async Task<VirtualizorResult<VirtualizorPowerReading>> ReadPowerAsync(
        int id,
        CancellationToken ct)
    {
        // The status read uses the Servers act with a Status argument and reports under the
        // get-server operation name.
        VirtualizorResult<VirtualizorAnswer> answer = await _sender.SendAsync(
            VirtualizorCall.Get(GetServerOperation, VirtualizorActs.Servers, Arg(VirtualizorActs.Status, id)),
            ct);
        if (answer.Failure is { } failure)
        {
            return VirtualizorResult<VirtualizorPowerReading>.Fail(failure);
        }

        // When the answer has no power word for this id, the result is NotFound, which is the
        // condition DeleteAsync waits for.
        if (VirtualizorWireMapper.PowerWord(answer.Value.Root, id) is not { } word)
        {
            return VirtualizorResult<VirtualizorPowerReading>.Fail(VirtualizorFailure.NotFound);
        }

        // A power word the mapper does not recognise throws instead of returning a failure.
        VirtualizorPowerState? state = VirtualizorWireMapper.Power(word);
        return state is not null
            ? VirtualizorResult<VirtualizorPowerReading>.Accept(new VirtualizorPowerReading(state.Value))
            : throw new VirtualizorApiException(
                VirtualizorApiFailureKind.Unexpected,
                GetServerOperation,
                "the panel reported a power state the plugin does not know");
    }

    /// <summary>
    /// The full server is needed because the request carries the node id as well as the server id.
    /// </summary>
    private Task<VirtualizorResult> PowerAsync(
        string operation,
        string action,
        VirtualizorServer server,
        CancellationToken ct) =>
        SendOnlyAsync(
            VirtualizorCall.Get(
                operation,
                VirtualizorActs.Servers,
                new KeyValuePair<string, string>(VirtualizorActs.Action, action),
                Arg(VirtualizorActs.NodeId, server.NodeId),
                Arg(VirtualizorActs.VpsId, server.Id)),
            ct);

    /// <summary>
    /// Only the failure matters here; whatever the successful answer contains is discarded.
    /// </summary>
    private async Task<VirtualizorResult> SendOnlyAsync(
        VirtualizorCall call,
        CancellationToken ct) =>
        await _sender.SendAsync(call, ct) is { Failure: { } failure } ? VirtualizorResult.Fail(failure) : VirtualizorResult.Accept();

    // Taken to the panel's own word "done"; an answer without it is unexpected.
    private async Task<VirtualizorResult> WriteAsync(
        VirtualizorCall call,
        CancellationToken ct)
    {
        VirtualizorResult<VirtualizorAnswer> answer = await _sender.SendAsync(call, ct);
        if (answer.Failure is { } failure)
        {
            return VirtualizorResult.Fail(failure);
        }

        // An answer that failed neither at the sender nor carries IsDone is treated as unexpected
        // and throws.
        return !answer.Value.IsDone
            ? throw new VirtualizorApiException(
                VirtualizorApiFailureKind.Unexpected,
                call.Operation,
                "the answer reports neither success nor an error")
            : VirtualizorResult.Accept();
    }

    private Task<VirtualizorResult> WaitForPowerAsync(
        int id,
        VirtualizorPowerState wanted,
        CancellationToken ct) =>
        WaitAsync(async () =>
        {
            VirtualizorResult<VirtualizorPowerReading> power = await ReadPowerAsync(id, ct);
            // A failed status read counts as the wanted state not being reached yet, and it is
            // polled again until the deadline.
            return power.Failure is null && power.Value.State == wanted;
        }, ct);

    // Checked once, then every interval for the bounded wait; a condition that never holds
    // reports Unfinished.
    private async Task<VirtualizorResult> WaitAsync(
        Func<Task<bool>> holds,
        CancellationToken ct)
    {
        // The deadline is fixed before the first check, so the time each check takes counts
        // against ChangeWait.
        DateTimeOffset deadline = _time.GetUtcNow() + _limits.ChangeWait;
        while (true)
        {
            if (await holds())
            {
                return VirtualizorResult.Accept();
            }

            // The loop stops before a sleep would run past the deadline. With ChangeWait 60s and
            // PollInterval 5s, and checks that take no time, the last check happens at 60s; at
            // that point 65 exceeds 60, so the result is Unfinished.
            if (_time.GetUtcNow() + _limits.PollInterval > deadline)
            {
                return VirtualizorResult.Fail(VirtualizorFailure.Unfinished);
            }

            // The delay runs on the injected clock. Cancelling ct ends the wait by throwing, not
            // by returning a result.
            await Task.Delay(_limits.PollInterval, _time, ct);
        }
    }

    // Only a rebuild's task counts, newest first; a state narrows the read to that state.
    private async Task<long?> NewestTaskAsync(int id, VirtualizorTaskState? state, CancellationToken ct)
    {
        // Filtered and ordered and bounded to the newest row.
        var arguments = new List<KeyValuePair<string, string>>
        {
            new(VirtualizorActs.Act, VirtualizorActs.Tasks),
            Arg(VirtualizorActs.VpsId, id),
            new(VirtualizorActs.TaskAction, VirtualizorActs.RebuildTaskAction),
            new(VirtualizorActs.SortColumn, VirtualizorActs.TaskId),
            new(VirtualizorActs.SortBy, VirtualizorActs.Descending),
            Arg(VirtualizorActs.PageSize, 1),
        };

        // Without a state, the read returns the newest rebuild task of any status.
        if (state is { } wanted)
        {
            arguments.Add(new KeyValuePair<string, string>(VirtualizorActs.TaskStatus, TaskStatusWord(wanted)));
        }

        // The act is carried among the arguments here, and the call is built directly instead of
        // through the Get or Post helpers.
        VirtualizorCall call = new(
            "list tasks",
            arguments,
            null);
        VirtualizorResult<VirtualizorAnswer> answer = await _sender.SendAsync(call, ct);
        // Unlike the other reads, any sender failure here throws, so callers of the task methods
        // never receive a Fail result.
        if (answer.Failure is { })
        {
            throw new VirtualizorApiException(
                VirtualizorApiFailureKind.Unexpected,
                "list tasks",
                "the panel refused to list the tasks of the server");
        }

        long task = VirtualizorWireMapper.NewestTask(answer.Value.Root);
        // Zero or a negative id means there is no task and becomes null. NewestRebuildTaskAsync
        // then turns that null back into 0.
        return task > 0 ? task : null;
    }
}
