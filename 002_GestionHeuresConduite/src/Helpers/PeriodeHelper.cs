/*
 * Builds the French label for a day, week or month view period and gives the Monday that starts a
 * date's week, with weeks counted from Monday to Sunday.
 */
using System;
using System.Globalization;
using GestionHeuresConduite.Models;

namespace GestionHeuresConduite.Helpers
{
    public static class PeriodeHelper
    {
        /// <summary>
        /// The culture is fixed to fr-FR so day and month names stay French whatever the machine's
        /// culture is.
        /// </summary>
        private static readonly CultureInfo Culture = new CultureInfo("fr-FR");

        public static string FormaterPeriode(ModeVue modeVue, DateTime dateSelectionnee)
        {
            switch (modeVue)
            {
                case ModeVue.Jour:
                    // French day names come out lowercase, so the first letter is raised and lundi
                    // becomes Lundi.
                    var texteJour = dateSelectionnee.ToString("dddd dd MMMM yyyy", Culture);
                    if (!string.IsNullOrEmpty(texteJour))
                        texteJour = char.ToUpper(texteJour[0]) + texteJour.Substring(1);
                    return texteJour;

                case ModeVue.Semaine:
                    // DayOfWeek counts Sunday as 0 and Monday as 1, so a Wednesday (3) steps back
                    // 2 days; a Sunday would step forward 1, which is why it gets its own -6 case.
                    var debutSemaine = dateSelectionnee.AddDays(-(int)dateSelectionnee.DayOfWeek + 1);
                    if (dateSelectionnee.DayOfWeek == DayOfWeek.Sunday)
                        debutSemaine = dateSelectionnee.AddDays(-6);

                    var finSemaine = debutSemaine.AddDays(6);

                    // Only the end year is printed, so a week that crosses two years shows the
                    // later one.
                    if (debutSemaine.Month == finSemaine.Month)
                        return $"{debutSemaine.Day} - {finSemaine.Day} {finSemaine.ToString("MMM", Culture)} {finSemaine.Year}";
                    else
                        return $"{debutSemaine.Day} {debutSemaine.ToString("MMM", Culture)} - {finSemaine.Day} {finSemaine.ToString("MMM", Culture)} {finSemaine.Year}";

                case ModeVue.Mois:
                    var texteMois = dateSelectionnee.ToString("MMMM yyyy", Culture);
                    if (!string.IsNullOrEmpty(texteMois))
                        texteMois = char.ToUpper(texteMois[0]) + texteMois.Substring(1);
                    return texteMois;

                default:
                    return string.Empty;
            }
        }

        public static DateTime ObtenirDebutSemaine(DateTime date)
        {
            var debutSemaine = date.AddDays(-(int)date.DayOfWeek + 1);
            if (date.DayOfWeek == DayOfWeek.Sunday)
                debutSemaine = date.AddDays(-6);

            // Unlike FormaterPeriode, this drops the time of day and returns midnight of the
            // Monday.
            return debutSemaine.Date;
        }
    }
}
