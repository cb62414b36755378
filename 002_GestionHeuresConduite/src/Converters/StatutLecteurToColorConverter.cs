/*
 * Converts a StatutLecteur to a brush for binding: red when there is no reader, orange for a
 * reader without a card and green for a reader with a card. Any other value, including null or a
 * non-StatutLecteur object, gives grey. The conversion is one-way, and ConvertBack throws
 * NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using GestionHeuresConduite.ViewModels;

namespace GestionHeuresConduite.Converters
{
    public class StatutLecteurToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is StatutLecteur statut)
            {
                return statut switch
                {
                    StatutLecteur.PasDeLecteur => new SolidColorBrush(Colors.Red),
                    StatutLecteur.LecteurSansCarte => new SolidColorBrush(Colors.Orange),
                    StatutLecteur.LecteurAvecCarte => new SolidColorBrush(Colors.Green),
                    _ => new SolidColorBrush(Colors.Gray)
                };
            }
            return new SolidColorBrush(Colors.Gray);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
