namespace UndergroundTool2.Core.Scrcpy;

/// <summary>
/// The list of scrcpy's window keyboard shortcuts, and what each one does, for showing to the operator.
/// </summary>
/// <remarks>
/// Written out here rather than read from scrcpy, and the one place to change when scrcpy's keys change
/// between releases.
/// </remarks>
public static class ScrcpyShortcuts
{
    /// <summary>The heading for the list. <see cref="All" /> is its contents.</summary>
    public const string Title = "Remote control shortcuts";

    /// <summary>
    /// Entries appear in this order when shown. Actions are not unique: "Mouse back button" and
    /// "Left Alt+S" both open Recent apps. Keys are display text only and are never parsed or bound
    /// by the console.
    /// </summary>
    public static IReadOnlyList<ScrcpyShortcut> All { get; } =
    [
        new(Keys: "Right-click", Action: "Back"),
        new(Keys: "Middle-click", Action: "Home"),
        new(Keys: "Mouse back button", Action: "Recent apps"),
        new(Keys: "Left Alt+S", Action: "Recent apps"),
        new(Keys: "Left Alt+O", Action: "Screen off"),
        new(Keys: "Left Alt+Shift+O", Action: "Screen on"),
        new(Keys: "Left Alt+F", Action: "Full screen"),
    ];
}
