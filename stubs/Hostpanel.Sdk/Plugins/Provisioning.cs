// Stand-in for the host's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the members
// the plug-in and the example call.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Panels;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>A panel server the host keeps: its address and the credentials the plug-in uses.</summary>
public sealed record PanelServerConnection(
    int ServerId,
    string Hostname,
    int? Port,
    bool UseSsl,
    string? ApiToken,
    string? Password,
    string? AccountId);

/// <summary>A hosting service; ProvisioningRef is what the plug-in reported when it made it.</summary>
public sealed record PanelService(int ServiceId, string? ProvisioningRef);

public sealed record PanelAccountContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelSuspendContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTerminateContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelChangePackageContext(PanelServerConnection Server, PanelService Service, PanelPackage Package);

public sealed record PanelChangePasswordContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTestConnectionContext(PanelServerConnection Server);

public sealed record PanelListAccountsContext(PanelServerConnection Server, string? Cursor);

/// <summary>Gives the HttpClient a plug-in talks to one panel server through.</summary>
public interface IPanelTransport
{
    HttpClient CreateClient(PanelServerConnection server);
}

/// <summary>The address of a panel server.</summary>
public static class PanelServerAddress
{
    /// <summary>https://host:port/ of the server, the default port where it names none.</summary>
    /// <exception cref="ArgumentException">The host name or port makes no address.</exception>
    public static Uri BaseUri(PanelServerConnection server, int defaultPort)
    {
        if (Uri.CheckHostName(server.Hostname) == UriHostNameType.Unknown)
        {
            throw new ArgumentException("The server's host name makes no address.", nameof(server));
        }

        return new UriBuilder(Uri.UriSchemeHttps, server.Hostname, server.Port ?? defaultPort).Uri;
    }
}

/// <summary>The answer to an order that gives no value.</summary>
public sealed class PanelActionResult
{
    private PanelActionResult(PanelOutcome outcome, PanelRefusalReason? reason)
    {
        Outcome = outcome;
        Reason = reason;
    }

    public PanelOutcome Outcome { get; }

    public PanelRefusalReason? Reason { get; }

    public static PanelActionResult Done() => new(PanelOutcome.Done, null);

    public static PanelActionResult AlreadyDone() => new(PanelOutcome.AlreadyDone, null);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelOutcome.Refused, reason);
}

/// <summary>What a connection test found.</summary>
public sealed class PanelConnectionTestResult
{
    private PanelConnectionTestResult(PanelConnectionOutcome outcome) => Outcome = outcome;

    public PanelConnectionOutcome Outcome { get; }

    public static PanelConnectionTestResult Succeeded() => new(PanelConnectionOutcome.Succeeded);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(outcome);
}

/// <summary>One account (server) a panel holds for the owner.</summary>
public sealed record PanelAccount(string Id, string Hostname, string? IpAddress, bool Suspended);

/// <summary>One page of accounts and the cursor of the next, or why none could be listed.</summary>
public sealed class PanelAccountListResult
{
    private PanelAccountListResult(
        PanelOutcome outcome,
        IReadOnlyList<PanelAccount> accounts,
        string? nextCursor,
        PanelRefusalReason? reason)
    {
        Outcome = outcome;
        Accounts = accounts;
        NextCursor = nextCursor;
        Reason = reason;
    }

    public PanelOutcome Outcome { get; }

    public IReadOnlyList<PanelAccount> Accounts { get; }

    /// <summary>Null after the last page.</summary>
    public string? NextCursor { get; }

    public PanelRefusalReason? Reason { get; }

    public static PanelAccountListResult Listed(IReadOnlyList<PanelAccount> accounts, string? nextCursor) =>
        new(PanelOutcome.Done, accounts, nextCursor, null);

    public static PanelAccountListResult Refused(PanelRefusalReason reason) =>
        new(PanelOutcome.Refused, [], null, reason);
}
