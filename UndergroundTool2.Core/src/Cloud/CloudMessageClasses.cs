/*
 * Immutable control-message records, each deriving from CloudControlMessage, carry the arguments
 * for group, device, session, screen-share, install, uninstall and ADB-pairing operations.
 * Required properties must be set in the object initializer, nullable ones may stay null, and
 * init-only setters stop changes after construction; `with` expressions make altered copies.
 */
using System.Collections.Generic;

namespace UndergroundTool2.Core.Cloud;

public sealed record CloudCreateGroupMessage : CloudControlMessage
{
    public required string Name { get; init; }

    /// <summary>
    /// Nullable and not required, so a message may omit the visibility entirely.
    /// </summary>
    public CloudGroupVisibility? Visibility { get; init; }

    /// <summary>
    /// May be null, which stays distinct from an empty list.
    /// </summary>
    public IReadOnlyList<string>? Members { get; init; }
}

public sealed record CloudDeleteGroupMessage : CloudControlMessage
{
    public required System.Guid GroupId { get; init; }
}

public sealed record CloudRenameGroupMessage : CloudControlMessage
{
    public required System.Guid GroupId { get; init; }

    public required string Name { get; init; }
}

public sealed record CloudForgetDeviceMessage : CloudControlMessage
{
    public required string DeviceId { get; init; }
}

public sealed record CloudMoveDeviceMessage : CloudControlMessage
{
    public required string DeviceId { get; init; }

    /// <summary>
    /// Not required; when omitted it is null, not Guid.Empty.
    /// </summary>
    public System.Guid? GroupId { get; init; }
}

public sealed record CloudOpenSessionMessage : CloudControlMessage
{
    public required string DeviceId { get; init; }

    /// <summary>
    /// Neither required nor nullable, so omitting it leaves the default value of
    /// CloudSessionTarget.
    /// </summary>
    public CloudSessionTarget Target { get; init; }
}

public sealed record CloudSessionOpenedMessage : CloudControlMessage
{
    public required string SessionId { get; init; }

    public required string DataToken { get; init; }
}

public sealed record CloudCloseSessionMessage : CloudControlMessage
{
    public required string SessionId { get; init; }
}

public sealed record CloudRequestScreenShareMessage : CloudControlMessage
{
    public required string DeviceId { get; init; }
}

public sealed record CloudRequestInstallMessage : CloudControlMessage
{
    public required string DeviceId { get; init; }

    public required string Path { get; init; }
}

public sealed record CloudRequestUninstallMessage : CloudControlMessage
{
    public required string DeviceId { get; init; }

    public required string PackageName { get; init; }
}

public sealed record CloudReportAdbPairedMessage : CloudControlMessage
{
    public required string DeviceId { get; init; }
}
