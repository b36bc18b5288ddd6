namespace UndergroundTool2.Core.Cloud;

/// <summary>How a token rotation ended; see <see cref="CloudTokenRotation"/>.</summary>
public enum CloudRotationResult
{
    /// <summary>Nothing was rotated.</summary>
    Refused,

    /// <summary>The client is connected on the new, or the saved, token.</summary>
    Rotated,

    /// <summary>The token is saved, but the client could not connect on it.</summary>
    ReconnectFailed,

    /// <summary>No address or token is saved, so the client is signed out.</summary>
    SignedOut,
}
