namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// What a bearer probe was told, when something answered.
/// </summary>
public enum CloudTokenVerdict
{
    /// <summary>The probe produced no usable answer, so this carries no verdict at all.</summary>
    NoAnswer = 0,

    /// <summary>The gateway turned the credential away with a reason.</summary>
    Refused = 1,

    /// <summary>
    /// The gateway answered, but does not support this request.
    /// </summary>
    TooOld = 2,

    /// <summary>The gateway acknowledged the credential and named who it belongs to.</summary>
    Accepted = 3,

    /// <summary>The gateway acknowledged the credential without naming anyone.</summary>
    Unidentified = 4,
}
