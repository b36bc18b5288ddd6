namespace UndergroundTool2.Core.Update;

/// <summary>How an install ended.</summary>
public enum InstallOutcome
{
    /// <summary>An installer was launched and takes over from here.</summary>
    InstallerStarted,

    /// <summary>The package was upgraded in place.</summary>
    Installed,

    /// <summary>The user turned the install down.</summary>
    Cancelled,
}
