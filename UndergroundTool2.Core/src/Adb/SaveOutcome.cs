/*
 * Two results of saving, with Saved as zero and the default.
 */
namespace UndergroundTool2.Core.Adb;

public enum SaveOutcome
{
    Saved = 0,
    ChangedOnDevice = 1,
}
