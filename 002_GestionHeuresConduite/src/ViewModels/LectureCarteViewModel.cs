/*
 * Drives a card-reader screen: it lists serial ports through ILecteurCarteService, polls every two
 * seconds to connect automatically and show whether a card is present, and on command reads a
 * driver card step by step and stores the result through GestionHeuresContext. During a read it
 * reports fixed progress percentages and appends console lines to a static collection that all
 * instances share. Outside a read, progress events from the service update the same progress
 * properties. ImporterDonneesAsync saves the driver by card number, then replaces the stored
 * activities and events of the read period inside one transaction. Arreter must be called when the
 * screen is left, to end the polling loop and drop the event subscription.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GestionHeuresConduite.Models;
using GestionHeuresConduite.Services;
using GestionHeuresConduite.Data;
using Microsoft.EntityFrameworkCore;

namespace GestionHeuresConduite.ViewModels
{
    public partial class LectureCarteViewModel : ViewModelBase
    {
        /// <summary>
        /// Used only by ImporterDonneesAsync; entities added through it remain tracked after
        /// SaveChangesAsync, so a second read on the same instance meets a context that already
        /// tracks rows from the first.
        /// </summary>
        private readonly GestionHeuresContext _context;
        /// <summary>
        /// Every reader operation goes through this service: port listing, connect, disconnect,
        /// card presence, the four read calls, and the ProgressionLecture event, which is
        /// subscribed in the constructor, dropped during a read and dropped by Arreter.
        /// </summary>
        private readonly ILecteurCarteService _lecteurCarteService;
        
        // Logs de la console persistants (static pour survivre à la navigation)
        private static ObservableCollection<ConsoleLog>? _logsConsolePersistants;

        // The first is set once the screen is left (Arreter); the second from the disconnect
        // command until the connect command, so polling does not reconnect in between.
        private bool _detectionArretee;
        private bool _deconnexionDemandee;

        #region Propriétés

        /// <summary>
        /// Replaced as a whole by ChargerPortsDisponiblesAsync rather than edited in place; the
        /// polling loop reads its Count but never refreshes it, so a reader plugged in later shows
        /// up only after the load command runs again.
        /// </summary>
        private ObservableCollection<string> _portsDisponibles = new ObservableCollection<string>();
        public ObservableCollection<string> PortsDisponibles
        {
            get => _portsDisponibles;
            set => SetProperty(ref _portsDisponibles, value);
        }

        /// <summary>
        /// Kept across reloads of the port list: ChargerPortsDisponiblesAsync fills it only while
        /// it is null, so a port that disappears stays selected and auto-connect keeps trying it.
        /// </summary>
        private string _portSelectionne;
        public string PortSelectionne
        {
            get => _portSelectionne;
            set => SetProperty(ref _portSelectionne, value);
        }

        /// <summary>
        /// Written by the poll and by the connect and disconnect commands, and reset on any poll
        /// exception; LireCarteAsync refuses to start while it is false.
        /// </summary>
        private bool _estConnecte;
        public bool EstConnecte
        {
            get => _estConnecte;
            set => SetProperty(ref _estConnecte, value);
        }

        private int _progressionLecture;
        public int ProgressionLecture
        {
            get => _progressionLecture;
            set
            {
                // SetProperty returns true only when the value changed, so the two derived strings
                // are re-announced only then; they have no backing field and are recomputed each
                // time they are read.
                if (SetProperty(ref _progressionLecture, value))
                {
                    OnPropertyChanged(nameof(ProgressionTexte));
                    OnPropertyChanged(nameof(ProgressionBarreASCII));
                }
            }
        }
        
        public string ProgressionTexte => $"{ProgressionLecture}%";
        
        public string ProgressionBarreASCII
        {
            get
            {
                // 50 caractères au total, proportionnel au pourcentage
                int caracteresRemplis = (int)Math.Round(ProgressionLecture / 100.0 * 50);
                // For 25%: 25 / 100.0 * 50 = 12.5, and Math.Round rounds half to even, giving 12
                // filled blocks and 38 spaces; 0% gives 50 spaces and 100% gives 50 blocks, so for
                // values from 0 to 100 the string is always 50 characters.
                string remplis = new string('█', caracteresRemplis);
                string vides = new string(' ', 50 - caracteresRemplis);
                return remplis + vides;
            }
        }

        /// <summary>
        /// Set together with ProgressionLecture by both MettreAJourProgressionAsync and
        /// OnProgressionLecture.
        /// </summary>
        private string _messageProgression = string.Empty;
        public string MessageProgression
        {
            get => _messageProgression;
            set => SetProperty(ref _messageProgression, value);
        }

        private Conducteur? _conducteurLu;
        public Conducteur? ConducteurLu
        {
            get => _conducteurLu;
            set => SetProperty(ref _conducteurLu, value);
        }

        /// <summary>
        /// Set only by DetecterStatutLecteurAsync: PasDeLecteur when no port is listed, when not
        /// connected or on any error, otherwise LecteurAvecCarte or LecteurSansCarte from the
        /// presence check.
        /// </summary>
        private StatutLecteur _statutLecteur;
        public StatutLecteur StatutLecteur
        {
            get => _statutLecteur;
            set => SetProperty(ref _statutLecteur, value);
        }
        
        // Console de logs pour debug (utilise un objet static pour persister entre les navigations)
        public ObservableCollection<ConsoleLog> LogsConsole
        {
            get
            {
                // Created on first access and then shared by every instance of this view model, so
                // lines logged on one visit are still shown after navigating away and back, until
                // EffacerConsole clears them.
                if (_logsConsolePersistants == null)
                {
                    _logsConsolePersistants = new ObservableCollection<ConsoleLog>();
                }
                return _logsConsolePersistants;
            }
        }

        /// <summary>
        /// Set to true on the dispatcher only after a read and its import reach 100%; nothing in
        /// this class sets it back to false.
        /// </summary>
        private bool _importTermine;
        public bool ImportTermine
        {
            get => _importTermine;
            set => SetProperty(ref _importTermine, value);
        }

        #endregion

        public LectureCarteViewModel(GestionHeuresContext context, ILecteurCarteService lecteurCarteService)
        {
            _context = context;
            _lecteurCarteService = lecteurCarteService;
            // Because of this subscription, progress the service raises outside LireCarteAsync
            // still moves the bar; Arreter removes this handler so the service no longer holds
            // this view model.
            _lecteurCarteService.ProgressionLecture += OnProgressionLecture;
            
            // The returned task is not awaited: the constructor returns at once while ports load,
            // and the polling loop then runs for the life of the screen.
            InitialiserAsync();
        }

        private async Task InitialiserAsync()
        {
            // Ports are loaded before the first poll, so the Count check and the auto-connect in
            // DetecterStatutLecteurAsync see the initial list and the default selection.
            await ChargerPortsDisponiblesAsync();
            // Called without await, so InitialiserAsync ends at the loop's first pending await
            // while the loop keeps running on its own.
            DemarrerDetectionAutomatique();
        }
        
        /// <summary>
        /// Quitte l'écran : la surveillance s'arrête et le service ne garde plus ce view model
        /// </summary>
        public void Arreter()
        {
            // The loop checks this flag only between iterations, so it stops after the current
            // poll and its 2 or 5 second delay; a read already in progress is not cancelled, but
            // its finally block will not subscribe again.
            _detectionArretee = true;
            _lecteurCarteService.ProgressionLecture -= OnProgressionLecture;
        }

        /// <summary>
        /// Démarre la surveillance automatique du lecteur et de la présence de carte
        /// </summary>
        private async Task DemarrerDetectionAutomatique()
        {
            // The loop polls until the screen is left (Arreter). An exception waits 5 seconds
            // instead of 2 before the next try.
            while (!_detectionArretee)
            {
                try
                {
                    await DetecterStatutLecteurAsync();
                    await Task.Delay(2000); // Vérifie toutes les 2 secondes
                }
                catch
                {
                    // Silencieux
                    await Task.Delay(5000); // Attendre plus longtemps en cas d'erreur
                }
            }
        }
        
        /// <summary>
        /// Détecte le statut du lecteur et de la carte
        /// </summary>
        private async Task DetecterStatutLecteurAsync()
        {
            try
            {
                // 1. Vérifier s'il y a des lecteurs disponibles
                if (PortsDisponibles.Count == 0)
                {
                    // With an empty port list the method returns before looking at EstConnecte, so
                    // a connection that is already open is left as it is while the status shows no
                    // reader.
                    StatutLecteur = StatutLecteur.PasDeLecteur;
                    return;
                }
                
                // 2. Si pas connecté, essayer de se connecter automatiquement
                if (!EstConnecte && !_deconnexionDemandee && !string.IsNullOrEmpty(PortSelectionne))
                {
                    // Connects automatically to the selected port on the first poll where it is
                    // disconnected, unless the user disconnected. A failed attempt is retried on
                    // every later poll.
                    EstConnecte = await _lecteurCarteService.ConnecterAsync(PortSelectionne);
                }
                
                // 3. Si connecté, vérifier la présence de carte
                if (EstConnecte)
                {
                    // Reached only with a live connection; the presence answer picks one of the
                    // two reader states on every poll, so removing the card changes the status
                    // within about two seconds.
                    bool carteDetectee = await _lecteurCarteService.VerifierPresenceCarteAsync();
                    StatutLecteur = carteDetectee ? StatutLecteur.LecteurAvecCarte : StatutLecteur.LecteurSansCarte;
                }
                else
                {
                    StatutLecteur = StatutLecteur.PasDeLecteur;
                }
            }
            catch
            {
                // Any failure of connect or presence check marks the reader as gone; with
                // EstConnecte false and no manual disconnect, the next poll tries to connect
                // again.
                StatutLecteur = StatutLecteur.PasDeLecteur;
                EstConnecte = false;
            }
        }

        /// <summary>
        /// The toolkit generates a ChargerPortsDisponiblesCommand from this method, dropping the
        /// Async suffix; InitialiserAsync also calls the method directly.
        /// </summary>
        [RelayCommand]
        private async Task ChargerPortsDisponiblesAsync()
        {
            try
            {
                // Utilise le service au lieu de GetSerialPortNames directement
                var ports = await _lecteurCarteService.ObtenirPortsDisponiblesAsync();
                
                // A new collection is assigned so SetProperty raises a change for the whole list;
                // the old instance is not cleared.
                PortsDisponibles = new ObservableCollection<string>(ports);
                
                // Example: ports COM3 and COM4 with nothing selected select COM3; with COM4
                // already selected, a reload leaves COM4 selected whether or not it is still
                // listed.
                if (PortsDisponibles.Count > 0 && PortSelectionne == null)
                    PortSelectionne = PortsDisponibles[0];
            }
            catch (Exception ex)
            {
                // On failure the previous list and selection stay in place.
                MessageErreur = "Erreur lors de la récupération des ports : " + ex.Message;
            }
        }

        [RelayCommand]
        private async Task ConnecterAsync()
        {
            // An empty selection stops here without touching _deconnexionDemandee, so a prior
            // manual disconnect still blocks auto-connect.
            if (string.IsNullOrEmpty(PortSelectionne))
            {
                MessageErreur = "Veuillez sélectionner un port COM";
                return;
            }

            try
            {
                EstEnChargement = true;
                EffacerErreur();
                // Cleared before the attempt, not after success: once the user asks to connect, a
                // failed or throwing attempt is retried by the poll every two seconds.
                _deconnexionDemandee = false;

                // Utilise le service pour la connexion
                EstConnecte = await _lecteurCarteService.ConnecterAsync(PortSelectionne);
                
                if (!EstConnecte)
                {
                    MessageErreur = "Impossible de se connecter au lecteur de carte";
                }
            }
            catch (Exception ex)
            {
                MessageErreur = "Erreur de connexion : " + ex.Message;
                EstConnecte = false;
            }
            finally
            {
                EstEnChargement = false;
            }
        }

        [RelayCommand]
        private async Task DeconnecterAsync()
        {
            try
            {
                // Utilise le service pour la déconnexion
                await _lecteurCarteService.DeconnecterAsync();
                // The flag is raised only after the service call returns; if DeconnecterAsync
                // throws, EstConnecte and the flag keep their values and the next poll behaves as
                // before.
                EstConnecte = false;
                _deconnexionDemandee = true;
            }
            catch (Exception ex)
            {
                MessageErreur = "Erreur de déconnexion : " + ex.Message;
            }
        }

        [RelayCommand]
        private async Task LireCarteAsync()
        {
            // Only the connection flag is checked here; whether a card is inserted is checked
            // again below, even if the last poll showed one.
            if (!EstConnecte)
            {
                MessageErreur = "Veuillez d'abord connecter le lecteur de carte";
                LogService.Warning("Tentative de lecture sans connexion au lecteur");
                return;
            }

            try
            {
                // Désabonner temporairement des événements de progression pendant la lecture de carte
                // pour éviter les logs de progression en temps réel
                _lecteurCarteService.ProgressionLecture -= OnProgressionLecture;
                
                // From here on every exit, whether early return or exception, passes through the
                // finally block that clears the loading state and restores the progress
                // subscription.
                LogService.Info("Début de la lecture de carte");
                AjouterLog("Info", "Début de la lecture de carte");
                
                EstEnChargement = true;
                EffacerErreur();
                
                // Étape 1 : Initialisation (0-10%)
                await MettreAJourProgressionAsync(0, "Initialisation...");
                // Progress values are fixed per step: 0, 5, 10, 15, 20, 25, 45, 50, 60, 65, 70, 72
                // when vehicles exist, 75, 78, 85, 88, 95 and 100; each call waits 50 ms, so a
                // full read spends at least 850 ms, or 900 ms with vehicles, in these pauses
                // alone.
                await MettreAJourProgressionAsync(5, "Vérification de la présence de la carte...");
                AjouterLog("Info", "Vérification de la présence de la carte...");
                
                // Vérifier d'abord si une carte est présente (utilise le service)
                if (!await _lecteurCarteService.VerifierPresenceCarteAsync())
                {
                    // Returning here leaves the bar at 5% and does not change ConducteurLu, so the
                    // driver of an earlier read stays displayed.
                    MessageErreur = "Aucune carte détectée. Veuillez insérer une carte conducteur.";
                    LogService.Warning("Aucune carte détectée");
                    AjouterLog("Error", "Aucune carte détectée");
                    return;
                }

                await MettreAJourProgressionAsync(10, "Carte détectée");
                LogService.Info("Carte détectée, lecture en cours...");
                AjouterLog("Success", "Carte détectée");

                // Étape 2 : Lecture de l'identification (10-20%)
                await MettreAJourProgressionAsync(15, "Lecture de l'identification...");
                AjouterLog("Info", "Lecture de l'identification du conducteur...");
                // The value is kept in ConducteurLu for display and is also the object passed to
                // the import; a null result stops the read with the bar at 15%.
                ConducteurLu = await _lecteurCarteService.LireIdentificationConducteurAsync();
                
                if (ConducteurLu == null)
                {
                    MessageErreur = "Impossible de lire les données de la carte";
                    LogService.Error("Impossible de lire l'identification du conducteur");
                    AjouterLog("Error", "Impossible de lire l'identification du conducteur");
                    return;
                }

                await MettreAJourProgressionAsync(20, "Identification lue");
                LogService.Info($"Conducteur: {ConducteurLu.Prenom} {ConducteurLu.Nom} - Carte: {ConducteurLu.NumeroCarteConduite}");
                AjouterLog("Success", "Conducteur: " + ConducteurLu.Prenom + " " + ConducteurLu.Nom);
                AjouterLog("Data", "Carte N°: " + ConducteurLu.NumeroCarteConduite);

                // Étape 3 : Lecture des activités (20-45%)
                await MettreAJourProgressionAsync(25, "Lecture des activités...");
                AjouterLog("Info", "Lecture des activités...");
                // The widest possible DateTime range is passed as the period to read.
                var activitesBrutes = await _lecteurCarteService.LireActivitesAsync(DateTime.MinValue, DateTime.MaxValue);
                await MettreAJourProgressionAsync(45, "Activités lues");
                LogService.Info($"Lecture réussie: {activitesBrutes?.Count ?? 0} activités");
                AjouterLog("Data", $"{activitesBrutes?.Count ?? 0} activités brutes lues");

                // Étape 3.5 : Traitement des activités (45-60%) - DÉCOUPAGE MINUIT
                await MettreAJourProgressionAsync(50, "Traitement des activités...");
                AjouterLog("Info", "Traitement des activités (découpage minuit)...");
                
                // The raw list is passed as it is; the returned list, not the raw one, is what
                // gets associated with vehicles and imported.
                var activites = ActiviteProcessingService.CouperActivitesTraversantMinuit(activitesBrutes);
                
                await MettreAJourProgressionAsync(60, "Traitement terminé");
                LogService.Info($"Traitement terminé: {activites?.Count ?? 0} activités finales");
                AjouterLog("Success", $"{activites?.Count ?? 0} activités après traitement");

                // Étape 3.8 : Lecture des véhicules UTILISATEUR (60-70%)
                await MettreAJourProgressionAsync(65, "Lecture des véhicules...");
                AjouterLog("Info", "Lecture des véhicules utilisés...");
                var vehicules = await _lecteurCarteService.LireVehiculesUtilisesAsync();
                await MettreAJourProgressionAsync(70, "Véhicules lus");
                LogService.Info($"Véhicules: {vehicules?.Count ?? 0} véhicule(s) trouvé(s)");
                AjouterLog("Data", $"{vehicules?.Count ?? 0} véhicule(s) trouvé(s)");

                // Étape 3.9 : Association activités-véhicules (70-75%)
                if (vehicules != null && vehicules.Count > 0)
                {
                    await MettreAJourProgressionAsync(72, "Association des données...");
                    AjouterLog("Info", "Association des activités aux véhicules...");
                    
                    // Called only when at least one vehicle was read; with none, the activities
                    // reach the import without this step.
                    TachygrapheParser.AssocierActivitesAuxVehicules(activites, vehicules);
                    
                    AjouterLog("Success", "Activités associées aux véhicules");
                }
                
                await MettreAJourProgressionAsync(75, "Association terminée");

                // Étape 4 : Lecture des événements (75-88%)
                await MettreAJourProgressionAsync(78, "Lecture des événements...");
                AjouterLog("Info", "Lecture des événements...");
                var evenements = await _lecteurCarteService.LireEvenementsAsync();
                await MettreAJourProgressionAsync(85, "Événements lus");
                LogService.Info($"Événements: {evenements?.Count ?? 0} événement(s)");
                AjouterLog("Data", $"{evenements?.Count ?? 0} événement(s) trouvé(s)");

                // Étape 5 : Sauvegarde en base (88-95%)
                await MettreAJourProgressionAsync(88, "Import des données...");
                AjouterLog("Info", "Import des données dans la base...");
                try
                {
                    // The driver read from the card is passed along with the processed activities
                    // and the events; the vehicle list itself is not imported.
                    await ImporterDonneesAsync(ConducteurLu, activites, evenements);
                    await MettreAJourProgressionAsync(95, "Import terminé");
                    LogService.Info("Import en base de données réussi");
                    AjouterLog("Success", "Import en base de données réussi");
                }
                catch (Exception importEx)
                {
                    LogService.Error("Échec de l'import en base de données", importEx);
                    AjouterLog("Error", "Échec de l'import: " + importEx.Message);
                    // Rethrown after its own log lines, so the outer catch also sets MessageErreur
                    // and logs a second time; the bar stays at 88% and ImportTermine is not set.
                    throw;
                }

                // Étape finale (100%)
                await MettreAJourProgressionAsync(100, "Lecture terminée");
                LogService.Info("Lecture de carte terminée avec succès");
                AjouterLog("Success", "Lecture de carte terminée avec succès");

                // Déclencher le refresh du Dashboard
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Dispatcher.Invoke runs the assignment on the UI thread and blocks until it
                    // and its change notification have run.
                    ImportTermine = true;
                });
            }
            catch (Exception ex)
            {
                // Reached by a failing service call or a rethrown import error; the message is
                // shown to the user and logged to both LogService and the console.
                MessageErreur = "Erreur lors de la lecture : " + ex.Message;
                LogService.Error("Erreur lors de la lecture de carte", ex);
                AjouterLog("Error", "Erreur: " + ex.Message);
            }
            finally
            {
                // Runs after the early returns too, so the loading state never stays on once a
                // read ends.
                EstEnChargement = false;
                
                // Se réabonner aux événements de progression, sauf si l'écran a été quitté
                if (!_detectionArretee)
                    _lecteurCarteService.ProgressionLecture += OnProgressionLecture;
            }
        }

        /// <summary>
        /// Both lists must be non-null, since each is enumerated without checks. The driver is
        /// saved on its own before the transaction opens, so a later failure rolls back activities
        /// and events but keeps the driver row that was inserted or updated.
        /// </summary>
        private async Task ImporterDonneesAsync(Conducteur conducteur, System.Collections.Generic.List<Activite> activites, System.Collections.Generic.List<Evenement> evenements)
        {
            // S'assurer que le contexte n'a pas d'entités en cache qui pourraient causer des conflits de tracking
            // Copier toutes les propriétés nécessaires avant de détacher pour éviter les conflits
            var numeroCarte = conducteur.NumeroCarteConduite;
            var nomConducteur = conducteur.Nom;
            var prenomConducteur = conducteur.Prenom;
            var dateNaissance = conducteur.DateNaissance;
            var paysEmission = conducteur.PaysEmission;
            var dateDelivranceCarte = conducteur.DateDelivranceCarte;
            var dateExpirationCarte = conducteur.DateExpirationCarte;
            
            // Détacher l'entité si elle est déjà trackée
            var entityEntry = _context.Entry(conducteur);
            // Detaching the card's Conducteur means that, if the context tracks that object, the
            // row added or updated below is the only tracked instance for this driver.
            if (entityEntry.State != EntityState.Detached)
            {
                entityEntry.State = EntityState.Detached;
            }
            
            // Récupérer ou créer le conducteur
            var conducteurExistant = await _context.Conducteurs
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.NumeroCarteConduite == numeroCarte);

            // Key of the stored driver, read after SaveChangesAsync in either branch; every
            // activity and event below is attached to it.
            int conducteurId;
            if (conducteurExistant == null)
            {
                // A card number not yet stored creates a driver with both timestamps set to the
                // current local time.
                var nouveauConducteur = new Conducteur
                {
                    NumeroCarteConduite = numeroCarte,
                    Nom = nomConducteur,
                    Prenom = prenomConducteur,
                    DateNaissance = dateNaissance,
                    PaysEmission = paysEmission,
                    DateDelivranceCarte = dateDelivranceCarte,
                    DateExpirationCarte = dateExpirationCarte,
                    DateCreation = DateTime.Now,
                    DateModification = DateTime.Now
                };
                _context.Conducteurs.Add(nouveauConducteur);
                await _context.SaveChangesAsync();
                // The Id is read after SaveChangesAsync, once the insert has filled it in.
                conducteurId = nouveauConducteur.Id;
            }
            else
            {
                // Détacher les entités suivies correspondant au conducteur existant
                var entitesSuivies = _context.ChangeTracker.Entries<Conducteur>()
                    .Where(e => e.Entity.Id == conducteurExistant.Id)
                    .ToList();
                // The no-tracking query returned a fresh object; a Conducteur with the same Id
                // still tracked from an earlier read would make Update fail on a duplicate key, so
                // those entries are detached first.
                foreach (var entity in entitesSuivies)
                {
                    entity.State = EntityState.Detached;
                }
                
                // Every field read from the card overwrites the stored value; DateCreation keeps
                // the value loaded by the query, because Update writes the object as it is.
                conducteurExistant.Nom = nomConducteur;
                conducteurExistant.Prenom = prenomConducteur;
                conducteurExistant.DateNaissance = dateNaissance;
                conducteurExistant.PaysEmission = paysEmission;
                conducteurExistant.DateDelivranceCarte = dateDelivranceCarte;
                conducteurExistant.DateExpirationCarte = dateExpirationCarte;
                conducteurExistant.DateModification = DateTime.Now;
                _context.Conducteurs.Update(conducteurExistant);
                await _context.SaveChangesAsync();
                conducteurId = conducteurExistant.Id;
            }

            // Deletions and inserts of activities and events commit together, or not at all.
            using var transaction = await _context.Database.BeginTransactionAsync();

            // Supprimer les activités existantes pour ce conducteur et cette période
            if (activites.Any())
            {
                // Example: activities from 08:00 to 10:00 and from 14:00 to 18:00 give a window
                // from 08:00 to 18:00; a stored activity of this driver from 12:00 to 13:00 is
                // deleted, one from 07:00 to 09:00 is kept.
                var dateMin = activites.Min(a => a.DateHeureDebutLocale);
                var dateMax = activites.Max(a => a.DateHeureFinLocale);
                
                // Only stored activities lying fully inside the window are removed; one that
                // starts before dateMin or ends after dateMax is kept. ExecuteDeleteAsync runs at
                // once in its own statement, outside the change tracker and the later
                // SaveChangesAsync, but inside the transaction: a later failure undoes it.
                var nbSup = await _context.Activites
                    .Where(a => a.ConducteurId == conducteurId && 
                               a.DateHeureDebutLocale >= dateMin && 
                               a.DateHeureFinLocale <= dateMax)
                    .ExecuteDeleteAsync();
                
                GestionHeuresConduite.Services.LogService.Info(
                    $"🗑️ Suppression des activités de la période lue : {nbSup} activité(s)");
                AjouterLog("Info", $"Nettoyage : {nbSup} activité(s) de la période supprimée(s)");
            }

            // Importer les nouvelles activités UTILISATEUR
            var nbActivitesImportees = 0;
            GestionHeuresConduite.Services.LogService.Info($"📥 Import de {activites.Count} activité(s) de la carte");
            AjouterLog("Info", $"Import : {activites.Count} activité(s) à ajouter");
            
            // Each card activity becomes a new entity rather than being added itself, so its Id is
            // not carried over and only the listed fields reach the database; vehicle and place
            // values are those set earlier by the association step.
            foreach (var activite in activites)
            {
                // IMPORT DES DONNÉES BRUTES EXTRAITES DE LA CARTE
                // Les données (dates, types, véhicules, lieux) sont extraites fidèlement
                // sans aucune conversion ni transformation
                var nouvelleActivite = new Activite
                {
                    ConducteurId = conducteurId,
                    TypeActivite = activite.TypeActivite,
                    DateHeureDebutUtc = activite.DateHeureDebutUtc,
                    DateHeureFinUtc = activite.DateHeureFinUtc,
                    DateHeureDebutLocale = activite.DateHeureDebutLocale,
                    DateHeureFinLocale = activite.DateHeureFinLocale,
                    ImmatriculationVehicule = activite.ImmatriculationVehicule, // Copié tel quel
                    DistanceKm = activite.DistanceKm,
                    LieuDebut = activite.LieuDebut, // Copié tel quel
                    LieuFin = activite.LieuFin, // Copié tel quel
                    Remarques = activite.Remarques,
                    EstConforme = true, // Donnée brute = toujours conforme
                    DateCreation = DateTime.Now
                };

                _context.Activites.Add(nouvelleActivite);
                nbActivitesImportees++;
            }

            // One SaveChangesAsync inserts all activities; with an empty list it writes nothing,
            // and the deletion above was skipped as well.
            await _context.SaveChangesAsync();
            
            GestionHeuresConduite.Services.LogService.Info($"✅ Import terminé : {nbActivitesImportees} activité(s) ajoutée(s)");
            AjouterLog("Success", $"{nbActivitesImportees} activité(s) importée(s) avec succès");

            // Supprimer les événements existants pour ce conducteur et cette période
            if (evenements.Any())
            {
                // Events use the same fully-inside window rule as activities, computed from their
                // own earliest start and latest end.
                var dateMinEvenements = evenements.Min(e => e.DateHeureDebutLocale);
                var dateMaxEvenements = evenements.Max(e => e.DateHeureFinLocale);
                await _context.Evenements
                    .Where(e => e.ConducteurId == conducteurId && 
                               e.DateHeureDebutLocale >= dateMinEvenements && 
                               e.DateHeureFinLocale <= dateMaxEvenements)
                    .ExecuteDeleteAsync();
            }

            // Importer les nouveaux événements BRUTS (sans conversion)
            foreach (var evenement in evenements)
            {
                // Unlike activities, events get no creation timestamp or conformity flag here.
                var nouvelEvenement = new Evenement
                {
                    ConducteurId = conducteurId,
                    TypeEvenement = evenement.TypeEvenement,
                    CodeEvenement = evenement.CodeEvenement,
                    DateHeureDebutUtc = evenement.DateHeureDebutUtc,
                    DateHeureFinUtc = evenement.DateHeureFinUtc,
                    DateHeureDebutLocale = evenement.DateHeureDebutLocale,
                    DateHeureFinLocale = evenement.DateHeureFinLocale,
                    DonneesComplementaires = evenement.DonneesComplementaires
                };

                _context.Evenements.Add(nouvelEvenement);
            }

            // Events are saved separately from activities, in the same transaction.
            await _context.SaveChangesAsync();
            // Commit is reached only after both saves succeed; if any step throws first, the using
            // declaration disposes the uncommitted transaction, which rolls it back.
            await transaction.CommitAsync();
        }

        /// <summary>
        /// Handles the service's progress event whenever this view model is subscribed, that is
        /// outside LireCarteAsync; the values are assigned directly, without the dispatcher that
        /// MettreAJourProgressionAsync uses.
        /// </summary>
        private void OnProgressionLecture(object? sender, ProgressionLectureEventArgs e)
        {
            // Met à jour uniquement la progression, aucun appel au LogService
            ProgressionLecture = e.Pourcentage;
            MessageProgression = e.Message;
        }

        /// <summary>
        /// Every console line passes through here; a message containing the word identique in any
        /// letter case is dropped before it reaches the collection.
        /// </summary>
        private void AjouterLog(string type, string message)
        {
            // Ignorer les messages répétitifs
            if (message.Contains("identique", StringComparison.OrdinalIgnoreCase))
            {
                return; // Ignorer silencieusement
            }
            
            // Dispatcher.Invoke runs the Add on the UI thread and waits for it, which lets callers
            // log from any thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                LogsConsole.Add(new ConsoleLog(type, message));
            });
        }
        
        /// <summary>
        /// Met à jour la progression et le message - en mode SILENCIEUX (pas de log UI ni fichier)
        /// </summary>
        private async Task MettreAJourProgressionAsync(int progression, string message)
        {
            // Mise à jour interne silencieuse
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Both assignments run together on the UI thread, and the ProgressionLecture
                // setter then refreshes the percent text and the ASCII bar.
                ProgressionLecture = progression;
                MessageProgression = message;
            });
            
            // Petit délai pour laisser le temps de voir la progression
            await Task.Delay(50);
        }
        
        /// <summary>
        /// Clears the shared collection, which affects every instance, then writes one line, so the
        /// console is never empty right after this command.
        /// </summary>
        [RelayCommand]
        private void EffacerConsole()
        {
            if (_logsConsolePersistants != null)
            {
                _logsConsolePersistants.Clear();
            }
            AjouterLog("Info", "Console effacée");
        }
        
        [RelayCommand]
        private void ExporterLogs()
        {
            try
            {
                // The suggested file name embeds the current local time down to the second, so
                // successive exports do not propose the same name.
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"GestionHeuresConduite_logs_{DateTime.Now:yyyyMMdd_HHmmss}.log",
                    DefaultExt = ".log",
                    Filter = "Fichiers log (*.log)|*.log|Tous les fichiers (*.*)|*.*"
                };

                // ShowDialog returns true only when the user confirms a file; cancelling does
                // nothing and logs nothing.
                if (dialog.ShowDialog() == true)
                {
                    // A false result from LogService means nothing was exported, which is reported
                    // by a warning box and a console line.
                    if (Services.LogService.ExporterLogs(dialog.FileName))
                    {
                        System.Windows.MessageBox.Show(
                            $"Logs exportés avec succès !\n\nFichier : {dialog.FileName}\n\nVous pouvez maintenant envoyer ce fichier pour diagnostic.",
                            "Export réussi",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Information);
                        
                        AjouterLog("Success", $"Logs exportés vers {System.IO.Path.GetFileName(dialog.FileName)}");
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(
                            "Aucun log disponible à exporter.",
                            "Export impossible",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                        
                        AjouterLog("Warning", "Aucun log disponible à exporter");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures show an error box only; unlike the other outcomes, nothing is added to
                // the console.
                System.Windows.MessageBox.Show(
                    $"Erreur lors de l'export des logs : {ex.Message}",
                    "Erreur",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
