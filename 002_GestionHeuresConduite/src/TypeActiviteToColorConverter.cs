/*
 * Maps a TypeActivite value to a new solid brush for WPF bindings: Conduite is green, Repos blue,
 * Disponibilite orange, and AutreTravail purple.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using GestionHeuresConduite.Models;

namespace GestionHeuresConduite;

public class TypeActiviteToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is TypeActivite type)
        {
            return type switch
            {
                TypeActivite.Conduite => new SolidColorBrush(Colors.Green),
                TypeActivite.Repos => new SolidColorBrush(Colors.Blue),
                TypeActivite.Disponibilite => new SolidColorBrush(Colors.Orange),
                TypeActivite.AutreTravail => new SolidColorBrush(Colors.Purple),
                _ => new SolidColorBrush(Colors.Gray)
            };
        }
        // Null or any non-TypeActivite input gets the same gray as enum values not listed above.
        return new SolidColorBrush(Colors.Gray);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Conversion is one-way, so a brush cannot become an activity type again.
        throw new NotSupportedException();
    }
}
