/*
 * One test for each provider job, each on a fresh harness. Most tests first make a server with
 * CreatedAsync, which becomes vpsid 1 held by service 7. They then run the job through a new
 * provider and check the outcome together with the panel's state through Ask, or the plug-in's
 * marks in Store.Values. Keys shaped "server:{record}:vps:{vpsid}:suspended" are those marks, and
 * some tests seed them to see how jobs read them.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Panels;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Tests;

/// <summary>One test a job, each through the provider as the host calls it.</summary>
public sealed class JobTests
{
    private readonly Harness _h = new();

    [Fact]
    public async Task Create_makes_the_server_and_a_repeat_adopts_it()
    {
        var created = await _h.Provider().CreateServerAsync(_h.Create(options: new Dictionary<string, string> { ["ipv4"] = "2" }), default);
        var again = await _h.Provider().CreateServerAsync(_h.Create(), default);

        Assert.Equal(PanelOutcome.Done, created.Outcome);
        Assert.Equal(new VirtualServerInstance("1", "192.0.2.1", null, null), created.Value);
        Assert.Equal(PanelOutcome.AlreadyDone, again.Outcome);
        Assert.Equal("1", again.Value!.Id);
        Assert.Equal(2, _h.Ask("act", "managevps", "vpsid", "1")["vps"]!["ips"]!.AsObject().Count);
    }

    [Fact]
    public async Task Start_boots_a_stopped_server()
    {
        await _h.CreatedAsync();
        // The server is stopped straight on the panel so start has work to do; vs_status 1 then
        // means running.
        _h.Ask("act", "vs", "action", "stop", "vpsid", "1");

        Assert.Equal(PanelOutcome.Done, (await _h.Provider().StartServerAsync(_h.Account(), default)).Outcome);
        Assert.Equal(1, (int)_h.Ask("act", "vs", "vs_status", "1")["status"]!["1"]!);
    }

    [Fact]
    public async Task Stop_shuts_the_server_down_and_a_repeat_is_already_done()
    {
        await _h.CreatedAsync();

        Assert.Equal(PanelOutcome.Done, (await _h.Provider().StopServerAsync(_h.Account(), default)).Outcome);
        // The second stop finds the server already off and answers AlreadyDone instead of sending
        // the order again.
        Assert.Equal(PanelOutcome.AlreadyDone, (await _h.Provider().StopServerAsync(_h.Account(), default)).Outcome);
    }

    [Fact]
    public async Task Reboot_restarts_a_running_server()
    {
        await _h.CreatedAsync();

        Assert.Equal(PanelOutcome.Done, (await _h.Provider().RebootServerAsync(_h.Account(), default)).Outcome);
    }

    [Fact]
    public async Task Suspend_suspends_on_the_panel_and_sets_the_hold()
    {
        await _h.CreatedAsync();

        // The hold is keyed by record id 1 and vpsid 1, and a later start is refused with
        // ServiceSuspended on that hold.
        var suspended = await _h.Provider().SuspendServerAsync(new PanelSuspendContext(_h.Server, new PanelService(7, "1")), default);

        Assert.Equal(PanelOutcome.Done, suspended.Outcome);
        Assert.Equal("1", _h.Store.Values["server:1:vps:1:suspended"]);
        Assert.Equal(PanelRefusalReason.ServiceSuspended, (await _h.Provider().StartServerAsync(_h.Account(), default)).Reason);
    }

    [Fact]
    public async Task Unsuspend_lifts_the_suspension_and_the_hold()
    {
        await _h.CreatedAsync();
        await _h.Provider().SuspendServerAsync(new PanelSuspendContext(_h.Server, new PanelService(7, "1")), default);

        Assert.Equal(PanelOutcome.Done, (await _h.Provider().UnsuspendServerAsync(_h.Account(), default)).Outcome);
        // Both the mark and the panel's suspension must be gone for the following start to
        // succeed.
        Assert.DoesNotContain(_h.Store.Values.Keys, key => key.EndsWith("suspended"));
        Assert.Equal(PanelOutcome.Done, (await _h.Provider().StartServerAsync(_h.Account(), default)).Outcome);
    }

    [Fact]
    public async Task Terminate_deletes_the_server_and_its_marks()
    {
        await _h.CreatedAsync();

        var ended = await _h.Provider().TerminateServerAsync(new PanelTerminateContext(_h.Server, new PanelService(7, "1")), default);

        Assert.Equal(PanelOutcome.Done, ended.Outcome);
        // The empty store shows every mark create left was removed, and managevps answers an empty
        // object for a vpsid that no longer exists.
        Assert.Empty(_h.Store.Values);
        Assert.Empty(_h.Ask("act", "managevps", "vpsid", "1"));
    }

    [Fact]
    public async Task Rebuild_reinstalls_from_the_template_and_clears_its_marker()
    {
        await _h.CreatedAsync();

        // Template 101 with password "N3w" and no SSH key; the panel rejects a rebuild unless
        // newpass and conf match.
        var rebuilt = await _h.Provider().RebuildServerAsync(
            new VirtualServerRebuildContext(_h.Server, new PanelService(7, "1"), "101", "N3w", null), default);

        Assert.Equal(PanelOutcome.Done, rebuilt.Outcome);
        Assert.Equal(101, (int)_h.Ask("act", "managevps", "vpsid", "1")["vps"]!["osid"]!);
        // The panel logs the rebuild task as completed at once, so the rebuilding marker is
        // already cleared when the call returns.
        Assert.DoesNotContain(_h.Store.Values.Keys, key => key.EndsWith("rebuilding"));
    }

    [Fact]
    public async Task Change_plan_applies_the_plan_sizes()
    {
        await _h.CreatedAsync();

        // Package "2" is the Large plan, whose sizes reach the server through editvs.
        var moved = await _h.Provider().ChangePlanAsync(
            new PanelChangePackageContext(_h.Server, new PanelService(7, "1"), new PanelPackage("2")), default);

        Assert.Equal(PanelOutcome.Done, moved.Outcome);
        var vps = _h.Ask("act", "managevps", "vpsid", "1")["vps"]!;
        // The panel keeps sizes in plan units, 4096 for RAM and 80 for disk, not in bytes.
        Assert.Equal((4096L, 80L, 4), ((long)vps["ram"]!, (long)vps["space"]!, (int)vps["cores"]!));
    }

    [Fact]
    public async Task Reset_root_password_is_not_supported_for_a_loaded_server()
    {
        await _h.CreatedAsync();

        // Reference "1" exists and "2" does not, so the server is looked up before the job is
        // declared not supported.
        var reset = await _h.Provider().ResetRootPasswordAsync(new PanelChangePasswordContext(_h.Server, new PanelService(7, "1")), default);
        var missing = await _h.Provider().ResetRootPasswordAsync(new PanelChangePasswordContext(_h.Server, new PanelService(7, "2")), default);

        Assert.Equal(PanelOutcome.NotSupported, reset.Outcome);
        Assert.Equal(PanelRefusalReason.NotFound, missing.Reason);
    }

    [Fact]
    public async Task Console_gives_the_vnc_details()
    {
        await _h.CreatedAsync();

        var console = (await _h.Provider().CreateConsoleSessionAsync(_h.Account(), default)).Value!;

        // 5901 is the panel's first VNC port 5900 plus vpsid 1, and the host is the name the
        // request reached.
        Assert.Equal(("panel.test", 5901), (console.Host, console.Port));
        Assert.False(string.IsNullOrEmpty(console.Password));
    }

    [Fact]
    public async Task Usage_reports_power_hold_and_sizes_in_bytes()
    {
        await _h.CreatedAsync();
        // Seeding the hold straight into the store shows usage reads it from there.
        _h.Store.Values["server:1:vps:1:suspended"] = "1";

        var usage = (await _h.Provider().GetServerUsageAsync(_h.Account(), default)).Value;

        // RAM of 1024 MB becomes 1024 << 20 bytes and disk of 20 GB becomes 20L << 30; the two
        // flags are true because the server runs after create and the hold is set, and the time is
        // the fake clock's.
        Assert.Equal(
            new VirtualServerUsage(true, true, 1024L << 20, 20L << 30, 0, 1024L << 20, _h.Time.GetUtcNow()),
            usage);
    }

    [Fact]
    public async Task List_images_gives_the_panel_templates()
    {
        var images = await _h.Provider().ListImagesAsync(new VirtualServerCatalogContext(_h.Server), default);

        // Template ids come back as strings, in the panel's order.
        Assert.Equal([new("100", "Debian 12"), new("101", "Ubuntu 24.04")], images.Value!);
    }

    [Fact]
    public async Task List_plans_names_each_plan_by_its_id_with_sizes_in_bytes()
    {
        var pages = new List<string>();
        // Returning null lets the panel answer while the page number of each plans call is
        // recorded.
        _h.Handler.Instead = args =>
        {
            pages.Add(args["page"]);
            return null;
        };

        var plans = await _h.Provider().ListPlansAsync(new VirtualServerCatalogContext(_h.Server), default);

        // Both plans fit one default page, so one request for page "1" is made; index 1 is Large,
        // with 4096 MB and 80 GB turned into bytes.
        Assert.Equal(new VirtualServerPlan("2", "Large", 4, 4096L << 20, 80L << 30), plans.Value![1]);
        Assert.Equal(["1"], pages);
    }

    [Fact]
    public async Task Test_connection_succeeds_and_a_wrong_password_is_rejected()
    {
        var good = await _h.Provider().TestServerConnectionAsync(new PanelTestConnectionContext(_h.Server), default);
        // with copies the record with a wrong password, which fails the panel's sign-in.
        var bad = await _h.Provider().TestServerConnectionAsync(
            new PanelTestConnectionContext(_h.Server with { Password = "wrong" }), default);

        Assert.Equal(PanelConnectionOutcome.Succeeded, good.Outcome);
        Assert.Equal(PanelConnectionOutcome.Rejected, bad.Outcome);
    }

    [Fact]
    public async Task List_servers_pages_through_the_owner_servers_only()
    {
        // Owner "1" gets vpsids 1–51, named s0 to s50, and uid 2 gets vpsid 52; the hold is set on
        // vpsid 51.
        for (var index = 0; index < 51; index++)
        {
            _h.Ask("act", "addvs", "uid", "1", "plid", "1", "osid", "100", "hostname", $"s{index}.example.test", "rootpass", "pw");
        }

        _h.Ask("act", "addvs", "uid", "2", "plid", "1", "osid", "100", "hostname", "other.example.test", "rootpass", "pw");
        _h.Store.Values["server:1:vps:51:suspended"] = "1";

        var first = await _h.Provider().ListServersAsync(new PanelListAccountsContext(_h.Server, null), default);
        var second = await _h.Provider().ListServersAsync(new PanelListAccountsContext(_h.Server, first.NextCursor), default);

        // The first page holds the panel's default 50 rows, and cursor "2" names the next page.
        // The second page holds only vpsid 51, with the 51st address handed out and the seeded
        // hold, while the uid 2 server is left out and no cursor follows.
        Assert.Equal((50, "2"), (first.Accounts.Count, first.NextCursor));
        Assert.Equal([new PanelAccount("51", "s50.example.test", "192.0.2.51", true)], second.Accounts);
        Assert.Null(second.NextCursor);
    }
}
