using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GestionHeuresConduite.Converters
{
    /// <summary>
    /// Convertisseur pour calculer la largeur de la barre de progression basée sur le pourcentage
    /// </summary>
    public class ProgressToWidthConverter : IMultiValueConverter
    {
        /// <summary>
        /// Expects [percentage 0-100, container width]; e.g. 75 and 200 give 150. Any other count,
        /// a null, or a non-numeric value gives 0.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length != 2 || values[0] == null || values[1] == null)
                return 0.0;

            // The result is clamped to the container, so values over 100 fill it and negatives
            // give 0.
            try
            {
                // Pourcentage (0-100)
                var pourcentage = System.Convert.ToDouble(values[0]);
                // Largeur totale du conteneur
                var largeurTotale = System.Convert.ToDouble(values[1]);

                // Calculer la largeur proportionnelle
                var largeur = (pourcentage / 100.0) * largeurTotale;

                // S'assurer que la largeur reste dans les limites raisonnables
                return Math.Max(0, Math.Min(largeur, largeurTotale));
            }
            catch (Exception)
            {
                return 0.0;
            }
        }

        /// <summary>
        /// One-way binding only.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
