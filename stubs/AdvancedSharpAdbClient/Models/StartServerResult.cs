// Stand-in for the AdvancedSharpAdbClient package: only the members UndergroundTool2 calls.
namespace AdvancedSharpAdbClient.Models;

public enum StartServerResult
{
    /// <summary>A server of the binary's version or newer was already answering.</summary>
    AlreadyRunning,

    /// <summary>An older server was killed and the binary's own started in its place.</summary>
    RestartedOutdatedDaemon,

    /// <summary>No server was answering; the binary started one and it answers.</summary>
    Started,

    /// <summary>The binary was run but no server answers yet.</summary>
    Starting,
}
