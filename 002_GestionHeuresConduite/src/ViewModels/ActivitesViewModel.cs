/*
 * Lists one driver's activities for a day, week or month and exports them to Excel. The navigation
 * methods move _dateSelectionnee. MettreAJourPeriode then turns that date and the view mode into
 * the DateDebut..DateFin range and the period label. Each navigation step then starts
 * ChargerActivitesAsync, which queries the context for that range and the optional activity type
 * and replaces Activites. Loads queue on the context's VerrouChargement and are numbered, so only
 * the newest one clears EstEnChargement. The export commands read the loaded Activites and report
 * through the main window's MainViewModel notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GestionHeuresConduite.Data;
using GestionHeuresConduite.Helpers;
using GestionHeuresConduite.Models;
using GestionHeuresConduite.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace GestionHeuresConduite.ViewModels
{
    public partial class ActivitesViewModel : ViewModelBase
    {
        /// <summary>
        /// Database context used for every query here; its VerrouChargement makes loads run one at
        /// a time.
        /// </summary>
        private readonly GestionHeuresContext _context;
        private readonly Conducteur _conducteur;
        /// <summary>
        /// Initial range only; the constructor's call to MettreAJourPeriode replaces both values
        /// with the current week, because the mode starts as Semaine.
        /// </summary>
        private DateTime _dateDebut = DateTime.Today.AddDays(-7);
        private DateTime _dateFin = DateTime.Today;
        /// <summary>
        /// null means no type filter is applied.
        /// </summary>
        private TypeActivite? _filtreTypeActivite = null;
        private ObservableCollection<Activite> _activites = new ObservableCollection<Activite>();

        private ModeVue _modeVueActuel = ModeVue.Semaine;
        private DateTime _dateSelectionnee = DateTime.Today;
        private string _periodeCourante = "";
        /// <summary>
        /// Incremented by each load request; the finally block compares against it to tell whether
        /// a newer load was asked for since.
        /// </summary>
        private int _numeroChargement;

        public ObservableCollection<Activite> Activites
        {
            get => _activites;
            set => SetProperty(ref _activites, value);
        }

        public DateTime DateDebut
        {
            get => _dateDebut;
            set
            {
                SetProperty(ref _dateDebut, value);
                // Starts a reload without awaiting it, so the setter returns before the query
                // ends; the reload happens even when the value did not change, because
                // SetProperty's result is ignored.
                ChargerActivitesAsync();
            }
        }

        public DateTime DateFin
        {
            get => _dateFin;
            set
            {
                SetProperty(ref _dateFin, value);
                ChargerActivitesAsync();
            }
        }

        public ModeVue ModeVueActuel
        {
            get => _modeVueActuel;
            // Setting this only notifies; unlike ChangerModeVue, it neither recomputes the period
            // nor reloads.
            set => SetProperty(ref _modeVueActuel, value);
        }

        public DateTime DateSelectionnee
        {
            get => _dateSelectionnee;
            set => SetProperty(ref _dateSelectionnee, value);
        }

        public TypeActivite? FiltreTypeActivite
        {
            get => _filtreTypeActivite;
            set
            {
                SetProperty(ref _filtreTypeActivite, value);
                // Same pattern as the date setters: any assignment, changed or not, triggers a
                // reload.
                ChargerActivitesAsync();
            }
        }

        public string PeriodeCourante
        {
            get => _periodeCourante;
            set => SetProperty(ref _periodeCourante, value);
        }

        public ActivitesViewModel(GestionHeuresContext context, Conducteur conducteur)
        {
            _context = context;
            _conducteur = conducteur;
            // Computes the current week before the first load, so the query uses that range rather
            // than the field defaults.
            MettreAJourPeriode();
            ChargerActivitesAsync();
        }

        public void SynchroniserAvecPeriode(ModeVue modeVue, DateTime dateSelectionnee)
        {
            // The fields are written directly, so ModeVueActuel and DateSelectionnee raise no
            // change notifications; MettreAJourPeriode raises the ones for the dates and label,
            // and a single load starts.
            _modeVueActuel = modeVue;
            _dateSelectionnee = dateSelectionnee;
            MettreAJourPeriode();
            ChargerActivitesAsync();
        }

        public void ChangerModeVue(ModeVue nouveauMode)
        {
            _modeVueActuel = nouveauMode;
            MettreAJourPeriode();
            ChargerActivitesAsync();
        }

        public void DatePrecedente()
        {
            // Steps back one unit of the current mode; in any other mode the date stays put and
            // the stored range is kept.
            switch (_modeVueActuel)
            {
                case ModeVue.Jour:
                    _dateSelectionnee = _dateSelectionnee.AddDays(-1);
                    break;
                case ModeVue.Semaine:
                    _dateSelectionnee = _dateSelectionnee.AddDays(-7);
                    break;
                case ModeVue.Mois:
                    // AddMonths clamps the day: the 31st of a 31-day month minus one month lands
                    // on the last day of the shorter month, and stepping forward again keeps that
                    // smaller day.
                    _dateSelectionnee = _dateSelectionnee.AddMonths(-1);
                    break;
            }
            MettreAJourPeriode();
            ChargerActivitesAsync();
        }

        public void DateSuivante()
        {
            switch (_modeVueActuel)
            {
                case ModeVue.Jour:
                    _dateSelectionnee = _dateSelectionnee.AddDays(1);
                    break;
                case ModeVue.Semaine:
                    _dateSelectionnee = _dateSelectionnee.AddDays(7);
                    break;
                case ModeVue.Mois:
                    _dateSelectionnee = _dateSelectionnee.AddMonths(1);
                    break;
            }
            MettreAJourPeriode();
            ChargerActivitesAsync();
        }

        /// <summary>
        /// Ends are inclusive at one second before the next period starts, which matches the &lt;=
        /// comparison in the query.
        /// </summary>
        private void MettreAJourPeriode()
        {
            DateTime debut, fin;

            switch (_modeVueActuel)
            {
                case ModeVue.Jour:
                    debut = _dateSelectionnee.Date;
                    fin = _dateSelectionnee.Date.AddDays(1).AddSeconds(-1);
                    break;

                case ModeVue.Semaine:
                    // Lundi de la semaine (le dimanche appartient à la semaine précédente)
                    debut = _dateSelectionnee.AddDays(-(int)_dateSelectionnee.DayOfWeek + 1);
                    // Example: a Wednesday has DayOfWeek 3, so it moves back 2 days to Monday;
                    // Sunday has 0, which would give the next Monday, hence the -6 correction.
                    if (_dateSelectionnee.DayOfWeek == DayOfWeek.Sunday)
                    {
                        debut = _dateSelectionnee.AddDays(-6);
                    }
                    // Starting from a Monday at midnight, this gives the following Sunday at
                    // 23:59:59.
                    fin = debut.AddDays(7).AddSeconds(-1);
                    break;

                case ModeVue.Mois:
                    debut = new DateTime(_dateSelectionnee.Year, _dateSelectionnee.Month, 1);
                    fin = debut.AddMonths(1).AddSeconds(-1);
                    break;

                default:
                    // Modes other than Jour, Semaine and Mois keep the current range unchanged.
                    debut = _dateDebut;
                    fin = _dateFin;
                    break;
            }

            // Written to the fields rather than the properties, because each setter would start
            // its own reload; the notifications below replace the setters' ones.
            _dateDebut = debut;
            _dateFin = fin;

            MettreAJourTextePeriode();

            OnPropertyChanged(nameof(DateDebut));
            OnPropertyChanged(nameof(DateFin));
        }

        private void MettreAJourTextePeriode()
        {
            PeriodeCourante = PeriodeHelper.FormaterPeriode(_modeVueActuel, _dateSelectionnee);
        }

        /// <summary>
        /// [RelayCommand] also generates ChargerActivitesCommand for bindings, while the setters
        /// and navigation methods call this method directly.
        /// </summary>
        [RelayCommand]
        private async Task ChargerActivitesAsync()
        {
            // Without a driver nothing is queried and Activites stays as it is.
            if (_conducteur == null) return;

            // Loads wait their turn on the shared context, so the last one asked for is applied
            // last, and only it clears the loading flag.
            var numero = ++_numeroChargement;
            await _context.VerrouChargement.WaitAsync();
            try
            {
                EstEnChargement = true;
                EffacerErreur();

                // DateDebut, DateFin and FiltreTypeActivite are read only after the lock is held,
                // so a queued load uses the values current when it runs.
                var query = _context.Activites
                    .Where(a => a.ConducteurId == _conducteur.Id &&
                               a.DateHeureDebutLocale >= DateDebut &&
                               a.DateHeureDebutLocale <= DateFin);

                // Appliquer le filtre par type d'activité si défini
                if (FiltreTypeActivite.HasValue)
                {
                    query = query.Where(a => a.TypeActivite == FiltreTypeActivite.Value);
                }

                // Newest first; the collection is replaced rather than edited in place, so
                // bindings see a single change to Activites.
                var activites = await query
                    .OrderByDescending(a => a.DateHeureDebutLocale)
                    .ToListAsync();

                Activites = new ObservableCollection<Activite>(activites);
            }
            catch (Exception ex)
            {
                // On failure the previous Activites stay shown along with this message;
                // EffacerErreur above cleared any earlier message.
                MessageErreur = $"Erreur lors du chargement des activités : {ex.Message}";
            }
            finally
            {
                _context.VerrouChargement.Release();
                if (numero == _numeroChargement)
                    EstEnChargement = false;
            }
        }

        [RelayCommand]
        private async Task ExporterExcelAsync()
        {
            try
            {
                // Checks only the loaded list; if the main window's DataContext is not a
                // MainViewModel, the notification is skipped.
                if (!Activites.Any())
                {
                    var mainViewModelInfo = System.Windows.Application.Current.MainWindow?.DataContext as MainViewModel;
                    mainViewModelInfo?.AfficherNotification("Export Excel",
                        "Aucune activité à exporter.", "info", false);
                    return;
                }

                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Fichiers Excel (*.xlsx)|*.xlsx",
                    FileName = GenererNomFichierParDefaut(),
                    Title = "Sauvegarder le rapport Excel"
                };

                // ShowDialog returns false or null on cancel, and then nothing is exported.
                if (saveFileDialog.ShowDialog() == true)
                {
                    var textePeriode = GenererTextePeriode();

                    var nomConducteur = _conducteur?.NomComplet;

                    // Activites.ToList() passes a snapshot; the returned path is copied over the
                    // chosen file and then deleted.
                    var cheminTemp = await GestionHeuresConduite.Services.ExcelExportService.ExporterActivitesAsync(Activites.ToList(), textePeriode, nomConducteur);
                    
                    // Copier directement vers destination ; le fichier temporaire part même si la copie échoue
                    try { File.Copy(cheminTemp, saveFileDialog.FileName, true); }
                    finally { File.Delete(cheminTemp); }

                    // Notification moderne personnalisée proposant d'ouvrir le fichier
                    var mainViewModel = System.Windows.Application.Current.MainWindow?.DataContext as MainViewModel;
                    // The Oui callback opens the file with its associated application through the
                    // shell; the Non callback does nothing.
                    mainViewModel?.AfficherNotification("Export Excel",
                        $"Export Excel réussi !\n\nFichier : {Path.GetFileName(saveFileDialog.FileName)}\n\n{Activites.Count} activité(s) exportée(s).\n\nVoulez-vous ouvrir le fichier Excel maintenant ?",
                        "success", true, "Oui", "Non", () =>
                        {
                            // Ouvrir le fichier exporté
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = saveFileDialog.FileName,
                                UseShellExecute = true
                            });
                        }, () => { });
                }
            }
            catch (Exception ex)
            {
                // A failure in the dialog, the export, the copy or the delete ends up here.
                var mainViewModel = System.Windows.Application.Current.MainWindow?.DataContext as MainViewModel;
                mainViewModel?.AfficherNotification("Erreur Export",
                    $"Erreur lors de l'export Excel :\n\n{ex.Message}",
                    "error", false);
            }
        }

        [RelayCommand]
        private async Task ExporterPDFAsync()
        {
            try
            {
                // An empty list gets the same message as the Excel export.
                if (!Activites.Any())
                {
                    var mainViewModelInfo = System.Windows.Application.Current.MainWindow?.DataContext as MainViewModel;
                    mainViewModelInfo?.AfficherNotification("Export PDF",
                        "Aucune activité à exporter.", "info", false);
                    return;
                }

                var mainViewModel = System.Windows.Application.Current.MainWindow?.DataContext as MainViewModel;
                mainViewModel?.AfficherNotification("Export PDF",
                    "Export PDF non encore implémenté.\n\nCette fonctionnalité sera disponible dans une prochaine mise à jour.",
                    "info", false);
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                var mainViewModel = System.Windows.Application.Current.MainWindow?.DataContext as MainViewModel;
                mainViewModel?.AfficherNotification("Erreur Export",
                    $"Erreur lors de l'export PDF :\n\n{ex.Message}",
                    "error", false);
            }
        }

        /// <summary>
        /// The default name depends on the view. For a week it looks like
        /// Talsanex_Activites_&lt;Monday yyyy-MM-dd&gt;_semaine_First_Last.xlsx. Spaces in the
        /// driver's name become underscores.
        /// </summary>
        private string GenererNomFichierParDefaut()
        {
            var nomFichier = "Talsanex_Activites";

            // Utiliser le format intelligent selon le mode de vue
            if (ModeVueActuel == ModeVue.Semaine)
            {
                var debutSemaine = PeriodeHelper.ObtenirDebutSemaine(DateSelectionnee);
                nomFichier += $"_{debutSemaine:yyyy-MM-dd}_semaine";
            }
            else if (ModeVueActuel == ModeVue.Mois)
            {
                nomFichier += $"_{DateSelectionnee:yyyy-MM}_mois";
            }
            else
            {
                // For the day view and any other mode, DateDebut and DateFin are both formatted as
                // dates, so a day view repeats the same date twice.
                nomFichier += $"_{DateDebut:yyyy-MM-dd}_{DateFin:yyyy-MM-dd}";
            }

            if (_conducteur != null)
            {
                var nomConducteur = _conducteur.NomComplet.Replace(" ", "_");
                nomFichier += $"_{nomConducteur}";
            }

            return nomFichier + ".xlsx";
        }

        /// <summary>
        /// Génère le texte de période intelligent pour l'export Excel
        /// </summary>
        private string GenererTextePeriode()
        {
            string textePeriode;
            switch (ModeVueActuel)
            {
                case ModeVue.Semaine:
                    textePeriode = $"Semaine du {PeriodeHelper.ObtenirDebutSemaine(DateSelectionnee):dd/MM/yyyy}";
                    break;
                case ModeVue.Mois:
                    // The month name and year are always written in French, whatever the machine's
                    // culture.
                    textePeriode = DateSelectionnee.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("fr-FR"));
                    break;
                default:
                    // In these interpolated formats the slash is the current culture's date
                    // separator, unlike the fixed fr-FR month text above.
                    textePeriode = $"{DateDebut:dd/MM/yyyy} - {DateFin:dd/MM/yyyy}";
                    break;
            }
            return textePeriode;
        }
    }
}
