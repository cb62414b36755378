/*
 * Acts as the shell of the application: it owns one database context, one card reader service and
 * one statistics service, and hands the same instances to every screen it creates. The current
 * screen lives in ViewModelActuel, and the header commands (view mode, previous and next date,
 * export) are passed to whichever dashboard or activities screen is shown. The constructor starts
 * database loading, a reader status poll every two seconds and a delayed update check, none of
 * them awaited. When the reader raises a card detection, the card's driver is created or updated,
 * its activities, distances, events and vehicles replace the stored ones, and the view returns to
 * the dashboard.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using GestionHeuresConduite.Data;
using GestionHeuresConduite.Models;
using GestionHeuresConduite.Services;

namespace GestionHeuresConduite.ViewModels
{
    /// <summary>
    /// ViewModel principal de l'application
    /// </summary>
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared by every screen and service created here, so all of them see the same tracked
        /// entities and pending changes.
        /// </summary>
        private readonly GestionHeuresContext _context;
        /// <summary>
        /// One reader instance for the whole window; both the status poll and each card reading
        /// screen talk to it.
        /// </summary>
        private readonly ILecteurCarteService _lecteurCarteService;
        private readonly StatistiquesService _statistiquesService;
        private ViewModelBase _viewModelActuel;
        private Conducteur _conducteurActuel;
        private StatistiquesConduite _statistiques;
        private StatutLecteur _statutLecteur;
        private UpdateNotificationViewModel? _updateNotificationViewModel;
        private CustomNotificationViewModel? _customNotificationViewModel;

        /// <summary>
        /// ViewModel actuellement affiché dans le contenu principal
        /// </summary>
        public ViewModelBase ViewModelActuel
        {
            // Every navigation command builds a fresh view model and assigns it here.
            get => _viewModelActuel;
            set
            {
                // The card reading screen that is left stops its polling and lets go of the service.
                if (_viewModelActuel is LectureCarteViewModel ecranQuitte && ecranQuitte != value)
                    ecranQuitte.Arreter();
                // The leaving screen is stopped before the change is raised, so bindings never see
                // a new screen while the old one still polls; assigning the same instance again
                // skips the stop.
                SetProperty(ref _viewModelActuel, value);
                if (value is LectureCarteViewModel lectureCarteVM)
                {
                    // When a card reading screen reports its import as finished, the most recently
                    // modified driver is reloaded, which also switches the view to the dashboard.
                    lectureCarteVM.PropertyChanged += async (s, e) =>
                    {
                        if (e.PropertyName == nameof(LectureCarteViewModel.ImportTermine) && lectureCarteVM.ImportTermine)
                        {
                            await RafraichirConducteurAsync();
                        }
                    };
                }
            }
        }

        /// <summary>
        /// Conducteur actuellement connecté
        /// </summary>
        public Conducteur? ConducteurActuel
        {
            get => _conducteurActuel;
            set
            {
                // EstConnecte is computed from this property and has no field of its own, so its
                // change must be raised by hand after each assignment.
                SetProperty(ref _conducteurActuel, value);
                OnPropertyChanged(nameof(EstConnecte));
            }
        }

        /// <summary>
        /// Statistiques actuelles
        /// </summary>
        public StatistiquesConduite? Statistiques
        {
            get => _statistiques;
            // Null until RafraichirStatistiquesAsync has run for a driver.
            set => SetProperty(ref _statistiques, value);
        }

        /// <summary>
        /// Indique si un conducteur est connecté
        /// </summary>
        public bool EstConnecte => ConducteurActuel != null;

        /// <summary>
        /// Statut du lecteur de cartes (global, mis à jour par LectureCarteViewModel)
        /// </summary>
        public StatutLecteur StatutLecteur
        {
            get => _statutLecteur;
            // Written from two places: the periodic poll in DetecterStatutLecteurAsync and the
            // status forwarded from a card reading screen, so the last writer wins.
            set => SetProperty(ref _statutLecteur, value);
        }

        /// <summary>
        /// ViewModel de notification de mise à jour (null si aucune MAJ disponible)
        /// </summary>
        public UpdateNotificationViewModel? UpdateNotificationViewModel
        {
            get => _updateNotificationViewModel;
            // Set only when the update check finds a release; its own close request puts this back
            // to null, which hides it.
            set => SetProperty(ref _updateNotificationViewModel, value);
        }

        /// <summary>
        /// ViewModel de notification personnalisée globale
        /// </summary>
        public CustomNotificationViewModel? CustomNotificationViewModel
        {
            get => _customNotificationViewModel;
            set => SetProperty(ref _customNotificationViewModel, value);
        }

        /// <summary>
        /// Read from disk on every get, so a changed version.txt shows on the next binding refresh.
        /// </summary>
        public string VersionApplication
        {
            get
            {
                try
                {
                    string versionFile = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "version.txt");
                    if (System.IO.File.Exists(versionFile))
                    {
                        // Surrounding whitespace and the trailing newline are trimmed before the v
                        // prefix is added.
                        string ver = System.IO.File.ReadAllText(versionFile).Trim();
                        return $"v{ver}";
                    }
                }
                catch (System.Exception ex)
                {
                    // A read failure is only logged; the getter still falls through to the fixed
                    // string below.
                    GestionHeuresConduite.Services.LogService.Warning("Impossible de lire version.txt : " + ex.Message);
                }
                // Used both when version.txt is absent and when reading it failed.
                return "v1.0.2";
            }
        }

        /// <summary>
        /// Only one notification is shown at a time: a new call replaces the one in
        /// CustomNotificationViewModel.
        /// </summary>
        public void AfficherNotification(string title, string message, string type = "info", bool showButtons = false, string button1Text = "", string button2Text = "", System.Action? onButton1Click = null, System.Action? onButton2Click = null)
        {
            var notification = new CustomNotificationViewModel(title, message, type, showButtons, button1Text, button2Text);
            
            // Closing by the notification itself clears the slot, which removes it from the view.
            notification.CloseRequested += (s, e) => CustomNotificationViewModel = null;
            
            if (onButton1Click != null)
            {
                // A button handler is attached only when a callback is given; the callback runs
                // first, then the notification is cleared.
                notification.Button1Clicked += (s, e) => 
                {
                    onButton1Click();
                    CustomNotificationViewModel = null;
                };
            }
            if (onButton2Click != null)
            {
                notification.Button2Clicked += (s, e) => 
                {
                    onButton2Click();
                    CustomNotificationViewModel = null;
                };
            }
            
            // Assigned last so the view never binds to a notification whose handlers are not yet
            // wired.
            CustomNotificationViewModel = notification;
        }

        /// <summary>
        /// Chemin de la période courante (affiché en breadcrumb dans le header)
        /// </summary>
        public string PeriodeCourante
        {
            // Computed from the current screen, so it must be raised manually after navigation and
            // after each date or mode command; other screens give an empty string.
            get
            {
                if (ViewModelActuel is DashboardViewModel dashboardVm)
                    return dashboardVm.PeriodeCourante;
                if (ViewModelActuel is ActivitesViewModel activitesVm)
                    return activitesVm.PeriodeCourante;
                return "";
            }
        }

        public MainViewModel()
        {
            // The statistics service gets this same context, so its queries see what the card
            // import has saved.
            _context = new GestionHeuresContext();
            _lecteurCarteService = new LecteurCarteService();
            _statistiquesService = new StatistiquesService(_context);

            // An async void call: the constructor does not wait, so the window opens before the
            // database is ready and errors surface only through MessageErreur.
            InitialiserApplicationAsync();
            
            // Surveiller en continu le statut du lecteur (carte déjà insérée ou non)
            _ = DemarrerDetectionStatutLecteurAsync();
            
            // Vérifier les mises à jour en arrière-plan
            _ = VerifierMiseAJourAsync();
            
            // S'abonner aux changements d'état du lecteur (pour les détections ultérieures)
            _lecteurCarteService.CarteDetectee += OnCarteDetectee;
            // Both handlers are attached once for the life of this object, on the single reader
            // service.
            _lecteurCarteService.ProgressionLecture += OnProgressionLecture;
        }

        /// <summary>
        /// Initialise l'application
        /// </summary>
        private async void InitialiserApplicationAsync()
        {
            try
            {
                // The database must be initialised before the driver query below can run.
                await _context.InitialiserBaseDeDonneesAsync();
                
                // Attente pour permettre la fin du remplissage initial
                await Task.Delay(200);

                // Charger le dernier conducteur
                var dernierConducteur = await _context.Conducteurs
                    .OrderByDescending(c => c.DateModification)
                    .FirstOrDefaultAsync();

                // The most recently modified driver becomes the current one; with none stored, the
                // user is sent straight to card reading.
                if (dernierConducteur != null)
                {
                    // Statistics are computed before the dashboard is built, so the dashboard
                    // receives a driver with up to date figures.
                    ConducteurActuel = dernierConducteur;
                    await RafraichirStatistiquesAsync();
                    NaviguerVersDashboard();
                }
                else
                {
                    NaviguerVersLectureCarte();
                }
            }
            catch (Exception ex)
            {
                // Any failure in creation or loading ends here and leaves the first screen unset.
                MessageErreur = $"Erreur lors de l'initialisation : {ex.Message}";
            }
        }

        /// <summary>
        /// Navigue vers le dashboard
        /// </summary>
        [RelayCommand]
        private void NaviguerVersDashboard()
        {
            // A new dashboard is built on each navigation, so view mode and selected date are not
            // kept from a previous dashboard.
            var dashboardVm = new DashboardViewModel(_context, _statistiquesService, ConducteurActuel);
            // Forwards the dashboard's own period changes so the header breadcrumb follows them.
            dashboardVm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(DashboardViewModel.PeriodeCourante))
                    OnPropertyChanged(nameof(PeriodeCourante));
            };
            ViewModelActuel = dashboardVm;
            // Raised after the assignment so the getter already sees the new dashboard.
            OnPropertyChanged(nameof(PeriodeCourante));
        }

        /// <summary>
        /// Navigue vers le view activités
        /// </summary>
        [RelayCommand]
        private void NaviguerVersActivites()
        {
            // Built before ViewModelActuel is replaced, because the period to copy is read from
            // the dashboard still on screen.
            var activitesVm = new ActivitesViewModel(_context, ConducteurActuel);
            
            // Synchroniser avec la période en cours si elle existe
            if (ViewModelActuel is DashboardViewModel dashboardVm)
            {
                // When coming from another screen, the activities view keeps its own default
                // period.
                activitesVm.SynchroniserAvecPeriode(dashboardVm.ModeVueActuel, dashboardVm.DateSelectionnee);
            }

            ViewModelActuel = activitesVm;
        }

        /// <summary>
        /// Navigue vers la lecture de carte
        /// </summary>
        [RelayCommand]
        private void NaviguerVersLectureCarte()
        {
            // Receives the shared reader service, which it stops using when ViewModelActuel moves
            // away from it.
            var lectureCarteViewModel = new LectureCarteViewModel(_context, _lecteurCarteService);
            // Propager le statut du lecteur vers le MainViewModel
            lectureCarteViewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(LectureCarteViewModel.StatutLecteur))
                {
                    // Copies the screen's reader status into the global status shown outside the
                    // screen.
                    this.StatutLecteur = lectureCarteViewModel.StatutLecteur;
                }
            };
            // The setter also subscribes to ImportTermine on this instance.
            ViewModelActuel = lectureCarteViewModel;
        }

        /// <summary>
        /// Navigue vers le view événements
        /// </summary>
        [RelayCommand]
        private void NaviguerVersEvenements()
        {
            // Events, infractions and support screens get the current driver, which can be null
            // before any card has been read.
            ViewModelActuel = new EvenementsViewModel(_context, ConducteurActuel);
        }

        /// <summary>
        /// Navigue vers le view infractions
        /// </summary>
        [RelayCommand]
        private void NaviguerVersInfractions()
        {
            ViewModelActuel = new InfractionsViewModel(_context, ConducteurActuel);
        }

        /// <summary>
        /// Navigue vers les paramètres
        /// </summary>
        [RelayCommand]
        private void NaviguerVersParametres()
        {
            // No screen is built here; ViewModelActuel is left unchanged.
            MessageBox.Show("Fonctionnalité en cours de développement", "Paramètres", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Navigue vers le view Support
        /// </summary>
        [RelayCommand]
        private void NaviguerVersSupport()
        {
            ViewModelActuel = new SupportViewModel(_context, ConducteurActuel);
        }

        /// <summary>
        /// Délègue le changement de vue au dashboard
        /// </summary>
        [RelayCommand]
        private void ChangerVue(string mode)
        {
            // The dashboard command takes the raw mode string, while the activities screen needs a
            // ModeVue value.
            if (ViewModelActuel is DashboardViewModel dashboardVm)
            {
                dashboardVm.ChangerVueCommand.Execute(mode);
                OnPropertyChanged(nameof(PeriodeCourante));
            }
            else if (ViewModelActuel is ActivitesViewModel activitesVm)
            {
                // Enum.TryParse matches member names case-sensitively; a string that does not
                // parse leaves the activities view and the breadcrumb unchanged.
                if (Enum.TryParse<ModeVue>(mode, out var parsedMode))
                {
                    activitesVm.ChangerModeVue(parsedMode);
                    OnPropertyChanged(nameof(PeriodeCourante));
                }
            }
        }

        /// <summary>
        /// Navigue vers la date précédente du dashboard ou d'activités
        /// </summary>
        [RelayCommand]
        private void DatePrecedente()
        {
            // On any screen other than dashboard or activities the command does nothing.
            if (ViewModelActuel is DashboardViewModel dashboardVm)
            {
                dashboardVm.DatePrecedenteCommand.Execute(null);
                OnPropertyChanged(nameof(PeriodeCourante));
            }
            else if (ViewModelActuel is ActivitesViewModel activitesVm)
            {
                activitesVm.DatePrecedente();
                OnPropertyChanged(nameof(PeriodeCourante));
            }
        }

        /// <summary>
        /// Délègue l'export du résumé au dashboard
        /// </summary>
        [RelayCommand]
        private async Task ExporterResumeAsync()
        {
            if (ViewModelActuel is DashboardViewModel dashboardVm)
            {
                // Awaited so the generated command stays busy until the dashboard export finishes;
                // other screens ignore the request.
                await dashboardVm.ExporterResumeCommand.ExecuteAsync(null);
            }
        }

        /// <summary>
        /// Navigue vers la date suivante du dashboard ou d'activités
        /// </summary>
        [RelayCommand]
        private void DateSuivante()
        {
            if (ViewModelActuel is DashboardViewModel dashboardVm)
            {
                dashboardVm.DateSuivanteCommand.Execute(null);
                OnPropertyChanged(nameof(PeriodeCourante));
            }
            else if (ViewModelActuel is ActivitesViewModel activitesVm)
            {
                activitesVm.DateSuivante();
                OnPropertyChanged(nameof(PeriodeCourante));
            }
        }

        /// <summary>
        /// Navigue vers la lecture de carte
        /// </summary>
        [RelayCommand]
        private void LireCarte()
        {
            // Kept as a separate command that lands on the same card reading screen.
            NaviguerVersLectureCarte();
        }

        /// <summary>
        /// Surveille en continu le statut réel du lecteur
        /// </summary>
        private async Task DemarrerDetectionStatutLecteurAsync()
        {
            // Runs for the life of this object: a status check, then two seconds of wait, or five
            // seconds when an exception escapes the check.
            while (true)
            {
                try
                {
                    await DetecterStatutLecteurAsync();
                    await Task.Delay(2000);
                }
                catch
                {
                    await Task.Delay(5000);
                }
            }
        }

        /// <summary>
        /// Détecte le statut réel du lecteur
        /// </summary>
        private async Task DetecterStatutLecteurAsync()
        {
            try
            {
                // Tenter de trouver un lecteur connecté (MPO, PC/SC, ACR122U, etc.)
                var ports = await _lecteurCarteService.ObtenirPortsDisponiblesAsync();
                // With no port found, the status goes to PasDeLecteur without any connection
                // attempt.
                if (ports.Count == 0)
                {
                    StatutLecteur = StatutLecteur.PasDeLecteur;
                    return;
                }
                
                // Only the first port returned is tried, even when several readers are listed.
                var port = ports.First();
                // A failed connection and any exception both map to PasDeLecteur; only a connected
                // reader is asked whether a card is present.
                var connecte = await _lecteurCarteService.ConnecterAsync(port);
                if (connecte)
                {
                    var carteDetectee = await _lecteurCarteService.VerifierPresenceCarteAsync();
                    StatutLecteur = carteDetectee ? StatutLecteur.LecteurAvecCarte : StatutLecteur.LecteurSansCarte;
                }
                else
                {
                    StatutLecteur = StatutLecteur.PasDeLecteur;
                }
            }
            catch
            {
                StatutLecteur = StatutLecteur.PasDeLecteur;
            }
        }

        /// <summary>
        /// Rafraîchit les statistiques
        /// </summary>
        [RelayCommand]
        private async Task RafraichirStatistiquesAsync()
        {
            // Without a current driver, Statistiques keeps its last value.
            if (ConducteurActuel == null) return;

            try
            {
                // The finally block resets the loading flag even when the calculation throws.
                EstEnChargement = true;
                Statistiques = await _statistiquesService.CalculerStatistiquesAsync(ConducteurActuel.Id);
            }
            catch (Exception ex)
            {
                MessageErreur = $"Erreur lors du rafraîchissement des statistiques : {ex.Message}";
            }
            finally
            {
                EstEnChargement = false;
            }
        }

        /// <summary>
        /// Rafraîchit le conducteur actuel
        /// </summary>
        [RelayCommand]
        private async Task RafraichirConducteurAsync()
        {
            try
            {
                // Picks the driver with the latest DateModification; OnCarteDetectee stamps an
                // updated driver with the current time, so that driver sorts first after an
                // import.
                var conducteur = await _context.Conducteurs
                    .OrderByDescending(c => c.DateModification)
                    .FirstOrDefaultAsync();

                if (conducteur != null)
                {
                    ConducteurActuel = conducteur;
                    await RafraichirStatistiquesAsync();
                    NaviguerVersDashboard();
                }
                else
                {
                    // The shown driver and screen stay as they were when the table is empty.
                    MessageErreur = "Aucun conducteur trouvé dans la base de données. Veuillez lire une carte.";
                }
            }
            catch (Exception ex)
            {
                MessageErreur = $"Erreur lors du rafraîchissement : {ex.Message}";
            }
        }

        /// <summary>
        /// Gère l'événement de carte détectée — importe automatiquement dans la BDD
        /// </summary>
        private async void OnCarteDetectee(object? sender, CarteDetecteeEventArgs e)
        {
            // An async void event handler: exceptions cannot reach the reader service, so all of
            // them are turned into MessageErreur below.
            try
            {
                // Vérifier si le conducteur existe déjà
                var conducteurExistant = await _context.Conducteurs
                    .FirstOrDefaultAsync(c => c.NumeroCarteConduite == e.NumeroCarteConducteur);

                // Drivers are matched on the card number carried by the event, not on the driver
                // object held by the service.
                if (conducteurExistant == null)
                {
                    // Nouveau conducteur : lire et sauvegarder ses infos
                    var conducteur = _lecteurCarteService.ConducteurActuel;
                    if (conducteur != null)
                    {
                        // The driver read by the service is inserted as is and saved at once, so
                        // its generated Id exists before any data is linked to it.
                        _context.Conducteurs.Add(conducteur);
                        await _context.SaveChangesAsync();
                        ConducteurActuel = conducteur;
                    }
                    else
                    {
                        // Without the card's driver, nothing is imported under the one shown.
                        return;
                    }
                }
                else
                {
                    // Conducteur existant : mettre à jour les infos de carte
                    var conducteurLu = _lecteurCarteService.ConducteurActuel;
                    // Only identity and card fields are copied over; rows linked to the driver are
                    // replaced further down.
                    if (conducteurLu != null)
                    {
                        conducteurExistant.Nom = conducteurLu.Nom;
                        conducteurExistant.Prenom = conducteurLu.Prenom;
                        conducteurExistant.DateNaissance = conducteurLu.DateNaissance;
                        conducteurExistant.DateDelivranceCarte = conducteurLu.DateDelivranceCarte;
                        conducteurExistant.DateExpirationCarte = conducteurLu.DateExpirationCarte;
                        conducteurExistant.PaysEmission = conducteurLu.PaysEmission;
                        // Stamped so the most recent DateModification points to this driver, which
                        // the reload queries sort on.
                        conducteurExistant.DateModification = DateTime.Now;
                        await _context.SaveChangesAsync();
                    }
                    // Set even when no driver was read, so the stored driver still receives the
                    // card data below.
                    ConducteurActuel = conducteurExistant;
                }

                // Importer automatiquement toutes les données lues sur la carte
                if (ConducteurActuel != null)
                {
                    // Lire les véhicules utilisés depuis la carte
                    var vehiculesLus = await _lecteurCarteService.LireVehiculesUtilisesAsync();

                    // Lire les activités
                    var activitesLues = await _lecteurCarteService.LireActivitesAsync();
                    // Activities are replaced only when the card returned some; a null or empty
                    // list leaves the stored activities untouched.
                    if (activitesLues is { Count: > 0 })
                    {
                        // Associer les activités aux véhicules
                        if (vehiculesLus != null && vehiculesLus.Count > 0)
                        {
                            // Vehicles are read before activities so this link can be made;
                            // without vehicles the activities are saved unlinked.
                            TachygrapheParser.AssocierActivitesAuxVehicules(activitesLues, vehiculesLus);
                        }

                        foreach (var a in activitesLues)
                        {
                            // Links by key and drops the navigation object, so AddRange adds only
                            // these rows and does not also track a second driver instance.
                            a.ConducteurId = ConducteurActuel.Id;
                            a.Conducteur = null;
                        }

                        // Every stored activity of the driver is deleted before the card's list is
                        // added; for example 120 stored and 80 read leaves 80 after the save.
                        var activitesExistantes = await _context.Activites
                            .Where(a => a.ConducteurId == ConducteurActuel.Id)
                            .ToListAsync();

                        if (activitesExistantes.Count > 0)
                        {
                            _context.Activites.RemoveRange(activitesExistantes);
                        }

                        _context.Activites.AddRange(activitesLues);
                        // Each category is saved on its own, so a failure in a later category
                        // leaves the earlier ones already replaced.
                        await _context.SaveChangesAsync();
                    }

                    // Lire les distances quotidiennes
                    var distancesLues = await _lecteurCarteService.LireDistancesQuotidiennesAsync();
                    // Daily distances follow the same replace-all rule: only a non-empty card list
                    // removes and replaces the stored rows.
                    if (distancesLues is { Count: > 0 })
                    {
                        foreach (var d in distancesLues)
                        {
                            d.ConducteurId = ConducteurActuel.Id;
                            d.Conducteur = null;
                        }

                        var distancesExistantes = await _context.DistancesQuotidiennes
                            .Where(d => d.ConducteurId == ConducteurActuel.Id)
                            .ToListAsync();

                        if (distancesExistantes.Count > 0)
                        {
                            _context.DistancesQuotidiennes.RemoveRange(distancesExistantes);
                        }

                        _context.DistancesQuotidiennes.AddRange(distancesLues);
                        await _context.SaveChangesAsync();
                    }

                    // Lire les événements
                    var evenementsLus = await _lecteurCarteService.LireEvenementsAsync();
                    // Events are replaced in the same way, under the same non-empty condition.
                    if (evenementsLus is { Count: > 0 })
                    {
                        foreach (var ev in evenementsLus)
                        {
                            ev.ConducteurId = ConducteurActuel.Id;
                            ev.Conducteur = null;
                        }

                        var evenementsExistants = await _context.Evenements
                            .Where(ev => ev.ConducteurId == ConducteurActuel.Id)
                            .ToListAsync();

                        if (evenementsExistants.Count > 0)
                        {
                            _context.Evenements.RemoveRange(evenementsExistants);
                        }

                        _context.Evenements.AddRange(evenementsLus);
                        await _context.SaveChangesAsync();
                    }

                    // Sauvegarder les véhicules
                    if (vehiculesLus is { Count: > 0 })
                    {
                        // Vehicles are saved last, after activities have already been linked to
                        // these objects in memory.
                        foreach (var v in vehiculesLus)
                        {
                            v.ConducteurId = ConducteurActuel.Id;
                            v.Conducteur = null;
                        }

                        var vehiculesExistants = await _context.Vehicules
                            .Where(v => v.ConducteurId == ConducteurActuel.Id)
                            .ToListAsync();

                        if (vehiculesExistants.Count > 0)
                        {
                            _context.Vehicules.RemoveRange(vehiculesExistants);
                        }

                        _context.Vehicules.AddRange(vehiculesLus);
                        await _context.SaveChangesAsync();
                    }

                    // Figures are recomputed from the newly saved rows before the dashboard is
                    // rebuilt.
                    await RafraichirStatistiquesAsync();
                    await Task.Delay(100);
                    // The dashboard is built new, so it loads the replaced data for the current
                    // driver.
                    NaviguerVersDashboard();
                }
            }
            catch (Exception ex)
            {
                // Any exception during lookup, saves or reading ends the import at that step, and
                // only the error text is shown.
                MessageErreur = $"Erreur lors de la détection de la carte : {ex.Message}";
            }
        }

        /// <summary>
        /// Gère l'événement de progression de lecture
        /// </summary>
        private void OnProgressionLecture(object? sender, ProgressionLectureEventArgs e)
        {
        }

        /// <summary>
        /// Vérifie s'il y a une mise à jour disponible au démarrage
        /// </summary>
        private async Task VerifierMiseAJourAsync()
        {
            try
            {
                // Attendre un peu pour ne pas ralentir le démarrage de l'app
                await Task.Delay(2000);
                
                // The check starts two seconds after the constructor, and a failure is only
                // written to the log file and debug output by LogService.
                var (disponible, info) = await UpdateService.CheckForUpdateAsync();
                // Both a true flag and release details are needed before a notification is shown.
                if (disponible && info is not null)
                {
                    var notif = new UpdateNotificationViewModel(info);
                    // Closing clears the property, which hides the notification.
                    notif.CloseRequested += (s, e) => UpdateNotificationViewModel = null;
                    UpdateNotificationViewModel = notif;
                }
            }
            catch (Exception ex)
            {
                LogService.Error("Erreur lors de la vérification des mises à jour", ex);
            }
        }
    }
}
