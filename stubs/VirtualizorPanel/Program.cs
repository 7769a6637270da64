// Stand-in for a Virtualizor panel (a server that commands hypervisors, not rebuilt): serves
// /index.php on the address given with --urls over HTTPS, with a self-signed certificate made at
// start, and answers from the in-memory state of Panel.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using VirtualizorPanel;

var settings = JsonSerializer.Deserialize<PanelSettings>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "panel.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
var panel = new Panel(settings);

var builder = WebApplication.CreateBuilder(args);
var certificate = SelfSigned();
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
var app = builder.Build();

app.MapMethods("/index.php", ["GET", "POST"], async (HttpRequest request) =>
{
    var fields = request.Query.ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
    if (request.HasFormContentType)
    {
        foreach (var pair in await request.ReadFormAsync())
        {
            fields[pair.Key] = pair.Value.ToString();
        }
    }

    return Results.Json(panel.Answer(fields, request.Host.Host));
});

app.Run();

static X509Certificate2 SelfSigned()
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=virtualizor-panel-stand-in", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    names.AddIpAddress(IPAddress.IPv6Loopback);
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
}
