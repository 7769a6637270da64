// Stand-in for the host's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the members
// the plug-in and the example call.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>A job's answer to the host: its outcome, the value it made, or why it refused.</summary>
public sealed class ValueResult<T, TReason> where TReason : struct
{
    private ValueResult(PanelOutcome outcome, T? value, TReason? reason)
    {
        Outcome = outcome;
        Value = value;
        Reason = reason;
    }

    public PanelOutcome Outcome { get; }

    public T? Value { get; }

    public TReason? Reason { get; }

    public static ValueResult<T, TReason> Done(T value) => new(PanelOutcome.Done, value, null);

    public static ValueResult<T, TReason> AlreadyDone(T value) => new(PanelOutcome.AlreadyDone, value, null);

    public static ValueResult<T, TReason> Refused(TReason reason) => new(PanelOutcome.Refused, default, reason);

    public static ValueResult<T, TReason> NotSupported() => new(PanelOutcome.NotSupported, default, null);
}
