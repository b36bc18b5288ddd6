namespace UndergroundTool2.Core.Cloud;

/// <summary>What applying a fetched team key changed; see <see cref="CloudTeamKey.Apply"/>.</summary>
public enum TeamKeyResult
{
    /// <summary>The gateway holds no key.</summary>
    NotAvailable,

    Unchanged,

    /// <summary>A different key replaced the one there; the adb server must restart.</summary>
    Rotated,

    /// <summary>The first key was written.</summary>
    Provisioned,
}
