using UndergroundTool2.Core.Cloud;

namespace UndergroundTool2.Core.Cloud;

public sealed record CloudIdentityMessage : CloudControlMessage
{
    /// <summary>
    /// Every field is nullable, so a message may carry only the parts that changed; consumers must
    /// handle each as absent.
    /// </summary>
    public string? UserId { get; init; }
    public string? Name { get; init; }
    public bool? IsAdmin { get; init; }
}

// Drop a user's server-side state server-wide.
public sealed record CloudRemoveUserMessage : CloudControlMessage
{
    public required string UserId { get; init; }
}

public sealed record CloudOrphanGroupsMessage : CloudControlMessage
{
    /// <summary>
    /// May be empty.
    /// </summary>
    public required IReadOnlyList<CloudOrphanGroup> Groups { get; init; }
}

public sealed record CloudResolveOrphanGroupMessage : CloudControlMessage
{
    /// <summary>
    /// Names the group to act on.
    /// </summary>
    public required Guid GroupId { get; init; }
    public required CloudOrphanAction Action { get; init; }
    /// <summary>
    /// Optional.
    /// </summary>
    public string? UserId { get; init; }
}

// What went wrong, and whose attempt, so a panel can clear its spinner.
public sealed record CloudErrorMessage : CloudControlMessage
{
    public required CloudErrorCode Code { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// Identifies whose attempt failed, so only that panel clears its spinner; null leaves it
    /// unattributed.
    /// </summary>
    public string? By { get; init; }
}

/// <summary>
/// Sentences for a device going offline in an orderly way. One table, so a panel and a pipeline that both tell the operator why a link dropped cannot say different things.
/// </summary>
public static class CloudDepartureText
{
    // Also the words the device adopts as its own cause when it can only see the server's close
    // frame - omit the reason from the server and every consumer changes at once.
    public const string Shutdown = "shutdown";
    /// <summary>
    /// Only these two reasons get sentences; any other reason, and a null reason, make Row and
    /// DropCause return null.
    /// </summary>
    public const string Stopped = "stopped";

    /// <summary>The roster row for a device that will not be back, with the time in whatever form the panel already shows; null when its disconnect was a crash.</summary>
    public static string? Row(CloudDevice device, string stamp) => device.OfflineReason switch
    {
        Shutdown => $"The device said it was shutting down at {stamp}",
        Stopped => $"Remote access was switched off on the device at {stamp}",
        _ => null,
    };

    /// <summary>The session log's cause. Null while online and against a crash, so a caller can fall back to what it knows.</summary>
    public static string? DropCause(CloudDevice? device) => device is { Online: false } and { OfflineReason: { } reason }
        ? reason switch
        {
            Shutdown => "the device is shutting down",
            Stopped => "remote access was switched off on the device",
            _ => null,
        }
        : null;
}
