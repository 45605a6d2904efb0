using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace LanriRel.Converters;

/// <summary>
/// Convierte una clave Camelot numérica en un estilo visual (grosor de borde).
/// </summary>
public class CamelotSegmentBorderThicknessConverter : IValueConverter
{
    // Pre-allocate Thickness instances to reduce memory allocation
    private static readonly Thickness InactiveThickness = new Thickness(0.5);
    private static readonly Thickness ActiveThickness = new Thickness(2.0);
    private static readonly Thickness CompatibleThickness = new Thickness(1.0);

    /// <summary>
    /// value is the playing key number; parameter is this segment's number as text. Segments one or
    /// two steps away around the 12-slot wheel count as compatible. 11 and 10 are the wrap-around
    /// cases, for example 12 against 1.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int playingNum && parameter != null && int.TryParse(parameter.ToString(), out int segmentNum))
        {
            if (playingNum == segmentNum)
            {
                return ActiveThickness; // Active
            }

            int diff = Math.Abs(playingNum - segmentNum);
            if (diff == 1 || diff == 11 || diff == 2 || diff == 10)
            {
                return CompatibleThickness; // Compatible
            }
        }

        // Unrelated segments and non-int input get the thin 0.5 border.
        return InactiveThickness;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return System.Windows.Data.Binding.DoNothing;
    }
}

/// <summary>
/// Convierte una clave Camelot numérica en un estilo visual (color de borde/brocha).
/// </summary>
public class CamelotSegmentBorderBrushConverter : IValueConverter
{
    // Pre-allocate SolidColorBrush instances to reduce memory allocation
    private static readonly SolidColorBrush TransparentBrush = CreateFrozenBrush(Colors.Transparent);
    private static readonly SolidColorBrush ActiveBrush = CreateFrozenBrush(Color.FromRgb(255, 255, 255));
    private static readonly SolidColorBrush CompatibleBrush = CreateFrozenBrush(Color.FromArgb(140, 255, 255, 255));

    private static SolidColorBrush CreateFrozenBrush(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int playingNum && parameter != null && int.TryParse(parameter.ToString(), out int segmentNum))
        {
            // 0 means no key is playing, so every segment stays transparent.
            if (playingNum == 0)
            {
                return TransparentBrush;
            }

            if (playingNum == segmentNum)
            {
                return ActiveBrush; // Active (Blanco vibrante)
            }

            int diff = Math.Abs(playingNum - segmentNum);
            // Same wheel rule as for thickness: a difference of 1, 2, 10 or 11 counts as
            // compatible.
            if (diff == 1 || diff == 11 || diff == 2 || diff == 10)
            {
                return CompatibleBrush; // Compatible (Blanco 55% opacidad)
            }
        }

        return TransparentBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return System.Windows.Data.Binding.DoNothing;
    }
}

/// <summary>
/// Convierte una clave Camelot numérica en un estilo visual (opacidad).
/// </summary>
public class CamelotSegmentOpacityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int playingNum && parameter != null && int.TryParse(parameter.ToString(), out int segmentNum))
        {
            // With no key playing, nothing is dimmed.
            if (playingNum == 0)
            {
                return 1.0; // No segment active, show standard Camelot Wheel colors at 100%
            }

            if (playingNum == segmentNum)
            {
                return 1.0; // Active
            }

            int diff = Math.Abs(playingNum - segmentNum);
            if (diff == 1 || diff == 11 || diff == 2 || diff == 10)
            {
                return 0.95; // Compatible
            }

            // Unrelated segments are dimmed to 0.78 while a key plays.
            return 0.78; // Inactive/Other
        }

        // Non-int values or a missing or non-numeric parameter show full opacity.
        return 1.0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return System.Windows.Data.Binding.DoNothing;
    }
}
