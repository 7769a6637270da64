using System.Net;
using System.Text.Json.Nodes;
using System.Web;
using Hostpanel.Sdk.Plugins.Panels;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.Virtualizor.Application;
using Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure;
using VirtualizorPanel;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Tests;

/// <summary>The stand-in panel's logic in process, reached through the HttpClient the provider is handed.</summary>
internal sealed class PanelHandler(Panel panel) : HttpMessageHandler
{
    /// <summary>
    /// Every request counts, including those that Instead answers.
    /// </summary>
    public int Calls { get; private set; }

    /// <summary>Answers a call in the panel's place when it gives an answer.</summary>
    public Func<Dictionary<string, string>, JsonObject?>? Instead { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Calls++;
        // Query fields are read first, and body fields with the same name then overwrite them.
        var args = Fields(request.RequestUri!.Query);
        if (request.Content is { } content)
        {
            foreach (var pair in Fields(await content.ReadAsStringAsync(ct)))
            {
                args[pair.Key] = pair.Value;
            }
        }

        // When Instead returns null the panel answers; any object it returns replaces the panel,
        // which then never sees that call.
        var answer = Instead?.Invoke(args) ?? panel.Answer(args, request.RequestUri.Host);
        // The status is always 200, so failures show up only as the JSON "error" member, as the
        // panel gives them.
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer.ToJsonString()), RequestMessage = request };
    }

    private static Dictionary<string, string> Fields(string text)
    {
        var parsed = HttpUtility.ParseQueryString(text);
        // The collection's indexer joins repeated values of one key with commas.
        return parsed.AllKeys.ToDictionary(key => key!, key => parsed[key]!);
    }
}

/// <summary>
/// Unlike the host's store, its values are public, so tests can read and seed marks such as
/// "server:1:vps:1:suspended".
/// </summary>
internal sealed class MemoryStore : IPluginStore
{
    public Dictionary<string, string> Values { get; } = [];

    public Task<string?> GetAsync(string key, CancellationToken ct) => Task.FromResult(Values.GetValueOrDefault(key));

    public Task SetAsync(string key, string value, CancellationToken ct)
    {
        Values[key] = value;
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string key, CancellationToken ct)
    {
        Values.Remove(key);
        return Task.CompletedTask;
    }
}

/// <summary>A provider as the host builds it, over a stand-in panel with two plans and two templates.</summary>
internal sealed class Harness : IPanelTransport
{
    public const string Pass = "testpass";
    public const string Hostname = "web1.example.test";

    /// <summary>
    /// A handler passed in replaces PanelHandler for the client; Handler is still built but then
    /// receives nothing.
    /// </summary>
    public Harness(HttpMessageHandler? handler = null)
    {
        // The key and password here must match Server's so the provider's calls are accepted.
        Panel = new Panel(new PanelSettings("testkey", Pass,
            [new PanelPlan(1, "Small", 1024, 20, 1, 1024), new PanelPlan(2, "Large", 4096, 80, 4, 4096)],
            [new PanelTemplate(100, "Debian 12"), new PanelTemplate(101, "Ubuntu 24.04")]));
        Handler = new PanelHandler(Panel);
        Client = new HttpClient(handler ?? Handler);
    }

    public Panel Panel { get; }

    public PanelHandler Handler { get; }

    public HttpClient Client { get; }

    public MemoryStore Store { get; } = new();

    public FakeTimeProvider Time { get; } = new();

    /// <summary>
    /// Owner "1" and record id 1 are the defaults; tests use with to vary fields such as the
    /// password.
    /// </summary>
    public PanelServerConnection Server { get; set; } = new(1, "panel.test", null, true, "testkey", Pass, "1");

    /// <summary>
    /// "virtualizor:serverId" is the configured node, left null unless given, and the fake clock
    /// keeps reported times fixed.
    /// </summary>
    public IVirtualServerListPlugin Provider(string? node = null) => new VirtualizorProvisioningProvider(
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["virtualizor:serverId"] = node }).Build(),
        NullLogger<VirtualizorProvisioningProvider>.Instance,
        this,
        Store,
        Time);

    public HttpClient CreateClient(PanelServerConnection server) => Client;

    /// <summary>
    /// Reference "1" is the vpsid of the first server a test creates, held by service 7.
    /// </summary>
    public PanelAccountContext Account(string? reference = "1", int service = 7) => new(Server, new PanelService(service, reference));

    public VirtualServerCreateContext Create(
        int service = 7, string? hostname = Hostname, string plan = "1", string? image = "100", string? password = "S3cret",
        string? ssh = "ssh-ed25519 AAAA key", IReadOnlyDictionary<string, string>? options = null) =>
        new(Server, new PanelService(service, null), hostname, new PanelPackage(plan), image, password, ssh, options);

    /// <summary>Makes a server on the panel with the provider's create; its id.</summary>
    public async Task<string> CreatedAsync(int service = 7, string hostname = Hostname) =>
        (await Provider().CreateServerAsync(Create(service, hostname), default)).Value!.Id;

    /// <summary>A call straight to the panel, signed as the plug-in signs.</summary>
    public JsonObject Ask(params string[] pairs)
    {
        // Pairs alternate name and value, so an odd count throws on the last index; the signature
        // must satisfy the panel's check of password plus salt.
        var args = new Dictionary<string, string>
        {
            ["adminapikey"] = "testkey", ["adminapipass"] = Pass, ["apikey"] = VirtualizorSignature.Create(Pass),
        };
        for (var index = 0; index < pairs.Length; index += 2)
        {
            args[pairs[index]] = pairs[index + 1];
        }

        // This skips the handler, so Calls and Instead are not involved.
        return Panel.Answer(args, "panel.test");
    }
}
