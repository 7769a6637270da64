// The host's part, as one short example: builds the plug-in's provider the way the host does and
// runs the jobs typed on standard input, one a line ("job name=value ..."), printing each result.
// The panel is named by VIRTUALIZOR_HOST, VIRTUALIZOR_PORT, VIRTUALIZOR_KEY, VIRTUALIZOR_PASS,
// VIRTUALIZOR_OWNER, and optionally VIRTUALIZOR_SERVER_ID (the host's record of the panel server)
// and VIRTUALIZOR_NODE (the plug-in's serverId setting).
using System.Net.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Hostpanel.Sdk.Plugins.Panels;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Virtualizor.Application;

// Reads the panel's connection from environment variables, builds the Virtualizor provider once
// with an in-memory configuration, console logging, a transport and a store, and then turns each
// line of standard input into one provider call whose result it prints as JSON. The first word of
// a line chooses the call, and the name=value pairs after it fill the context records. Because the
// provider, its HttpClient and the store are made only once, marks the plug-in stores in one job
// are still there for later lines. A job that throws prints its message, and the loop moves on to
// the next line.
static string? Setting(string name) => Environment.GetEnvironmentVariable(name);
// A missing required variable throws here, and since these run at the top level before the loop,
// the program stops before any job.
static string Required(string name) => Setting(name) ?? throw new InvalidOperationException($"Set {name}.");

// The server record id defaults to 1, a port that does not parse becomes null rather than an
// error, and SSL is always on.
var server = new PanelServerConnection(
    int.Parse(Setting("VIRTUALIZOR_SERVER_ID") ?? "1"),
    Required("VIRTUALIZOR_HOST"),
    int.TryParse(Setting("VIRTUALIZOR_PORT"), out var port) ? port : null,
    UseSsl: true,
    Required("VIRTUALIZOR_KEY"),
    Required("VIRTUALIZOR_PASS"),
    Required("VIRTUALIZOR_OWNER"));
// The plug-in reads its serverId under its own PluginId section; with VIRTUALIZOR_NODE unset the
// key is present with a null value.
var configuration = new ConfigurationBuilder()
    .AddInMemoryCollection(new Dictionary<string, string?>
    {
        [$"{VirtualizorProvisioningProvider.PluginId}:serverId"] = Setting("VIRTUALIZOR_NODE"),
    })
    .Build();
// A Trace threshold sends every log line to standard error, so standard output holds only the job
// results.
using var logging = LoggerFactory.Create(builder =>
    builder.AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace));
IVirtualServerListPlugin plugin = new VirtualizorProvisioningProvider(
    configuration,
    logging.CreateLogger<VirtualizorProvisioningProvider>(),
    new StandInTransport(),
    new MemoryStore());

