using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;

namespace UndergroundTool2.Desktop.Views;

/// <summary>
/// Makes the app's <see cref="FAContentDialog"/>s behave like proper windows:
/// <list type="bullet">
/// <item>its size targets are recomputed each time it opens, and whenever the host window is
/// resized while it is open, from a share of the host window;</item>
/// <item>the "Close" button is right-aligned instead of being stretched across the footer
/// (a stretched footer button is the main tell of dialog-as-page).</item>
/// </list>
/// </summary>
internal static class DialogSizing
{
    /// <summary>
    /// Sizes <paramref name="widthTarget"/> and <paramref name="heightTarget"/> to fractions of the
    /// host window each time <paramref name="dialog"/> opens, and compacts the "Close" button.
    /// <paramref name="widthTarget"/> gets a <c>Width</c> of at least 460;
    /// <paramref name="heightTarget"/> is typically the inner content and gets a <c>MaxHeight</c>
    /// of at least 240.
    /// </summary>
    public static void TrackWindow(
        FAContentDialog dialog,
        Control widthTarget,
        Layoutable heightTarget,
        double widthFactor,
        double heightFactor)
    {
        Track(dialog, Fraction(widthTarget, heightTarget, widthFactor, heightFactor), CompactCloseButton);
    }

    /// <summary>
    /// Like <see cref="TrackWindow"/> but applies both the width and the maximum height to the
    /// same <paramref name="target"/> and leaves the "Close" button as it is.
    /// </summary>
    public static void TrackWindowSize(
        FAContentDialog dialog,
        Control target,
        double widthFactor,
        double heightFactor)
    {
        Track(dialog, Fraction(target, target, widthFactor, heightFactor));
    }

    /// <summary>
    /// Height-only tracking for dialogs with a fixed-width body: recomputes
    /// <paramref name="heightTarget"/> only when the dialog opens or its host resizes.
    /// </summary>
    public static void TrackWindowHeight(
        FAContentDialog dialog,
        Layoutable heightTarget,
        double heightFactor)
    {
        Track(dialog, top => heightTarget.MaxHeight = Math.Max(240, top.Bounds.Height * heightFactor));
    }

    private static Action<TopLevel> Fraction(Control widthTarget, Layoutable heightTarget, double widthFactor, double heightFactor)
        => top =>
        {
            // With a factor of 0.5 a 1200px window gives a width of 600, while an 800px window
            // gives 400, which is raised to the 460 floor.
            widthTarget.Width = Math.Max(460, top.Bounds.Width * widthFactor);
            // The height floor of 240 keeps a short window from collapsing the body to nothing.
            // With a factor of 0.6 a 300px window gives 180, so 240 is used.
            heightTarget.MaxHeight = Math.Max(240, top.Bounds.Height * heightFactor);
        };

    /// <summary>
    /// Apply is skipped while the dialog has no top level, so a dialog that was never attached
    /// changes no sizes.
    /// </summary>
    private static void Track(FAContentDialog dialog, Action<TopLevel> apply, Action<FAContentDialog>? onOpened = null)
    {
        void Apply()
        {
            var top = TopLevel.GetTopLevel(dialog);
            if (top is null)
            {
                return;
            }

            apply(top);
        }

        // The host window is looked up on each open rather than at registration, because the
        // dialog is only attached to a window once it is shown.
        dialog.Opened += (_, _) =>
        {
            Apply();
            onOpened?.Invoke(dialog);

            if (TopLevel.GetTopLevel(dialog) is Window window)
            {
                window.SizeChanged += OnSizeChanged;
                // Unsubscribing on close keeps a long-lived window from holding the dialog alive
                // and resizing it after it is gone. Each open adds a fresh pair of handlers.
                dialog.Closed += (_, _) => window.SizeChanged -= OnSizeChanged;
            }
        };

        void OnSizeChanged(object? _, SizeChangedEventArgs __) => Apply();
    }

    /// <summary>
    /// FluentAvalonia stretches the built-in "Close" button across the footer. On a windowed
    /// dialog that makes the button read as a page-level control; align it to the right and keep
    /// a 140px minimum width.
    /// </summary>
    private static void CompactCloseButton(FAContentDialog dialog)
    {
        // The lookup goes by template part name, so it finds nothing, and changes nothing, if the
        // dialog template names the button differently.
        var closeButton = dialog.GetVisualDescendants()
            .OfType<Button>()
            .FirstOrDefault(b => b.Name == "CloseButton");
        if (closeButton is not null)
        {
            closeButton.HorizontalAlignment = HorizontalAlignment.Right;
            closeButton.MinWidth = 140;
        }
    }
}
