namespace UndergroundTool2.Core.Cloud;

/// <summary>
/// Where the background control connection stands, as <see cref="CloudConnectionOwner"/> keeps it.
/// </summary>
public enum CloudConnectionState
{
    /// <summary>Switched off, signed out, or nothing saved to connect with.</summary>
    Offline,

    /// <summary>An attempt is under way.</summary>
    Connecting,

    /// <summary>The control connection is up.</summary>
    Connected,

    /// <summary>The connection ended or could not be made; <see cref="CloudConnectionOwner.Failure"/> says why.</summary>
    LostConnection,
}
