namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// Decides whether cloud support may be used on this installation.
/// </summary>
public interface ICloudAccessGate
{
    /// <summary>Whether cloud support is open right now, without asking anybody.</summary>
    bool IsGranted { get; }

    /// <summary>Asks for access where asking is possible; true once it is granted.</summary>
    Task<bool> RequestAsync();

    /// <summary>Closes cloud support again.</summary>
    void Revoke();
}
