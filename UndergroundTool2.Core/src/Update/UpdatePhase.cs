/*
 * Lists the stages the updater can report, from unsupported through checking, downloading and
 * applying.
 */
namespace UndergroundTool2.Core.Update;

/// <summary>Where the updater stands.</summary>
public enum UpdatePhase
{
    Unsupported,
    Unchecked,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Applying,
}
