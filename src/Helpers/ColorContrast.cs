/*
 * Alpha-blends colors onto a background, and picks black or white text by the contrast ratio
 * computed from the background's relative luminance.
 */
using System.Windows.Media;

namespace LanriRel.Helpers;

internal static class ColorContrast
{
    internal static Color Composite(Color foreground, Color background, double opacity = 1)
    {
        // Opacity that is not finite is treated as 1, and the result is clamped to 0–1. For
        // example, A = 128 at opacity 0.5 gives alpha ≈ 0.25.
        var alpha = foreground.A / 255d * Math.Clamp(double.IsFinite(opacity) ? opacity : 1, 0, 1);
        byte Blend(byte front, byte back) => (byte)Math.Round(front * alpha + back * (1 - alpha));
        return Color.FromRgb(Blend(foreground.R, background.R), Blend(foreground.G, background.G),
            Blend(foreground.B, background.B));
    }

    internal static SolidColorBrush ReadableText(Color background)
    {
        static double Linear(byte channel)
        {
            double value = channel / 255d;
            return value <= 0.04045
                ? value / 12.92
                : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        var luminance = 0.2126 * Linear(background.R) + 0.7152 * Linear(background.G) +
                        0.0722 * Linear(background.B);
        // Black has luminance 0 and white has luminance 1 in the contrast ratios. On a tie, black
        // is chosen.
        var blackContrast = (luminance + 0.05) / 0.05;
        var whiteContrast = 1.05 / (luminance + 0.05);
        return whiteContrast > blackContrast ? Brushes.White : Brushes.Black;
    }
}
