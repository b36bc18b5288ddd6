using Avalonia.Controls;

namespace UndergroundTool2.Desktop.Views;

/// <summary>
/// Small wiring for dialog hosts that can't use <c>ShowDialog</c> because the service host
/// drives their lifetime — see the call sites for why.
/// </summary>
internal static class UnownedWindows
{
    /// <summary>
    /// Closes <paramref name="window"/> when <paramref name="shell"/> closes, so an exit that
    /// shuts windows down behind the user's back can't orphan a dialog still awaiting an
    /// answer. A no-op without a shell window.
    /// </summary>
    public static void CloseWithShell(Window window, Window? shell)
    {
        if (shell is null) return;
        EventHandler closeWithShell = (_, _) => window.Close();
        shell.Closed += closeWithShell;
        // The shell handler is removed once the window closes, so the shell holds no reference to
        // a closed window and never closes it twice.
        window.Closed += (_, _) => shell.Closed -= closeWithShell;
    }
}
