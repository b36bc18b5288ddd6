namespace UndergroundTool2.Core.Cloud;

/// <summary>Whether the team adb key is in use; see <see cref="CloudTeamKeyGate.Check"/>.</summary>
public enum CloudTeamKeyStatus
{
    /// <summary>The gateway has provided no team key.</summary>
    NotServed,

    /// <summary>The key is there, but the running adb server holds another.</summary>
    NotInEffect,

    InEffect,
}
