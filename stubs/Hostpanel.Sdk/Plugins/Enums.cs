// Stand-in for the host's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the members
// the plug-in and the example call.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>How the host reads a result: done, already done, refused, or not supported.</summary>
public enum PanelOutcome
{
    Done = 1,
    AlreadyDone = 2,
    Refused = 3,
    NotSupported = 4
}

/// <summary>Why a plug-in refused an order.</summary>
public enum PanelRefusalReason
{
    NotFound = 1,
    TransportFailure = 2,
    OperationRefused = 3,
    ActionNotAvailable = 4,
    ServiceSuspended = 5,
    HostnameRejected = 6,
    PackageUnsuitable = 7,
    ImageUnsupported = 8,
    PasswordRequired = 9,
    InvalidConfiguration = 10
}

/// <summary>What a connection test found.</summary>
public enum PanelConnectionOutcome
{
    Succeeded = 1,
    Misconfigured = 2,
    Rejected = 3,
    Unreachable = 4,
    TimedOut = 5,
    UnexpectedAnswer = 6
}

/// <summary>Why a plug-in's HTTP exchange failed.</summary>
public enum PluginHttpFault
{
    TimedOut = 1,
    Denied = 2,
    ResponseTooLarge = 3,
    Rejected = 4
}
