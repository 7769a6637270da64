using System.Net;

using Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Virtualizor.Domain.Exceptions;

/// <summary>
/// The exception thrown when the Virtualizor API gives no usable answer.
/// </summary>
public sealed class VirtualizorApiException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="VirtualizorApiException"/> class.
    /// </summary>
    /// <param name="kind">What kind of failure this is.</param>
    /// <param name="problem">Why the Virtualizor API gave no usable answer.</param>
    public VirtualizorApiException(
        VirtualizorApiFailureKind kind,
        string problem)
        : base($"Virtualizor: {problem}.")
    {
        // The message adds its own closing period, so problem should not end with one: "no answer"
        // gives "Virtualizor: no answer."
        Kind = kind;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VirtualizorApiException"/> class.
    /// </summary>
    /// <param name="kind">What kind of failure this is.</param>
    /// <param name="operation">What the plugin was doing.</param>
    /// <param name="problem">Why the Virtualizor API gave no usable answer.</param>
    public VirtualizorApiException(
        VirtualizorApiFailureKind kind,
        string operation,
        string problem)
        : base($"Virtualizor {operation}: {problem}.")
    {
        // Same shape with the operation named: "start" and "timed out" give "Virtualizor start:
        // timed out."
        Kind = kind;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VirtualizorApiException"/> class.
    /// </summary>
    /// <param name="kind">What kind of failure this is.</param>
    /// <param name="operation">What the plugin was doing.</param>
    /// <param name="httpStatus">The HTTP status the Virtualizor API answered with.</param>
    /// <param name="problem">Why the Virtualizor API gave no usable answer.</param>
    public VirtualizorApiException(
        VirtualizorApiFailureKind kind,
        string operation,
        HttpStatusCode httpStatus,
        string problem)
        : base($"Virtualizor {operation} failed with HTTP {(int)httpStatus}: {problem}.")
    {
        // The status appears as its number, not its enum name: "start",
        // HttpStatusCode.ServiceUnavailable and "no answer" give "Virtualizor start failed with
        // HTTP 503: no answer."
        Kind = kind;
    }

    /// <summary>
    /// Gets what kind of failure this is.
    /// </summary>
    public VirtualizorApiFailureKind Kind { get; }
}
