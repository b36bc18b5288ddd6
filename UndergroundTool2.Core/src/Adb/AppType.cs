/*
 * Three kinds of app, with User as zero and so the default.
 */
namespace UndergroundTool2.Core.Adb;

public enum AppType
{
    User = 0,
    System = 1,
    UpdatedSystem = 2,
}
