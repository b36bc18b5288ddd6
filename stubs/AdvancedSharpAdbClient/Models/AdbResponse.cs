// Stand-in for the AdvancedSharpAdbClient package: only the members UndergroundTool2 calls.
namespace AdvancedSharpAdbClient.Models;

/// <summary>The server's answer to a request: OKAY, or FAIL with its message.</summary>
public sealed record AdbResponse(bool Okay, string Message);
