/*
 * Five battery states numbered 1 to 5, so zero names none of them.
 */
namespace UndergroundTool2.Core.Adb;

public enum BatteryStatus
{
    Unknown = 1,
    Charging = 2,
    Discharging = 3,
    NotCharging = 4,
    Full = 5,
}
