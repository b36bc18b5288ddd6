namespace UndergroundTool2.Core.Display;

/// <summary>
/// The action byte of a touch message; the values are Android's MotionEvent actions.
/// </summary>
public enum TouchAction : byte
{
    Down = 0,
    Up = 1,
    Move = 2,
    Cancel = 3,
}
