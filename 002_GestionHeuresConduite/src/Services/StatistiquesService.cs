/*
 * Computes a driver's driving, rest, other-work, night-work and distance totals from the activity
 * and daily distance tables, and checks a proposed activity against continuous and daily driving
 * limits. CalculerStatistiquesPeriodeAsync is the main path. It filters activities for a period,
 * then separately queries week and month figures and today's activities, which feed the two
 * private helpers for continuous driving and required rest. VerifierConformiteActiviteAsync reuses
 * the continuous-driving helper on the same day's earlier activities. Every query goes through the
 * single injected context, and all durations are in minutes.
 */
using GestionHeuresConduite.Data;
using GestionHeuresConduite.Models;
using Microsoft.EntityFrameworkCore;

namespace GestionHeuresConduite.Services
{
    public class StatistiquesService
    {
        private readonly GestionHeuresContext _context;

        public StatistiquesService(GestionHeuresContext context)
        {
            _context = context;
        }

        public async Task<StatistiquesConduite> CalculerStatistiquesAsync(int conducteurId)
        {
            // Uses the window [today 00:00, tomorrow 00:00), so the "Aujourdhui" totals cover the
            // current calendar day.
            var aujourdhui = DateTime.Now.Date;

            return await CalculerStatistiquesPeriodeAsync(conducteurId, aujourdhui, aujourdhui.AddDays(1));
        }

        public async Task<StatistiquesConduite> CalculerStatistiquesPeriodeAsync(int conducteurId, DateTime debutPeriode, DateTime finPeriode)
        {
            var stats = new StatistiquesConduite();
            var maintenant = DateTime.Now;
            var aujourdhui = maintenant.Date;
            // Monday-based week start: Sunday (0) gives (0+6)%7 = 6 days back, and Wednesday (3)
            // gives 2 days back.
            var debutSemaine = aujourdhui.AddDays(-(((int)aujourdhui.DayOfWeek + 6) % 7));
            var debutMois = new DateTime(maintenant.Year, maintenant.Month, 1);

            // The start bound is inclusive and the end bound exclusive; an activity belongs to the
            // period by its start time even if it runs past finPeriode.
            var activitesPeriode = await _context.Activites
                .Where(a => a.ConducteurId == conducteurId
                    && a.DateHeureDebut >= debutPeriode
                    && a.DateHeureDebut < finPeriode)
                .OrderBy(a => a.DateHeureDebut)
                .ToListAsync();

            stats.TempsConduiteAujourdhui = activitesPeriode
                .Where(a => a.TypeActivite == TypeActivite.Conduite)
                .Sum(a => a.DureeMinutes);

            stats.TempsReposAujourdhui = activitesPeriode
                .Where(a => a.TypeActivite == TypeActivite.Repos)
                .Sum(a => a.DureeMinutes);

            stats.TempsAutreTravailAujourdhui = activitesPeriode
                .Where(a => a.TypeActivite == TypeActivite.AutreTravail)
                .Sum(a => a.DureeMinutes);

            stats.TempsTravailNuit = 0;
            // Counts minutes of driving and other work that fall between 21:00 and 06:00. It walks
            // the local start-to-end span in steps that end at the next full hour or at the
            // activity end. For 20:30–22:15, the 20:30–21:00 step is skipped, 21:00–22:00 adds 60
            // and 22:00–22:15 adds 15, giving 75. Each step's minutes are truncated to an int.
            foreach (var activite in activitesPeriode.Where(a => a.TypeActivite == TypeActivite.Conduite || a.TypeActivite == TypeActivite.AutreTravail))
            {
                var debut = activite.DateHeureDebutLocale;
                var fin = activite.DateHeureFinLocale;

                var current = debut;
                while (current < fin)
                {
                    var hour = current.Hour;
                    if (hour >= 21 || hour < 6)
                    {
                        var nextHour = new DateTime(current.Year, current.Month, current.Day, current.Hour, 0, 0).AddHours(1);
                        var segmentEnd = nextHour < fin ? nextHour : fin;
                        var minutes = (segmentEnd - current).TotalMinutes;
                        stats.TempsTravailNuit += (int)minutes;
                        current = segmentEnd;
                    }
                    else
                    {
                        var nextHour = new DateTime(current.Year, current.Month, current.Day, current.Hour, 0, 0).AddHours(1);
                        current = nextHour < fin ? nextHour : fin;
                    }
                }
            }

            // Distance rows are compared by date, so with the default window only today's row
            // matches, since finPeriode.Date is tomorrow.
            stats.DistanceAujourdhui = await _context.DistancesQuotidiennes
                .Where(d => d.ConducteurId == conducteurId && d.Date >= debutPeriode.Date && d.Date < finPeriode.Date)
                .SumAsync(d => d.DistanceKm);

            // The week and month queries have only a lower bound and ignore debutPeriode and
            // finPeriode.
            var activitesSemaine = await _context.Activites
                .Where(a => a.ConducteurId == conducteurId && a.DateHeureDebut >= debutSemaine)
                .ToListAsync();

            stats.TempsConduiteSemaine = activitesSemaine
                .Where(a => a.TypeActivite == TypeActivite.Conduite)
                .Sum(a => a.DureeMinutes);

            stats.DistanceSemaine = await _context.DistancesQuotidiennes
                .Where(d => d.ConducteurId == conducteurId && d.Date >= debutSemaine)
                .SumAsync(d => d.DistanceKm);

            var activitesMois = await _context.Activites
                .Where(a => a.ConducteurId == conducteurId && a.DateHeureDebut >= debutMois)
                .ToListAsync();

            stats.TempsConduiteMois = activitesMois
                .Where(a => a.TypeActivite == TypeActivite.Conduite)
                .Sum(a => a.DureeMinutes);

            stats.DistanceMois = await _context.DistancesQuotidiennes
                .Where(d => d.ConducteurId == conducteurId && d.Date >= debutMois)
                .SumAsync(d => d.DistanceKm);

            // Continuous driving is always computed from today's activities, whatever period was
            // requested, while the required rest combines it with the period's driving total.
            var activitesRecentes = await _context.Activites
                .Where(a => a.ConducteurId == conducteurId && a.DateHeureDebut.Date == aujourdhui)
                .OrderBy(a => a.DateHeureDebut)
                .ToListAsync();

            stats.TempsConduiteContinu = CalculerTempsConduiteContinu(activitesRecentes);
            stats.TempsReposRequis = CalculerTempsReposRequis(stats.TempsConduiteContinu, stats.TempsConduiteAujourdhui);

            return stats;
        }

