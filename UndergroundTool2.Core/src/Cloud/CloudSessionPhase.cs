using System.Text.Json.Serialization;

namespace UndergroundTool2.Core.Cloud;

/// <summary>Where the gateway says a session stands.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<CloudSessionPhase>))]
public enum CloudSessionPhase
{
    Open,

    /// <summary>The gateway ended the session; the message's reason says why.</summary>
    Closed,
}
