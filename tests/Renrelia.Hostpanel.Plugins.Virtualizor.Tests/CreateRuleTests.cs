/*
 * Checks the provider's create through the harness. Each theory row puts one flaw into an
 * otherwise good request and checks the refusal reason, together with the HTTP call count or the
 * panel's server list to show whether anything reached the panel. The facts first make servers or
 * replace the panel's answer to addvs through Handler.Instead, to check which node is chosen, who
 * owns a hostname, and how a refused addvs is settled by what exists on the panel afterwards.
 */
using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Tests;

/// <summary>What create checks before it acts, how it finds an earlier create, and how it settles a refused one.</summary>
public sealed class CreateRuleTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with an empty panel, store
    /// and call count.
    /// </summary>
    private readonly Harness _h = new();

    /// <summary>
    /// Rows in order: uppercase hostname, a plan that is not a number, image "0", empty password,
    /// an SSH key with a newline, ipv4 "17", and a configured node "abc".
    /// </summary>
    [Theory]
    [InlineData("Web1.example.test", "1", "100", "pw", "key", null, null, PanelRefusalReason.HostnameRejected)]
    [InlineData(Harness.Hostname, "small", "100", "pw", "key", null, null, PanelRefusalReason.PackageUnsuitable)]
    [InlineData(Harness.Hostname, "1", "0", "pw", "key", null, null, PanelRefusalReason.ImageUnsupported)]
    [InlineData(Harness.Hostname, "1", "100", "", "key", null, null, PanelRefusalReason.PasswordRequired)]
    [InlineData(Harness.Hostname, "1", "100", "pw", "key\nmore", null, null, PanelRefusalReason.InvalidConfiguration)]
    [InlineData(Harness.Hostname, "1", "100", "pw", "key", "17", null, PanelRefusalReason.InvalidConfiguration)]
    [InlineData(Harness.Hostname, "1", "100", "pw", "key", null, "abc", PanelRefusalReason.NotFound)]
    public async Task A_bad_request_is_refused_before_any_panel_call(
        string hostname, string plan, string image, string password, string ssh, string? ipv4, string? node, PanelRefusalReason reason)
    {
        var options = ipv4 is null ? null : new Dictionary<string, string> { ["ipv4"] = ipv4 };

        var result = await _h.Provider(node).CreateServerAsync(_h.Create(7, hostname, plan, image, password, ssh, options), default);

        Assert.Equal(reason, result.Reason);
        // Zero calls shows that the refusal came from local checks alone, before even a list or
        // sign-in request.
        Assert.Equal(0, _h.Handler.Calls);
    }

    /// <summary>
    /// Plan 3 and image 102 are well formed but absent from the harness's plans 1–2 and templates
    /// 100–101, so these refusals need the panel's lists, and the empty "vs" list shows no server
    /// was made.
    /// </summary>
    [Theory]
    [InlineData("3", "100", PanelRefusalReason.PackageUnsuitable)]
    [InlineData("1", "102", PanelRefusalReason.ImageUnsupported)]
    public async Task A_plan_or_template_the_panel_does_not_offer_is_refused(string plan, string image, PanelRefusalReason reason)
    {
        var result = await _h.Provider().CreateServerAsync(_h.Create(plan: plan, image: image), default);

        Assert.Equal(reason, result.Reason);
        Assert.Empty(_h.Ask("act", "vs")["vs"]!.AsObject());
    }

    [Fact]
    public async Task The_product_node_wins_over_the_configured_one()
    {
        // The first create's serverId option 5 overrides the configured 3, and the second has no
        // option and falls back to 3; the panel numbers them vpsid 1 and 2.
        await _h.Provider("3").CreateServerAsync(_h.Create(options: new Dictionary<string, string> { ["serverId"] = "5" }), default);
        await _h.Provider("3").CreateServerAsync(_h.Create(8, "web2.example.test"), default);

        Assert.Equal(5, (int)_h.Ask("act", "managevps", "vpsid", "1")["vps"]!["serid"]!);
        Assert.Equal(3, (int)_h.Ask("act", "managevps", "vpsid", "2")["vps"]!["serid"]!);
    }

    [Fact]
    public async Task The_hostname_of_another_service_is_refused_but_another_owner_does_not_count()
    {
        // web2 is made directly under uid 2, not the harness owner "1", and then service 7 takes
        // web1 as vpsid 2; service 8 is refused web1 but gets web2, which becomes vpsid 3.
        _h.Ask("act", "addvs", "uid", "2", "plid", "1", "osid", "100", "hostname", "web2.example.test", "rootpass", "pw");
        await _h.CreatedAsync(7);

        var taken = await _h.Provider().CreateServerAsync(_h.Create(8), default);
        var free = await _h.Provider().CreateServerAsync(_h.Create(8, "web2.example.test"), default);

        Assert.Equal(PanelRefusalReason.HostnameRejected, taken.Reason);
        Assert.Equal((PanelOutcome.Done, "3"), (free.Outcome, free.Value!.Id));
    }

    [Fact]
    public async Task A_refused_create_that_made_the_server_is_done()
    {
        // The replacement lets the real panel handle addvs, so the server exists, but reports an
        // error in its place; the provider then finds vpsid 1 and settles as Done.
        _h.Handler.Instead = args => args["act"] == "addvs" && _h.Panel.Answer(args, "panel.test") is not null
            ? new JsonObject { ["error"] = "timed out while installing" }
            : null;

        var result = await _h.Provider().CreateServerAsync(_h.Create(), default);

        Assert.Equal((PanelOutcome.Done, "1"), (result.Outcome, result.Value!.Id));
    }

    [Fact]
    public async Task A_refused_create_that_made_nothing_is_refused_and_releases_the_hostname()
    {
        // Nothing is made on the panel, so create is refused, and the empty store shows that the
        // hostname mark it took was given back.
        _h.Handler.Instead = args => args["act"] == "addvs" ? new JsonObject { ["error"] = "no space" } : null;

        var result = await _h.Provider().CreateServerAsync(_h.Create(), default);

        Assert.Equal(PanelRefusalReason.InvalidConfiguration, result.Reason);
        Assert.Empty(_h.Store.Values);
    }
}
