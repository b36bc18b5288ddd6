namespace UndergroundTool2.Core.Scrcpy;

/// <summary>
/// One of scrcpy's window shortcuts, the combination the operator presses and what it does. These are
/// scrcpy's own documented binding for each action, not something this console chooses.
/// </summary>
/// <remarks>
/// This is reference information for the operator rather than something the console acts on: scrcpy reads
/// the keyboard itself while its window is focused, nothing arrives at the console.
/// </remarks>
/// <param name="Keys">How the key combination is written, e.g. "Left Alt+S" or "Right-click".</param>
/// <param name="Action">What scrcpy does with it.</param>
public sealed record ScrcpyShortcut(string Keys, string Action);
