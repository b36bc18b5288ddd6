using System.Text.Json.Serialization;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What a session reaches on the device. Adbd is member zero, the target of an open that names
/// none.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<CloudSessionTarget>))]
public enum CloudSessionTarget
{
    /// <summary>The device's own adbd, over the network: full adb.</summary>
    Adbd,

    /// <summary>The adbd the agent emulates: shell, screen, input and its own files only.</summary>
    Synthetic,

    /// <summary>The device's wireless-debugging pairing port, for <c>adb pair</c>.</summary>
    Pairing,
}
