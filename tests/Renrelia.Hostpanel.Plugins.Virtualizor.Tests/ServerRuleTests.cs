/*
 * Checks the provider's per-server rules: holds, repeated orders, ownership, panel refusals,
 * unconfirmed power changes, pending rebuilds and termination. Each test sets up state through the
 * Harness. Ask changes or reads the panel directly, Store.Values holds the provider's marks,
 * Handler counts requests and its Instead hook can replace answers, and Time is moved forward by
 * hand. Most tests call CreatedAsync first so that vps 1 exists.
 */
using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Panels;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Tests;

/// <summary>The rules the jobs on one server rest on: which server, the hold, the waits and the rebuild marker.</summary>
public sealed class ServerRuleTests
{
    /// <summary>
    /// Store keys for the hold and rebuild marks of vps 1 on server 1; tests write them directly to
    /// put the provider in those states.
    /// </summary>
    private const string SuspendedMark = "server:1:vps:1:suspended";
    private const string RebuildMark = "server:1:vps:1:rebuilding";

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own Harness with no marks and a
    /// fresh call count.
    /// </summary>
    private readonly Harness _h = new();

    [Theory]
    [InlineData("start")]
    [InlineData("reboot")]
    [InlineData("rebuild")]
    [InlineData("changeplan")]
    public async Task A_held_server_is_neither_started_nor_changed(string job)
    {
        await _h.CreatedAsync();
        // The server is stopped first, so a start would otherwise be a real change rather than
        // already done.
        _h.Ask("act", "vs", "action", "stop", "vpsid", "1");
        _h.Store.Values[SuspendedMark] = "1";
        // Taken after setup so that only the provider's own requests are counted.
        var calls = _h.Handler.Calls;

        var reason = job switch
        {
            "start" => (await _h.Provider().StartServerAsync(_h.Account(), default)).Reason,
            "reboot" => (await _h.Provider().RebootServerAsync(_h.Account(), default)).Reason,
            "rebuild" => (await _h.Provider().RebuildServerAsync(
                new VirtualServerRebuildContext(_h.Server, new PanelService(7, "1"), "101", "pw", null), default)).Reason,
            _ => (await _h.Provider().ChangePlanAsync(
                new PanelChangePackageContext(_h.Server, new PanelService(7, "1"), new PanelPackage("2")), default)).Reason,
        };

        Assert.Equal(PanelRefusalReason.ServiceSuspended, reason);
        // Every job costs the same two requests before the refusal, whichever job was asked.
        Assert.Equal(calls + 2, _h.Handler.Calls);
    }

    [Fact]
    public async Task Repeated_orders_complete_as_already_done_and_a_stopped_server_is_not_rebooted()
    {
        await _h.CreatedAsync();

        // A server fresh from CreatedAsync starts as AlreadyDone, and with no hold mark an
        // unsuspend is AlreadyDone too.
        Assert.Equal(PanelOutcome.AlreadyDone, (await _h.Provider().StartServerAsync(_h.Account(), default)).Outcome);
        Assert.Equal(PanelOutcome.AlreadyDone, (await _h.Provider().UnsuspendServerAsync(_h.Account(), default)).Outcome);
        _h.Store.Values[SuspendedMark] = "1";
        Assert.Equal(PanelOutcome.AlreadyDone,
            (await _h.Provider().SuspendServerAsync(new PanelSuspendContext(_h.Server, new PanelService(7, "1")), default)).Outcome);
        _h.Store.Values.Remove(SuspendedMark);
        // With the mark gone and the server stopped, the reboot is refused rather than starting
        // it.
        await _h.Provider().StopServerAsync(_h.Account(), default);
        Assert.Equal(PanelRefusalReason.ActionNotAvailable, (await _h.Provider().RebootServerAsync(_h.Account(), default)).Reason);
    }

    [Fact]
    public async Task Only_an_owned_server_named_by_a_good_reference_is_acted_on()
    {
        // Without CreatedAsync, this makes vps 1 but gives it to user 2 rather than the
        // connection's owner, so reference "1" names a server the account does not own.
        _h.Ask("act", "addvs", "uid", "2", "plid", "1", "osid", "100", "hostname", "theirs.example.test", "rootpass", "pw");

        var theirs = await _h.Provider().StopServerAsync(_h.Account("1"), default);
        var calls = _h.Handler.Calls;
        // "01" is not taken as reference 1, and the unchanged call count shows it is turned away
        // before any request.
        var unparsed = await _h.Provider().StopServerAsync(_h.Account("01"), default);

        Assert.Equal(PanelRefusalReason.NotFound, theirs.Reason);
        Assert.Equal(1, (int)_h.Ask("act", "vs", "vs_status", "1")["status"]!["1"]!);
        Assert.Equal((PanelRefusalReason.NotFound, calls), (unparsed.Reason!.Value, _h.Handler.Calls));
    }

