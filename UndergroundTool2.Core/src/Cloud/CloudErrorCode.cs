using System.Text.Json.Serialization;

namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What an <c>error</c> message says went wrong. Read from the wire by name or by number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<CloudErrorCode>))]
public enum CloudErrorCode
{
    /// <summary>The device is not showing a pairing screen, so there is no pairing port to reach yet.</summary>
    NoCodePort,

    /// <summary>The owner declined the request on the device.</summary>
    Rejected,

    /// <summary>The device did not answer in time.</summary>
    Timeout,
}
