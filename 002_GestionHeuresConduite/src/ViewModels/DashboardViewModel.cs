/*
 * Drives a driver's dashboard. It holds the selected view mode (day, week or month) and date,
 * turns them into a period, and loads that period's statistics, activities, events and daily
 * distances into one row per day. Changing the mode or the date, whether through the setters or
 * the previous, next and view commands, refreshes the period label and starts a reload without
 * awaiting it. Reloads share a lock provided by the database context and a running counter, so
 * overlapping requests run one at a time and only the latest clears the loading flag. The export
 * command writes the rows currently shown to a workbook through a temporary file, then offers to
 * open the copy the user saved.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GestionHeuresConduite.Data;
using GestionHeuresConduite.Models;
using GestionHeuresConduite.Services;
using GestionHeuresConduite.Helpers;
using GestionHeuresConduite.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace GestionHeuresConduite.ViewModels
{
    public partial class DashboardViewModel : ViewModelBase
    {
        /// <summary>
        /// Database context read for activities, events and distances; it also provides the lock
        /// that every load waits on, so loads using it run one after another.
        /// </summary>
        private readonly GestionHeuresContext _context;
        private readonly StatistiquesService _statistiquesService;
        /// <summary>
        /// Driver whose data is shown; the load, the expiry warning and the export naming each
        /// check it for null and fall back rather than fail.
        /// </summary>
        private readonly Conducteur _conducteur;

        private StatistiquesConduite _statistiques;
        private ObservableCollection<Activite> _activitesRecentes = new();
        private ObservableCollection<JourActivites> _activitesSemaine = new();
        private ObservableCollection<HeurePosition> _heuresGlobales = new();
        private ModeVue _modeVueActuel = ModeVue.Semaine;
        /// <summary>
        /// Starts at today's date at midnight, so the day rows built by the load begin at midnight.
        /// </summary>
        private DateTime _dateSelectionnee = DateTime.Now.Date;
        private string _periodeCourante = "";
        /// <summary>
        /// Counts load requests; each load keeps the number it was given and compares it with this
        /// value at the end to know whether a newer load was asked for since.
        /// </summary>
        private int _numeroChargement;

        public StatistiquesConduite Statistiques
        {
            get => _statistiques;
            set => SetProperty(ref _statistiques, value);
        }

        public ObservableCollection<Activite> ActivitesRecentes
        {
            get => _activitesRecentes;
            set => SetProperty(ref _activitesRecentes, value);
        }

        public ObservableCollection<JourActivites> ActivitesSemaine
        {
            get => _activitesSemaine;
            set => SetProperty(ref _activitesSemaine, value);
        }

        public ObservableCollection<HeurePosition> HeuresGlobales
        {
            get => _heuresGlobales;
            set => SetProperty(ref _heuresGlobales, value);
        }

        public ModeVue ModeVueActuel
        {
            get => _modeVueActuel;
            set
            {
                // SetProperty returns false when the value is unchanged, so picking the current
                // mode again neither rewrites the label nor reloads. The reload is started and not
                // awaited; failures inside it are caught there and shown through MessageErreur.
                if (SetProperty(ref _modeVueActuel, value))
                {
                    MettreAJourPeriodeCourante();
                    _ = ChargerDonneesAsync();
                }
            }
        }

        public DateTime DateSelectionnee
        {
            get => _dateSelectionnee;
            set
            {
                // Same pattern as the mode: an unchanged date does nothing, and any other date
                // relabels the period and starts a reload without waiting for it.
                if (SetProperty(ref _dateSelectionnee, value))
                {
                    MettreAJourPeriodeCourante();
                    _ = ChargerDonneesAsync();
                }
            }
        }

        public string PeriodeCourante
        {
            get => _periodeCourante;
            set => SetProperty(ref _periodeCourante, value);
        }

        public Conducteur? Conducteur => _conducteur;

        public bool CarteExpireeBientot
        {
            get
            {
                if (_conducteur == null) return false;
                // TimeSpan.Days truncates toward zero, so an expiry 30 days and 20 hours away
                // gives 30 and counts as soon; a date already passed gives zero or a negative
                // number and also returns true.
                var joursRestants = (_conducteur.DateExpirationCarte - DateTime.Now).Days;
                return joursRestants <= 30;
            }
        }

        public DashboardViewModel(GestionHeuresContext context, StatistiquesService statistiquesService, Conducteur conducteur)
        {
            _context = context;
            _statistiquesService = statistiquesService;
            _conducteur = conducteur;

            // Hour markers are laid out for a default width of 1000 until a view supplies its real
            // width through the public overload; the label is set before the first load so it
            // shows at once.
            MettreAJourHeuresGlobales();
            MettreAJourPeriodeCourante();
            _ = ChargerDonneesAsync();
        }

        private void MettreAJourPeriodeCourante()
        {
            PeriodeCourante = PeriodeHelper.FormaterPeriode(_modeVueActuel, _dateSelectionnee);
        }

        /// <summary>
        /// Takes the mode name as a string from the command parameter; a string that does not parse
        /// to a ModeVue leaves the mode, and so the data, as they are.
        /// </summary>
        [RelayCommand]
        private void ChangerVue(string mode)
        {
            if (Enum.TryParse<ModeVue>(mode, out var nouveauMode))
            {
                ModeVueActuel = nouveauMode;
            }
        }

        [RelayCommand]
        private void DatePrecedente()
        {
            // Steps back one unit of the current mode. AddMonths clamps the day, so the 31st moved
            // into a 30-day month becomes the 30th, and later steps keep that day. An unknown mode
            // yields the same date, which the setter ignores.
            DateSelectionnee = _modeVueActuel switch
            {
                ModeVue.Jour => _dateSelectionnee.AddDays(-1),
                ModeVue.Semaine => _dateSelectionnee.AddDays(-7),
                ModeVue.Mois => _dateSelectionnee.AddMonths(-1),
                _ => _dateSelectionnee
            };
        }

        [RelayCommand]
        private void DateSuivante()
        {
            // Mirror of DatePrecedente; each step lands in the neighbouring period because the
            // load recomputes the period bounds from whatever date falls inside it.
            DateSelectionnee = _modeVueActuel switch
            {
                ModeVue.Jour => _dateSelectionnee.AddDays(1),
                ModeVue.Semaine => _dateSelectionnee.AddDays(7),
                ModeVue.Mois => _dateSelectionnee.AddMonths(1),
                _ => _dateSelectionnee
            };
        }

        /// <summary>
        /// Rebuilds the 24 hour markers in place, keeping the same collection. Each hour gets an
        /// equal slice: with a width of 1000 a slice is about 41.67, so the 06 h marker sits at 250
        /// and the 23 h marker near 958.33; a width of zero stacks every marker at 0.
        /// </summary>
        public void MettreAJourHeuresGlobales(double largeurCanvas)
        {
            _heuresGlobales.Clear();
            var largeurParHeure = largeurCanvas / 24.0;
            
            for (int heure = 0; heure < 24; heure++)
            {
                _heuresGlobales.Add(new HeurePosition
                {
                    Heure = $"{heure:D2} h",
                    PositionX = heure * largeurParHeure
                });
            }
        }

        private void MettreAJourHeuresGlobales()
        {
            MettreAJourHeuresGlobales(1000); // Largeur par défaut
        }

        /// <summary>
        /// Loads everything for the period containing the selected date. Without a driver it
        /// returns before touching the counter or the lock, so the loading flag is left as it was.
        /// </summary>
        [RelayCommand]
        private async Task ChargerDonneesAsync()
        {
            if (_conducteur == null) return;

            // Loads wait their turn on the shared context, so the last one asked for is applied
            // last, and only it clears the loading flag.
            var numero = ++_numeroChargement;
            await _context.VerrouChargement.WaitAsync();
            try
            {
                // Set inside the lock, so a waiting load does not raise the flag until the
                // previous one has finished.
                EstEnChargement = true;
                EffacerErreur();

                DateTime debutPeriode, finPeriode;
                
                // Each case yields a half-open range, start included and end excluded, matching
                // the < comparisons in the queries below.
                switch (_modeVueActuel)
                {
                    case ModeVue.Jour:
                        debutPeriode = _dateSelectionnee.Date;
                        finPeriode = _dateSelectionnee.Date.AddDays(1);
                        break;
                    case ModeVue.Semaine:
                        // DayOfWeek counts Sunday as 0 and Monday as 1, so subtracting it and
                        // adding one reaches Monday: a Wednesday (3) moves back 2 days. A Sunday
                        // would move forward to the next Monday, so the next line sends it back 6
                        // days to its own week's Monday.
                        var debutSemaine = _dateSelectionnee.AddDays(-(int)_dateSelectionnee.DayOfWeek + 1);
                        if (_dateSelectionnee.DayOfWeek == DayOfWeek.Sunday) debutSemaine = _dateSelectionnee.AddDays(-6);
                        debutPeriode = debutSemaine;
                        finPeriode = debutSemaine.AddDays(7);
                        break;
                    case ModeVue.Mois:
                        // A month runs from its first day to just before the first day of the
                        // next, so the day loop below runs 28 to 31 times.
                        debutPeriode = new DateTime(_dateSelectionnee.Year, _dateSelectionnee.Month, 1);
                        finPeriode = debutPeriode.AddMonths(1);
                        break;
                    default:
                        debutPeriode = DateTime.Today;
                        finPeriode = DateTime.Today.AddDays(1);
                        break;
                }

                // Number of day rows to build: 1 for a day, 7 for a week, the month's length for a
                // month.
                var nombreJours = (finPeriode - debutPeriode).Days;
                
                // Statistics come from the service for the same range, separately from the rows
                // built here.
                Statistiques = await _statistiquesService.CalculerStatistiquesPeriodeAsync(_conducteur.Id, debutPeriode, finPeriode);
                
                // Charger toutes les activités de la période une seule fois
                var activitesPeriode = await _context.Activites
                    .Where(a => a.ConducteurId == _conducteur.Id && 
                               a.DateHeureDebutLocale >= debutPeriode && 
                               a.DateHeureDebutLocale < finPeriode)
                    .OrderBy(a => a.DateHeureDebutLocale)
                    .ToListAsync();
                
                // Events are filtered by the same rules as activities and end up as each day's
                // Infractions.
                var infractionsPeriode = await _context.Evenements
                    .Where(e => e.ConducteurId == _conducteur.Id && 
                               e.DateHeureDebutLocale >= debutPeriode && 
                               e.DateHeureDebutLocale < finPeriode)
                    .OrderBy(e => e.DateHeureDebutLocale)
                    .ToListAsync();

                // One distance per date, keyed by the date without its time; two rows for one date
                // make ToDictionaryAsync throw, which the catch reports as a loading error.
                var distancesMap = await _context.DistancesQuotidiennes
                    .Where(d => d.ConducteurId == _conducteur.Id && d.Date >= debutPeriode.Date && d.Date < finPeriode.Date)
                    .ToDictionaryAsync(d => d.Date.Date, d => d.DistanceKm);

                // Grouper les activités et événements par jour
                var activitesParJour = new List<JourActivites>();
                
                // Builds one row per day from the first day of the period onward, including days
                // with nothing recorded.
                for (int i = 0; i < nombreJours; i++)
                {
                    var jour = debutPeriode.AddDays(i);
                    
                    // A day takes each loaded activity that starts on it, ends on it or runs
                    // across it, comparing dates only, so an activity from 22:00 to 06:00 shows on
                    // both days. Only activities starting inside the period were loaded, so one
                    // that began before the first day is absent. Each match is copied into a new
                    // Activite with the listed fields, so every day holds its own instances.
                    var activitesDuJour = activitesPeriode
                        .Where(a => 
                            new DateTime(a.DateHeureDebutLocale.Year, a.DateHeureDebutLocale.Month, a.DateHeureDebutLocale.Day) == jour ||
                            new DateTime(a.DateHeureFinLocale.Year, a.DateHeureFinLocale.Month, a.DateHeureFinLocale.Day) == jour ||
                            (new DateTime(a.DateHeureDebutLocale.Year, a.DateHeureDebutLocale.Month, a.DateHeureDebutLocale.Day) < jour && 
                             new DateTime(a.DateHeureFinLocale.Year, a.DateHeureFinLocale.Month, a.DateHeureFinLocale.Day) > jour))
                        .ToList()
                        .Select(a => new Activite 
                        { 
                            Id = a.Id,
                            ConducteurId = a.ConducteurId,
                            TypeActivite = a.TypeActivite,
                            DateHeureDebutUtc = a.DateHeureDebutUtc,
                            DateHeureFinUtc = a.DateHeureFinUtc,
                            DateHeureDebutLocale = a.DateHeureDebutLocale,
                            DateHeureFinLocale = a.DateHeureFinLocale,
                            DistanceKm = a.DistanceKm,
                            ImmatriculationVehicule = a.ImmatriculationVehicule
                        })
                        .ToList();

                    var evenementsDuJour = infractionsPeriode
                        .Where(e => 
                            new DateTime(e.DateHeureDebutLocale.Year, e.DateHeureDebutLocale.Month, e.DateHeureDebutLocale.Day) == jour ||
                            new DateTime(e.DateHeureFinLocale.Year, e.DateHeureFinLocale.Month, e.DateHeureFinLocale.Day) == jour ||
                            (new DateTime(e.DateHeureDebutLocale.Year, e.DateHeureDebutLocale.Month, e.DateHeureDebutLocale.Day) < jour && 
                             new DateTime(e.DateHeureFinLocale.Year, e.DateHeureFinLocale.Month, e.DateHeureFinLocale.Day) > jour))
                        .ToList();
                    
                    // Days without a stored distance show 0.
                    var distanceDuJour = distancesMap.ContainsKey(jour.Date) ? distancesMap[jour.Date] : 0;
                        
                    // NomJour takes the weekday name from the current culture, followed by day and
                    // month as dd/MM.
                    activitesParJour.Add(new JourActivites
                    {
                        Date = jour,
                        NomJour = jour.ToString("dddd dd/MM"),
                        Activites = activitesDuJour,
                        Infractions = evenementsDuJour,
                        DistanceKm = distanceDuJour
                    });
                }
                
                // The existing collection is emptied and refilled rather than replaced, so
                // bindings receive collection change notifications; after a failure this is not
                // reached and the earlier rows stay.
                ActivitesSemaine.Clear();
                foreach (var jour in activitesParJour)
                {
                    ActivitesSemaine.Add(jour);
                }
            }
            catch (Exception ex)
            {
                // Any failure while computing the period, querying or building rows lands here;
                // the loading flag is still handled in finally.
                MessageErreur = $"Erreur lors du chargement des données : {ex.Message}";
            }
            finally
            {
                // The lock is released whether the load succeeded or not, so a failure does not
                // block later loads.
                _context.VerrouChargement.Release();
                if (numero == _numeroChargement)
                    EstEnChargement = false;
            }
        }

        /// <summary>
        /// Same load as ChargerDonneesAsync but awaited, so the command stays busy until the data
        /// is in.
        /// </summary>
        [RelayCommand]
        private async Task RafraichirAsync()
        {
            await ChargerDonneesAsync();
        }

        /// <summary>
        /// Saves a summary of the displayed day rows as .xlsx. Failures in the dialog, export, copy
        /// or deletion are shown through the main window's notification when its DataContext is a
        /// MainViewModel; otherwise nothing is shown.
        /// </summary>
        [RelayCommand]
        private async Task ExporterResumeAsync()
        {
            try
            {
                // The export works from the rows currently displayed, whatever the view mode, and
                // its file name and label give the first and last of those days.
                if (!ActivitesSemaine.Any())
                {
                    (Application.Current.MainWindow?.DataContext as MainViewModel)?.AfficherNotification(
                        "Export Résumé",
                        "Aucune activité à exporter.",
                        "info",
                        false);
                    // Returning here also keeps First and Last in the naming helpers from running
                    // on an empty collection, where they would throw.
                    return;
                }

                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Fichiers Excel (*.xlsx)|*.xlsx",
                    FileName = GenererNomFichierResumeParDefaut()
                };

                // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or
                // null) exports nothing.
                if (saveFileDialog.ShowDialog() == true)
                {
                    var texteResume = GenererTextePeriode();
                    var nomConducteur = _conducteur?.NomComplet;

                    // Exporter dans un fichier temporaire
                    var cheminTemp = await ExcelExportService.ExporterResumeAsync(ActivitesSemaine.ToList(), texteResume, nomConducteur);

                    // Copier dans l'emplacement choisi ; le fichier temporaire part même si la copie échoue
                    try { System.IO.File.Copy(cheminTemp, saveFileDialog.FileName, true); }
                    finally { System.IO.File.Delete(cheminTemp); }

                    (Application.Current.MainWindow?.DataContext as MainViewModel)?.AfficherNotification(
                        "Export Résumé",
                        $"Résumé exporté avec succès !\n\nFichier : {System.IO.Path.GetFileName(saveFileDialog.FileName)}\n\nVoulez-vous ouvrir le fichier Excel maintenant ?",
                        "success",
                        true,
                        "Oui",
                        "Non",
                        () => Process.Start(new ProcessStartInfo { FileName = saveFileDialog.FileName, UseShellExecute = true }),
                        () => { });
                }
            }
            catch (Exception ex)
            {
                (Application.Current.MainWindow?.DataContext as MainViewModel)?.AfficherNotification(
                    "Erreur Export",
                    $"Erreur lors de l'export du résumé :\n{ex.Message}",
                    "error",
                    false);
            }
        }

        /// <summary>
        /// Tells whether back-to-back pieces of activity are already joined. It counts adjacent
        /// pairs of the same type where the second starts 0 to 1 second after the first ends: two
        /// driving pieces ending at 10:00:00 and starting at 10:00:01 count once and make the
        /// result false. Lists of zero or one entry return true. Only neighbours are compared, so
        /// list order matters.
        /// </summary>
        private bool ActivitesDejaFusionnees(List<Activite> activites)
        {
            if (activites.Count <= 1) return true;
            
            int nbPausesSuspects = 0;
            for (int i = 0; i < activites.Count - 1; i++)
            {
                var actuelle = activites[i];
                var suivante = activites[i + 1];
                
                if (actuelle.TypeActivite == suivante.TypeActivite)
                {
                    var tempsEntre = (suivante.DateHeureDebutLocale - actuelle.DateHeureFinLocale).TotalSeconds;
                    
                    if (tempsEntre >= 0 && tempsEntre <= 1)
                    {
                        nbPausesSuspects++;
                    }
                }
            }
            
            return nbPausesSuspects == 0;
        }

        /// <summary>
        /// Builds the default name: spaces in the driver's name become underscores, a missing
        /// driver or name gives Conducteur, and both dates are written yyyyMMdd, so a month view
        /// names the file after its first and last day.
        /// </summary>
        private string GenererNomFichierResumeParDefaut()
        {
            // The file name and the period text both use the first and last day displayed, so a
            // week gives inclusive Monday-to-Sunday bounds, and a day or a month its own.
            var debutPeriode = ActivitesSemaine.First().Date;
            var finPeriode = ActivitesSemaine.Last().Date;
            
            var nomConducteur = _conducteur?.NomComplet?.Replace(" ", "_") ?? "Conducteur";
            return $"Talsanex_Resume_{nomConducteur}_{debutPeriode:yyyyMMdd}_{finPeriode:yyyyMMdd}.xlsx";
        }

        /// <summary>
        /// Label passed to the export, with the first and last displayed days as dd/MM/yyyy; a day
        /// view shows the same date on both sides.
        /// </summary>
        private string GenererTextePeriode()
        {
            var debutPeriode = ActivitesSemaine.First().Date;
            var finPeriode = ActivitesSemaine.Last().Date;
            return $"{debutPeriode:dd/MM/yyyy} au {finPeriode:dd/MM/yyyy}";
        }
    }
}