        /// <summary>
        /// Walks from newest to oldest, summing driving until it meets a rest of at least 45
        /// minutes; other work and shorter rests neither add to the sum nor stop it. Driving 120,
        /// rest 30, driving 100 gives 220; with a 45-minute rest in the middle it gives 100.
        /// </summary>
        private int CalculerTempsConduiteContinu(List<Activite> activites)
        {
            int tempsConduite = 0;
            foreach (var activite in activites.OrderByDescending(a => a.DateHeureDebut))
            {
                if (activite.TypeActivite == TypeActivite.Conduite)
                {
                    tempsConduite += activite.DureeMinutes;
                }
                else if (activite.TypeActivite == TypeActivite.Repos && activite.DureeMinutes >= 45)
                {
                    break;
                }
            }
            return tempsConduite;
        }

        /// <summary>
        /// Continuous driving of 270 minutes or more takes precedence and asks for a 45-minute
        /// break. Otherwise 540 or more daily minutes asks for 660 minutes, and anything else gives
        /// 0.
        /// </summary>
        private int CalculerTempsReposRequis(int tempsConduiteContinu, int tempsConduiteJournalier)
        {
            if (tempsConduiteContinu >= 270)
            {
                return 45;
            }
            if (tempsConduiteJournalier >= 540)
            {
                return 660;
            }
            return 0;
        }

        public async Task<(bool enConformite, string? message)> VerifierConformiteActiviteAsync(int conducteurId, Activite nouvelleActivite)
        {
            // Only same-day activities that start before the new one count, so later entries
            // already saved are not considered.
            var activitesDuJour = await _context.Activites
                .Where(a => a.ConducteurId == conducteurId 
                    && a.DateHeureDebut.Date == nouvelleActivite.DateHeureDebut.Date
                    && a.DateHeureDebut < nouvelleActivite.DateHeureDebut)
                .OrderBy(a => a.DateHeureDebut)
                .ToListAsync();

            int tempsConduiteContinu = CalculerTempsConduiteContinu(activitesDuJour);

            if (nouvelleActivite.TypeActivite == TypeActivite.Conduite)
            {
                tempsConduiteContinu += nouvelleActivite.DureeMinutes;
                
                // The test is strictly greater than 270, so reaching exactly 270 passes here,
                // although the statistics would already ask for a break. Example: 200 continuous
                // minutes plus a new 80 gives 280 and is rejected.
                if (tempsConduiteContinu > 270)
                {
                    return (false, "Dépassement de la limite de conduite continue (4h30). Une pause de 45 minutes est obligatoire.");
                }
            }

            int tempsConduiteJournalier = activitesDuJour
                .Where(a => a.TypeActivite == TypeActivite.Conduite)
                .Sum(a => a.DureeMinutes);

            // Non-driving activities skip both checks and always pass.
            if (nouvelleActivite.TypeActivite == TypeActivite.Conduite)
            {
                tempsConduiteJournalier += nouvelleActivite.DureeMinutes;
                
                if (tempsConduiteJournalier > 540)
                {
                    return (false, "Dépassement de la limite de conduite journalière (9h).");
                }
            }

            return (true, null);
        }

        /// <summary>
        /// Sums minutes per activity type with both bounds inclusive; types with no activity are
        /// absent from the dictionary rather than set to zero.
        /// </summary>
        public async Task<Dictionary<TypeActivite, int>> ObtenirResumeActivitesAsync(int conducteurId, DateTime dateDebut, DateTime dateFin)
        {
            var activites = await _context.Activites
                .Where(a => a.ConducteurId == conducteurId && a.DateHeureDebut >= dateDebut && a.DateHeureDebut <= dateFin)
                .ToListAsync();

            return activites
                .GroupBy(a => a.TypeActivite)
                .ToDictionary(g => g.Key, g => g.Sum(a => a.DureeMinutes));
        }
    }
}
