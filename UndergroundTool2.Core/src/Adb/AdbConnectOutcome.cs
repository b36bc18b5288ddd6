/*
 * Six connect outcomes numbered 0 to 5, with Connected as the default.
 */
namespace UndergroundTool2.Core.Adb;

public enum AdbConnectOutcome
{
    Connected = 0,
    AlreadyConnected = 1,
    Refused = 2,
    Unanswered = 3,
    Unauthorized = 4,
    Failed = 5,
}
