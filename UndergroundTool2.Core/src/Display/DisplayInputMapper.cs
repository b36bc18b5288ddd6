namespace UndergroundTool2.Core.Display;

/// <summary>
/// Maps a pointer position on the letterboxed view to integer frame coordinates, the inverse of
/// the display's FIT_CENTER scaling. Pure and windowless so the bounds/rounding table is
/// unit-testable.
/// </summary>
public static class DisplayInputMapper
{
    /// <summary>
    /// Returns true when the pointer is over the frame and sets <paramref name="frameX"/> and
    /// <paramref name="frameY"/> to the frame-space coordinate, clamped to the last valid index.
    /// Pointers over the letterbox bars (black area around the frame) return false.
    /// </summary>
    public static bool TryMap(
        double pointerX,
        double pointerY,
        double windowWidth,
        double windowHeight,
        int frameWidth,
        int frameHeight,
        out int frameX,
        out int frameY)
    {
        frameX = 0;
        frameY = 0;

        // Zero or negative sizes give no mapping, and this also prevents division by zero when the
        // scale is computed.
        if (frameWidth <= 0 || frameHeight <= 0 || windowWidth <= 0 || windowHeight <= 0)
        {
            return false;
        }

        // FIT_CENTER: uniform scale such that the whole frame fits the view.
        var scale = Math.Min(windowWidth / frameWidth, windowHeight / frameHeight);
        // Catches a scale that underflows to zero for a tiny window and a huge frame.
        if (scale <= 0)
        {
            return false;
        }

        // Example: a 1080×1920 frame in an 800×800 window has scale min(0.741, 0.417) = 0.417. The
        // frame is drawn at 450×800, leaving bars 175 wide on the left and right.
        var drawnWidth = frameWidth * scale;
        var drawnHeight = frameHeight * scale;
        var offsetX = (windowWidth - drawnWidth) / 2.0;
        var offsetY = (windowHeight - drawnHeight) / 2.0;

        // Continuing the example, a pointer at x = 400 maps to (400 − 175) / 0.417 ≈ 540, the
        // centre column.
        var rawX = (pointerX - offsetX) / scale;
        var rawY = (pointerY - offsetY) / scale;
        // The upper bounds are exclusive, so a pointer exactly on the right or bottom edge counts
        // as letterbox. Negative raw values mean the pointer is over the left or top bar.
        if (rawX < 0 || rawY < 0 || rawX >= frameWidth || rawY >= frameHeight)
        {
            return false;
        }

        // Flooring gives the pixel under the pointer. The clamp keeps the result inside 0..size−1
        // if floating-point rounding lands it on the boundary.
        frameX = Math.Clamp((int)Math.Floor(rawX), 0, frameWidth - 1);
        frameY = Math.Clamp((int)Math.Floor(rawY), 0, frameHeight - 1);
        return true;
    }
}
