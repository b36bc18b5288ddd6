/*
 * Four reboot targets passed to RebootAsync; System is zero and the default.
 */
namespace UndergroundTool2.Core.Adb;

public enum RebootTarget
{
    System = 0,
    Recovery = 1,
    Bootloader = 2,
    Sideload = 3,
}
