// Stand-in for the AdvancedSharpAdbClient package: only the members UndergroundTool2 calls.
namespace AdvancedSharpAdbClient.Exceptions;

/// <summary>The adb server answered FAIL (or not in its protocol); the message is the server's own text.</summary>
public class AdbException(string message) : Exception(message);
