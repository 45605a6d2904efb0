/*
 * Turns an integer energy value into a row of star characters for display. It works one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LanriRel.Converters
{
    public class EnergyToStarsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Energy 7 gives Ceiling(3.5) = 4 stars and 15 is clamped to 5. Zero, negative or
            // non-int input yields an empty string.
            if (value is int energy && energy > 0)
            {
                // Convertimos energía de 1..10 a estrellas de 1..5 (redondeo ascendente)
                int stars = (int)Math.Clamp(Math.Ceiling(energy / 2.0), 1, 5);
                return new string('★', stars);
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
