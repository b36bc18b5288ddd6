/*
 * Two kinds of permission, with InstallTime as zero and so the default.
 */
namespace UndergroundTool2.Core.Adb;

public enum PermissionKind
{
    InstallTime = 0,
    Runtime = 1,
}
