using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GestionHeuresConduite.Converters
{
    /// <summary>
    /// Convertisseur pour calculer la largeur de la barre de progression basée sur le pourcentage
    /// </summary>
    public class ProgressBarWidthConverter : IValueConverter
    {
        /// <summary>
        /// Returns the percentage unchanged as a width, with no clamp, so 100 means 100
        /// device-independent units.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return 0.0;

            try
            {
                // Convertir le pourcentage en largeur réelle
                var pourcentage = System.Convert.ToDouble(value);
                
                // La barre de progression aura une largeur correspondant au pourcentage
                return pourcentage;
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
