using System.Text.Json.Serialization;

namespace UndergroundTool2.Core.Cloud;

/// <summary>How an enrolled device's owner consents to sessions; see <see cref="CloudEnrollmentText"/>.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<CloudConsentPolicy>))]
public enum CloudConsentPolicy
{
    /// <summary>The owner is asked before every session.</summary>
    Prompt,

    /// <summary>The owner agrees once, on the device; later sessions start and the owner is told.</summary>
    OnceOnDevice,
}
