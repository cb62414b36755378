using System;
using System.Globalization;
using System.Windows.Data;

namespace GestionHeuresConduite.Converters
{
    /// <summary>
    /// Convertisseur pour transformer un pourcentage (0-100) en échelle (0-1)
    /// </summary>
    public class PercentToScaleConverter : IValueConverter
    {
        /// <summary>
        /// Example: 45 gives 0.45; 130 gives 1 and -10 gives 0.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return 0.0;

            // Values that cannot be converted to double fall back to 0.
            try
            {
                // Convertir le pourcentage (0-100) en échelle (0-1)
                var pourcentage = System.Convert.ToDouble(value);
                var echelle = pourcentage / 100.0;
                
                // S'assurer que l'échelle reste entre 0 et 1
                return Math.Max(0, Math.Min(echelle, 1));
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// One-way binding only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