    [Fact]
    public async Task A_panel_refusal_is_refused_as_the_panel_refused()
    {
        await _h.CreatedAsync();
        // The suspension is made on the panel itself and no hold mark is written, so the panel's
        // own refusal surfaces as OperationRefused rather than ServiceSuspended.
        _h.Ask("act", "vs", "suspend", "1");

        Assert.Equal(PanelRefusalReason.OperationRefused, (await _h.Provider().StartServerAsync(_h.Account(), default)).Reason);
    }

    [Fact]
    public async Task A_power_change_never_seen_within_the_wait_is_unsettled()
    {
        await _h.CreatedAsync();
        _h.Ask("act", "vs", "action", "stop", "vpsid", "1");
        // Every status query the provider sends now reads 0 for vps 1, so the start it orders is
        // never seen to take effect.
        _h.Handler.Instead = args => args.ContainsKey("vs_status") ? new JsonObject { ["status"] = new JsonObject { ["1"] = 0 } } : null;

        var start = _h.Provider().StartServerAsync(_h.Account(), default);
        // Each step moves the clock 3 seconds and yields a real millisecond so the provider's
        // waits can run, up to 300 simulated seconds.
        for (var step = 0; step < 100 && !start.IsCompleted; step++)
        {
            _h.Time.Advance(TimeSpan.FromSeconds(3));
            await Task.Delay(1);
        }

        Assert.Equal(VirtualizorApiFailureKind.Unsettled, (await Assert.ThrowsAsync<VirtualizorApiException>(() => start)).Kind);
        // The override would answer 0, so this 1 comes from the panel itself: the start was
        // carried out and Unsettled only says it was never confirmed.
        Assert.Equal(1, (int)_h.Ask("act", "vs", "vs_status", "1")["status"]!["1"]!);
    }

    [Theory]
    [InlineData("1", null, 100)]
    [InlineData("2", PanelOutcome.AlreadyDone, 100)]
    [InlineData("-1", PanelOutcome.Refused, 100)]
    [InlineData(null, PanelOutcome.Done, 101)]
    public async Task A_pending_rebuild_is_settled_before_another(string? newerTask, PanelOutcome? outcome, int osAfter)
    {
        await _h.CreatedAsync();
        // Task 4 is recorded as an earlier rebuild still pending.
        _h.Store.Values[RebuildMark] = "4";
        // Only a tasks query whose status filter equals newerTask gets task 5 back; with newerTask
        // null nothing matches, since the pattern needs a status argument present.
        _h.Handler.Instead = args => args["act"] == "tasks" && args.GetValueOrDefault("status") is { } status && status == newerTask
            ? new JsonObject { ["tasks"] = new JsonObject { ["5"] = new JsonObject { ["actid"] = 5 } } }
            : null;
        var rebuild = _h.Provider().RebuildServerAsync(
            new VirtualServerRebuildContext(_h.Server, new PanelService(7, "1"), "101", "pw", null), default);

        if (outcome is null)
        {
            Assert.Equal(VirtualizorApiFailureKind.Unsettled, (await Assert.ThrowsAsync<VirtualizorApiException>(() => rebuild)).Kind);
            // The mark survives the throw, so the pending task is not forgotten.
            Assert.Equal("4", _h.Store.Values[RebuildMark]);
        }
        else
        {
            var result = await rebuild;
            Assert.Equal(outcome, result.Outcome);
            Assert.Equal(outcome == PanelOutcome.Refused ? PanelRefusalReason.InvalidConfiguration : null, result.Reason);
            // Every returned outcome, the refusal included, clears all of vps 1's marks.
            Assert.DoesNotContain(_h.Store.Values, pair => pair.Key.StartsWith("server:1:vps"));
        }

        // Only the Done row reinstalls, moving the OS to the requested 101; the other rows leave
        // 100.
        Assert.Equal(osAfter, (int)_h.Ask("act", "managevps", "vpsid", "1")["vps"]!["osid"]!);
    }

    [Fact]
    public async Task Terminating_a_server_already_gone_is_already_done_and_clears_its_marks()
    {
        await _h.CreatedAsync();
        _h.Store.Values[SuspendedMark] = "1";
        // The panel deletes the server itself while the hold mark is still set.
        _h.Ask("act", "vs", "delete", "1");

        var ended = await _h.Provider().TerminateServerAsync(new PanelTerminateContext(_h.Server, new PanelService(7, "1")), default);

        Assert.Equal(PanelOutcome.AlreadyDone, ended.Outcome);
        // The termination also removed the hold mark.
        Assert.Empty(_h.Store.Values);
    }
}
