using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Infrastructure;

/// <summary>Wire-shaped facts of one request to the Virtualizor API URL -
/// the query and, when present, the form fields. No runtime behaviour; the sender maps it to
/// HTTP.</summary>
internal sealed record VirtualizorCall(
    string Operation,
    IReadOnlyList<KeyValuePair<string, string>> Query,
    IReadOnlyList<KeyValuePair<string, string>>? Form)
{
    /// <summary>One command with its own wire name beside the protocol's `act`; every argument
    /// travels in the query.</summary>
    public static VirtualizorCall Get(
        string operation,
        string act,
        params KeyValuePair<string, string>[] arguments)
        => new(operation, [new KeyValuePair<string, string>(VirtualizorActs.Act, act), .. arguments], Form: null);

    /// <summary>
    /// Unlike Get, the query is passed through as given, so no `act` is added here and the caller
    /// must supply it. A non-null form, even an empty one, makes the sender use POST and send the
    /// form fields as the body.
    /// </summary>
    public static VirtualizorCall Post(
        string operation,
        IReadOnlyList<KeyValuePair<string, string>> query,
        IReadOnlyList<KeyValuePair<string, string>> form)
        => new(operation, query, form);

    /// <summary>The signature fields appear in no log line.</summary>
    public override string ToString()
        => $"VirtualizorCall {{ Operation = {Operation}, Form = {(Form == null ? "none" : "***")} }}";
}

/// <summary>The typed success value of a guest's power query. Named rather than the bare enum:
/// a distinct type per answer, so a second query that also answers a state
/// cannot silently alias this one.</summary>
internal sealed record VirtualizorPowerReading(VirtualizorPowerState State);
