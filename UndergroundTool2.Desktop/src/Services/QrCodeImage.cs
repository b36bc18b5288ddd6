using Avalonia;
using Avalonia.Media;
using Net.Codecrete.QrCodeGenerator;

namespace UndergroundTool2.Desktop.Services;

/// <summary>
/// Draws a <see cref="QrCode"/> as an Avalonia image — black modules on white, the
/// way a phone camera expects it, with the four-module quiet zone the spec asks
/// for. Drawn rather than rasterised, so it scales to any size crisply.
/// </summary>
public static class QrCodeImage
{
    /// <summary>Blank modules the specification asks to keep around a QR code.</summary>
    private const int QuietZoneModules = 4;

    /// <summary>Renders <paramref name="text"/> as a scannable code.</summary>
    public static DrawingImage Render(string text)
    {
        // Quartile correction survives about a quarter of the code being damaged or smudged, at
        // the cost of a larger grid.
        QrCode code = QrCode.EncodeText(text, QrCode.Ecc.Quartile);
        // Example: a 25-module code gives a 33-unit image, 4 blank modules on each side.
        int total = code.Size + (QuietZoneModules * 2);

        GeometryGroup lit = new();
        for (int y = 0; y < code.Size; y++)
        {
            for (int x = 0; x < code.Size; x++)
            {
                if (code.GetModule(x, y))
                {
                    // Each lit module is a 1×1 unit square shifted by the quiet zone, so one
                    // drawing unit equals one module whatever size the image is shown at.
                    lit.Children.Add(new RectangleGeometry(new Rect(
                        x + QuietZoneModules,
                        y + QuietZoneModules,
                        1,
                        1)));
                }
            }
        }

        DrawingGroup drawing = new()
        {
            Children =
            {
                new GeometryDrawing { Brush = Brushes.White, Geometry = new RectangleGeometry(new Rect(0, 0, total, total)) },
                new GeometryDrawing { Brush = Brushes.Black, Geometry = lit },
            },
        };

        return new DrawingImage(drawing);
    }
}