// Enums such as outcomes and refusal reasons print by name instead of number.
var print = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
var ct = CancellationToken.None;
// ReadLine returns null at the end of input, which ends the loop and the run.
while (Console.ReadLine() is { } line)
{
    // A count of 2 keeps all after the first space as one string for the pair parser, e.g. "create
    // hostname=web1 plan=1" gives "create" and "hostname=web1 plan=1".
    var words = line.Trim().Split(' ', 2);
    if (words[0] is "" || words[0].StartsWith('#'))
    {
        continue;
    }

    // name=value or name="value with spaces"
    var a = Regex.Matches(words.ElementAtOrDefault(1) ?? "", "(\\w+)=(?:\"([^\"]*)\"|(\\S*))")
        .ToDictionary(match => match.Groups[1].Value, match => match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value);
    // The service id defaults to 1, and ref stays null when it is not given.
    var service = new PanelService(int.Parse(a.GetValueOrDefault("service") ?? "1"), a.GetValueOrDefault("ref"));
    var account = new PanelAccountContext(server, service);
    // options="ipv4:2,serverId:5" gives ipv4 → "2" and serverId → "5"; an entry without a colon
    // maps to an empty value, and no options gives null.
    var options = a.GetValueOrDefault("options")?.Split(',').Select(pair => pair.Split(':', 2))
        .ToDictionary(pair => pair[0], pair => pair.ElementAtOrDefault(1) ?? "");
    try
    {
        // An unknown first word yields the help text as the result, so it prints as a JSON string
        // like any other answer.
        object result = words[0] switch
        {
            "test" => await plugin.TestServerConnectionAsync(new PanelTestConnectionContext(server), ct),
            "images" => await plugin.ListImagesAsync(new VirtualServerCatalogContext(server), ct),
            "plans" => await plugin.ListPlansAsync(new VirtualServerCatalogContext(server), ct),
            "create" => await plugin.CreateServerAsync(new VirtualServerCreateContext(server, service, a.GetValueOrDefault("hostname"),
                new PanelPackage(a.GetValueOrDefault("plan") ?? ""), a.GetValueOrDefault("image"), a.GetValueOrDefault("password"),
                a.GetValueOrDefault("ssh"), options), ct),
            "list" => await plugin.ListServersAsync(new PanelListAccountsContext(server, a.GetValueOrDefault("cursor")), ct),
            "start" => await plugin.StartServerAsync(account, ct),
            "stop" => await plugin.StopServerAsync(account, ct),
            "reboot" => await plugin.RebootServerAsync(account, ct),
            "suspend" => await plugin.SuspendServerAsync(new PanelSuspendContext(server, service), ct),
            "unsuspend" => await plugin.UnsuspendServerAsync(account, ct),
            "terminate" => await plugin.TerminateServerAsync(new PanelTerminateContext(server, service), ct),
            "rebuild" => await plugin.RebuildServerAsync(new VirtualServerRebuildContext(server, service, a.GetValueOrDefault("image"),
                a.GetValueOrDefault("password"), a.GetValueOrDefault("ssh")), ct),
            "changeplan" => await plugin.ChangePlanAsync(new PanelChangePackageContext(server, service,
                new PanelPackage(a.GetValueOrDefault("package") ?? "")), ct),
            "resetpassword" => await plugin.ResetRootPasswordAsync(new PanelChangePasswordContext(server, service), ct),
            "console" => await plugin.CreateConsoleSessionAsync(account, ct),
            "usage" => await plugin.GetServerUsageAsync(account, ct),
            _ => $"unknown job; one of test, images, plans, create, list, start, stop, reboot, suspend, unsuspend, "
                + "terminate, rebuild, changeplan, resetpassword, console, usage",
        };
        // With the static type object, the serializer writes the result's runtime type, so each
        // job's own fields appear.
        Console.WriteLine($"{words[0]}: {JsonSerializer.Serialize(result, print)}");
    }
    catch (Exception exception)
    {
        Console.WriteLine($"{words[0]}: failed: {exception.Message}");
    }
}

/// <summary>The host's transport, its HttpClient trusting the stand-in panel's self-signed certificate.</summary>
internal sealed class StandInTransport : IPanelTransport
{
    private readonly HttpClient _client = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
            errors == SslPolicyErrors.None || certificate?.Subject == "CN=virtualizor-panel-stand-in",
    });

    /// <summary>
    /// The server argument is ignored; every panel gets the same client.
    /// </summary>
    public HttpClient CreateClient(PanelServerConnection server) => _client;
}

/// <summary>The host's plug-in store, kept in memory for the whole run.</summary>
internal sealed class MemoryStore : IPluginStore
{
    private readonly Dictionary<string, string> _values = [];

    /// <summary>
    /// A key never set gives null.
    /// </summary>
    public Task<string?> GetAsync(string key, CancellationToken ct) => Task.FromResult(_values.GetValueOrDefault(key));

    public Task SetAsync(string key, string value, CancellationToken ct)
    {
        // Setting a key that already exists overwrites its value.
        _values[key] = value;
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string key, CancellationToken ct)
    {
        // Removing a key that is absent does nothing.
        _values.Remove(key);
        return Task.CompletedTask;
    }
}
