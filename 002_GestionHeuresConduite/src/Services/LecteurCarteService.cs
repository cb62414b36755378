using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.IO.Ports;
using PCSC;
using PCSC.Iso7816;
using GestionHeuresConduite.Models;

namespace GestionHeuresConduite.Services
{
    /// <summary>
    /// Service de lecture des cartes conducteur via lecteur PC/SC
    /// </summary>
    public class LecteurCarteService : ILecteurCarteService
    {
        private SerialPort _portSerie;
        private ISCardContext _contextPCSC;
        private IsoReader _isoReaderPCSC;
        private ICardReader _cardReaderPCSC;
        private string _nomLecteurPCSC;
        private bool _estConnecte;
        private Conducteur _conducteurActuel;
        private byte[]? _donneesActivitesCache; // Cache des données d'activité pour l'utiliser dans ParserEvenements
        private byte[]? _dernieresDonneesActivites; // Dernières données d'activités parsées pour extraire les distances quotidiennes
        
        // Option pour activer/désactiver PC/SC (true = PC/SC, false = RS232 direct)
        private const bool UTILISER_PCSC = true; // PC/SC activé
        
        public Conducteur? ConducteurActuel => _conducteurActuel;
        
        public event EventHandler<CarteDetecteeEventArgs>? CarteDetectee;
        public event EventHandler<ProgressionLectureEventArgs>? ProgressionLecture;

        public bool EstConnecte => _estConnecte;

        /// <summary>
        /// Récupère la liste des lecteurs de cartes PC/SC disponibles
        /// </summary>
        public Task<List<string>> ObtenirPortsDisponiblesAsync()
        {
            // Readers are listed through a short-lived context that is disposed at once. Any PC/SC
            // failure, such as the service not running, gives an empty list instead of an
            // exception.
            var lecteurs = new List<string>();
                      
            // PC/SC - Lecteurs de cartes à puce standard pour carte conducteur
            try
            {
                using var context = ContextFactory.Instance.Establish(SCardScope.System);
                var readers = context.GetReaders();
                if (readers != null && readers.Length > 0)
                {
                    lecteurs.AddRange(readers);
                }
            }
            catch (Exception)
            {
                // PC/SC indisponible
            }
            
            return Task.FromResult(lecteurs);
        }

        /// <summary>
        /// Se connecte au lecteur via PC/SC
        /// </summary>
        public async Task<bool> ConnecterAsync(string nomLecteur)
        {
            try
            {
                // A new context is created on each connect without disposing the previous one.
                // DeconnecterAsync is the only place these handles are released.
                _contextPCSC = ContextFactory.Instance.Establish(SCardScope.System);
                _nomLecteurPCSC = nomLecteur;
                _cardReaderPCSC = _contextPCSC.ConnectReader(
                    nomLecteur,
                    SCardShareMode.Shared,
                    SCardProtocol.T0 | SCardProtocol.T1
                );
                // The IsoReader opens its own connection in shared mode, and all later APDUs go
                // through it. _cardReaderPCSC is not used by the reading methods shown here.
                _isoReaderPCSC = new IsoReader(_contextPCSC, nomLecteur, SCardShareMode.Shared, SCardProtocol.T0 | SCardProtocol.T1, true);
                // Lire l'état actuel du lecteur
                var readerStates = new SCardReaderState[]
                {
                    new SCardReaderState
                    {
                        ReaderName = nomLecteur,
                        CurrentState = SCRState.Unaware
                    }
                };
                // The status query uses the Unaware state, so it returns at once with the current
                // state. Only its exceptions matter here: an unknown reader name fails and makes
                // the method return false.
                _contextPCSC.GetStatusChange(IntPtr.Zero, readerStates);
                _estConnecte = true;
                
                // Test de communication rapide
                await EnvoyerCommandeTestAsync();
                
                return true;
            }
            catch (Exception)
            {
                _estConnecte = false;
                return false;
            }
        }

        /// <summary>
        /// Se déconnecte du lecteur (PC/SC ou RS232)
        /// </summary>
        public Task DeconnecterAsync()
        {
            try
            {
                if (_isoReaderPCSC != null)
                {
                    _isoReaderPCSC.Dispose();
                    _isoReaderPCSC = null;
                }
                if (_cardReaderPCSC != null)
                {
                    _cardReaderPCSC.Dispose();
                    _cardReaderPCSC = null;
                }
                if (_contextPCSC != null)
                {
                    _contextPCSC.Dispose();
                    _contextPCSC = null;
                }
                
                // The serial port is released only while it is open. A closed but still allocated
                // port keeps its reference.
                if (_portSerie != null && _portSerie.IsOpen)
                {
                    _portSerie.Close();
                    _portSerie.Dispose();
                    _portSerie = null;
                }
                
                _estConnecte = false;
                // What was read from the previous card is not kept for the next one.
                _conducteurActuel = null;
                _donneesActivitesCache = null;
                _dernieresDonneesActivites = null;
            }
            catch (Exception)
            {
                // Ignorer les erreurs lors de la déconnexion
            }
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Vérifie si une carte est actuellement insérée dans le lecteur
        /// </summary>
        public Task<bool> VerifierPresenceCarteAsync()
        {
            if (!_estConnecte)
                return Task.FromResult(false);

            try
            {
                if (_isoReaderPCSC != null && _contextPCSC != null && _nomLecteurPCSC != null)
                {
                    var readerStates = new SCardReaderState[]
                    {
                        new SCardReaderState
                        {
                            ReaderName = _nomLecteurPCSC,
                            CurrentState = SCRState.Unaware
                        }
                    };
                    _contextPCSC.GetStatusChange(IntPtr.Zero, readerStates);

                    // The state is read fresh on each call because of the Unaware state, so
                    // insertion or removal since the last call is reflected.
                    bool presente = readerStates[0].EventState.HasFlag(SCRState.Present);
                    return Task.FromResult(presente);
                }

                return Task.FromResult(false);
            }
            catch (Exception)
            {
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Lit l'identification du conducteur depuis la carte via PC/SC
        /// </summary>
        public async Task<Conducteur?> LireIdentificationConducteurAsync()
        {
            if (!_estConnecte)
                return null;

            try
            {
                // Progression
                RapporterProgression(10, "Connexion à la carte...");
                await Task.Delay(200);

                if (_isoReaderPCSC != null)
                {
                    RapporterProgression(20, "Exploration de la structure de la carte Stoneridge...");
                    
                    // Séquence standard pour cartes de conducteur selon ISO 7816-4 :
                    // 1. SELECT APPLICATION (AID tachygraphe : FF 54 41 43 48 4F)
                    // 2. SELECT EF (Fichier Élémentaire) pour l'identification
                    // 3. READ BINARY pour lire le contenu
                    
                    // Étape 1 : SELECT APPLICATION avec l'AID tachygraphe
                    var cmdSelectApp = new CommandApdu(IsoCase.Case3Short, SCardProtocol.T0 | SCardProtocol.T1)
                    {
                        CLA = 0x00,
                        INS = 0xA4, // SELECT
                        P1 = 0x04,  // Select by DF name
                        P2 = 0x0C,  // No data in response
                        Data = TachygrapheAPDU.AID_TACHOGRAPHE
                    };
                    var responseSelect = _isoReaderPCSC.Transmit(cmdSelectApp);
                    bool sw12OkSelect = responseSelect.SW1 == 0x90 && responseSelect.SW2 == 0x00;
                    
                    RapporterProgression(40, "Tentative de sélection du fichier d'identification...");
                    
                    // Étape 2 : SELECT EF 0520 pour l'identification
                    CommandApdu cmdSelectEF;
                    // EF 0520 is selected only when the application select returned 9000, and
                    // nothing is read unless both selects succeeded.
                    if (sw12OkSelect)
                    {
                        cmdSelectEF = new CommandApdu(IsoCase.Case3Short, SCardProtocol.T0 | SCardProtocol.T1)
                        {
                            CLA = 0x00,
                            INS = 0xA4, // SELECT (ISO 7816)
                            P1 = 0x02,  // SELECT (ISO 7816)
                            P2 = 0x0C,  // No data in response (ISO 7816)
                            Data = new byte[] { 0x05, 0x20 } // 0520 : identification
                        };
                        sw12OkSelect = _isoReaderPCSC.Transmit(cmdSelectEF) is { SW1: 0x90, SW2: 0x00 };
                    }
                    if (!sw12OkSelect)
                        return null;
                    
                    RapporterProgression(60, "Lecture des données d'identification...");
                    
                    // Étape 3 : READ BINARY pour lire le contenu du fichier sélectionné
                    var dataIdentification = new List<byte>();
                    ushort offset = 0;
                    byte maxRead = 0xFF;

                    // Lire le contenu du fichier
                    while (offset < 1024)
                    {
                        // Toujours partir en lecture longue (0xFF)
                        var cmdRead = new CommandApdu(IsoCase.Case2Short, SCardProtocol.T0 | SCardProtocol.T1)
                        {
                            CLA = 0x00,
                            INS = 0xB0, // READ BINARY
                            P1  = (byte)((offset >> 8) & 0xFF),     // P1 = High byte
                            P2  = (byte)(offset & 0xFF),            // P2 = Low byte
                            Le  = maxRead                           // Essaye 0xFF d'abord, puis 0x01 si 0x67xx
                        };

                        var responseRead = _isoReaderPCSC.Transmit(cmdRead);
                        byte[] dataRead = responseRead.GetData();
                        
                        // Si erreur 0x67xx (longueur incorrecte) -> on ajuste Le
                        if (responseRead.SW1 == 0x67)
                        {
                            // Relance avec Le=0x01 (lecture minimale) puis augmente progressivement
                            for (int attempt = 1; attempt <= 0xFF; attempt++)
                            {
                                maxRead = (byte)attempt;
                                cmdRead = new CommandApdu(IsoCase.Case2Short, SCardProtocol.T0 | SCardProtocol.T1)
                                {
                                    CLA = 0x00,
                                    INS = 0xB0,
                                    P1  = (byte)((offset >> 8) & 0xFF),
                                    P2  = (byte)(offset & 0xFF),
                                    Le  = maxRead
                                };
                                responseRead = _isoReaderPCSC.Transmit(cmdRead);
                                dataRead = responseRead.GetData();
                                if (responseRead.SW1 == 0x90) break;
                            }
                        }

                        // Succès → accumulation et avance
                        if (responseRead is { SW1: 0x90, SW2: 0x00 } && dataRead != null && dataRead.Length > 0)
                        {
                            dataIdentification.AddRange(dataRead);
                            // The offset is a ushort, so adding the chunk length wraps past 65535,
                            // but the loop bound of 1024 stops reading long before that.
                            offset += (ushort)dataRead.Length;

                            // Fin de fichier (retour partiel)
                            if (dataRead.Length < maxRead)
                                break;
                        }
                        else if (responseRead.SW1 == 0x6B)
                        {
                            // Offset hors zone ou lecture terminée
                            break;
                        }
                        else
                        {
                            // Toute autre erreur
                            break;
                        }
                    }
                    
                    RapporterProgression(80, "Parsing des données...");
                    
                    // Parser les données
                    var conducteur = TachygrapheParser.ParserIdentification(dataIdentification.ToArray());
                    
                    if (conducteur != null)
                    {
                        // This driver is cached here because the distance, activity and JSON
                        // export methods later read its card issue date and identity from this
                        // field.
                        _conducteurActuel = conducteur;
                        RapporterProgression(100, "Lecture terminée");
                        
                        CarteDetectee?.Invoke(this, new CarteDetecteeEventArgs
                        {
                            NumeroCarteConducteur = conducteur.NumeroCarteConduite,
                            NomConducteur = conducteur.NomComplet
                        });
                        
                        return conducteur;
                    }
                }
            }
            catch (Exception)
            {
                // Erreur lors de la lecture
            }

            return null;
        }

        /// <summary>
        /// Lit les distances quotidiennes d'utilisation (avec dates réelles calculées)
        /// </summary>
        public async Task<List<DistanceQuotidienne>> LireDistancesQuotidiennesAsync()
        {
            try
            {
                await Task.Delay(10);

                // Distances come only from activity bytes cached by an earlier LireActivitesAsync
                // call. Until that call has happened, the list is always empty.
                if (_dernieresDonneesActivites == null || _dernieresDonneesActivites.Length == 0)
                {
                    // Aucune donnée d'activité disponible - retourner une liste vide
                    return new List<DistanceQuotidienne>();
                }

                // Utiliser la date de délivrance de la carte comme date de référence
                DateTime? dateReference = _conducteurActuel?.DateDelivranceCarte;
                
                // Parser les distances depuis les données d'activité
                var distances = TachygrapheParser.ParserDistancesQuotidiennes(_dernieresDonneesActivites, conducteurId: 1, dateDelivranceCarte: dateReference);
                
                return distances;
            }
            catch (Exception)
            {
                // Erreur lors de la lecture
            }

            return new List<DistanceQuotidienne>();
        }

        /// <summary>
        /// Export JSON : synthèse des activités (heures + km)
        /// </summary>
        private async Task SauvegarderActivitesJsonAsync(List<Activite> activites)
        {
            try
            {
                var dossierExport = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GestionHeuresConduite",
                    "exports"
                );

                if (!Directory.Exists(dossierExport))
                {
                    Directory.CreateDirectory(dossierExport);
                }

                var horodatage = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var nomFichier = $"activites_parsees_{horodatage}.json";
                var cheminFichier = Path.Combine(dossierExport, nomFichier);

                // SÉPARER HEURES et KM : Créer des plages séparées pour exploitation précise
                var activitesDetail = activites.Select(a => 
                    new {
                        // Horaires CONVERSION en double format : local + UTC
                        dateHeureDebut_Local = a.DateHeureDebut,
                        dateHeureFin_Local = a.DateHeureFin,
                        dateHeureDebut_UTC = a.DateHeureDebut.ToUniversalTime(),
                        dateHeureFin_UTC = a.DateHeureFin.ToUniversalTime(),
                        // Type et durée
                        type = a.TypeActivite.ToString(),
                        duree_minutes = a.DureeMinutes,
                        // KM sur la même plage
                        distance_km = a.DistanceKm,
                        // Référence conducteur
                        id_conducteur = a.ConducteurId,
                        // Champs additionnels pour exploitation CSV/graphiques
                        date = a.DateHeureDebut.Date,
                        dateFin = a.DateHeureFin.Date,
                        heureDebut = a.DateHeureDebut.TimeOfDay,
                        heureFin = a.DateHeureFin.TimeOfDay,
                        jourFerie = (a.DateHeureDebut.Date != a.DateHeureFin.Date)
                    }
                ).ToList();

                var export = new 
                {
                    dateExport = DateTime.Now,
                    nombreActivites = activites.Count,
                    conducteur = _conducteurActuel != null ? new
                    {
                        carte = _conducteurActuel.NumeroCarteConduite,
                        nom = _conducteurActuel.NomComplet,
                        dateDelivranceCarte = _conducteurActuel.DateDelivranceCarte,
                        dateExpirationCarte = _conducteurActuel.DateExpirationCarte
                    } : null,
                    activites = activitesDetail
                };

                var json = System.Text.Json.JsonSerializer.Serialize(export, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                });

                // A timestamp to the second in the file name keeps exports from overwriting each
                // other, unless two exports run within the same second.
                await File.WriteAllTextAsync(cheminFichier, json);
            }
            catch (Exception)
            {
                // ⚠️ Erreur lors de l'export JSON
            }
        }

        /// <summary>
        /// Lit les activités depuis la carte
        /// </summary>
        public async Task<List<Activite>> LireActivitesAsync(DateTime? dateDebut = null, DateTime? dateFin = null)
        {
            if (!_estConnecte)
                return new List<Activite>();

            try
            {
                RapporterProgression(10, "Lecture des fichiers d'activité...");
                await Task.Delay(200);

                if (_isoReaderPCSC != null)
                {
                    RapporterProgression(30, "Exploration de la structure de la carte...");
                    
                    // Sélectionner l'application tachygraphe
                    var cmdSelectApp = new CommandApdu(IsoCase.Case3Short, SCardProtocol.T0 | SCardProtocol.T1)
                    {
                        CLA = 0x00,
                        INS = 0xA4, // SELECT
                        P1 = 0x04,  // Select by DF name
                        P2 = 0x0C,  // No data in response
                        Data = TachygrapheAPDU.AID_TACHOGRAPHE
                    };
                    
                    var responseSelect = _isoReaderPCSC.Transmit(cmdSelectApp);
                    
                    // Si l'application est sélectionnée, sélectionner le fichier des activités
                    if (responseSelect.SW1 == 0x90 && responseSelect.SW2 == 0x00)
                    {
                        var cmdSelectFile = new CommandApdu(IsoCase.Case3Short, SCardProtocol.T0 | SCardProtocol.T1)
                        {
                            CLA = 0x00,
                            INS = 0xA4, // SELECT
                            P1 = 0x02,  // SELECT FILE
                            P2 = 0x0C,  // No data in response
                            Data = new byte[] { 0x05, 0x04 } // 0504 pour activités
                        };
                        
                        responseSelect = _isoReaderPCSC.Transmit(cmdSelectFile);
                    }
                    
                    // This flag reflects the last SELECT that was sent, which is the EF select
                    // when the application select succeeded. Nothing is read when it failed.
                    bool sw12OkSelect = responseSelect.SW1 == 0x90 && responseSelect.SW2 == 0x00;
                    if (!sw12OkSelect)
                        return new List<Activite>();
                    
                    RapporterProgression(50, "Lecture des données d'activité...");
                    
                    var donneesActivites = new List<byte>();
                    ushort offset = 0;
                    int maxIterations = 500;
                    
                    for (int i = 0; i < maxIterations; i++)
                    {
                        var cmdRead = TachygrapheAPDU.ReadBinary(offset, 0xFF); // 0xFF pour lire plus par appel
                        var responseRead = _isoReaderPCSC.Transmit(cmdRead);
                        
                        // Any status other than 9000 ends the read and keeps the bytes gathered so
                        // far, which are then parsed as they are.
                        if (responseRead.SW1 != 0x90 || responseRead.SW2 != 0x00)
                            break;
                        
                        var dataRead = responseRead.GetData();
                        if (dataRead == null || dataRead.Length == 0)
                            break;
                        
                        donneesActivites.AddRange(dataRead);
                        offset += (ushort)dataRead.Length;
                        
                        // A full 255-byte chunk means more data may follow. A shorter one means
                        // the end of the file. The 500-iteration cap bounds the read at about 127
                        // KB, well before the ushort offset could wrap.
                        if (dataRead.Length < 0xFF)
                            break; // Fin du fichier (lecture partielle)
                    }
                    
                    RapporterProgression(80, "Parsing des activités...");

                    // Parser les activités
                    var donneesArray = donneesActivites.ToArray();
                    
                    // Sauvegarder les données pour extraction distances quotidiennes
                    _dernieresDonneesActivites = donneesArray;
                    
                    // Sauvegarder dans le cache pour l'utiliser dans ParserEvenements
                    _donneesActivitesCache = donneesArray;
                    
                    // Date de délivrance comme fallback pour la date réelle
                    DateTime? dateDelivranceCarte = _conducteurActuel?.DateDelivranceCarte;
                    
                    // The driver id is always passed as 1 here. If the parser finds no activities,
                    // the method falls through and returns an empty list without a final progress
                    // report.
                    var activites = TachygrapheParser.ParserActivitesFrancaises(donneesArray, 1, dateDelivranceCarte);
                    // Only activities starting within the requested dates are returned.
                    activites = activites.Where(a => (dateDebut == null || a.DateHeureDebut >= dateDebut) && (dateFin == null || a.DateHeureDebut <= dateFin)).ToList();
                    
                    if (activites.Count > 0)
                    {
                        await SauvegarderActivitesJsonAsync(activites);
                        RapporterProgression(100, $"{activites.Count} activités lues");
                        return activites;
                    }
                }
            }
            catch (Exception)
            {
                // Erreur lors de la lecture
            }

            return new List<Activite>();
        }

        /// <summary>
        /// Lit les véhicules utilisés depuis la carte
        /// Séquence : SELECT AID → SELECT EF (0505) → READ BINARY
        /// </summary>
        public async Task<List<Vehicule>> LireVehiculesUtilisesAsync()
        {
            if (!_estConnecte)
                return new List<Vehicule>();

            try
            {
                RapporterProgression(10, "Lecture des véhicules utilisés...");
                await Task.Delay(200);

                if (_isoReaderPCSC != null)
                {
                    RapporterProgression(30, "Sélection du fichier véhicules...");
                    
                    // Sélectionner l'application tachygraphe
                    var cmdSelectApp = new CommandApdu(IsoCase.Case3Short, SCardProtocol.T0 | SCardProtocol.T1)
                    {
                        CLA = 0x00,
                        INS = 0xA4, // SELECT
                        P1 = 0x04,  // Select by DF name
                        P2 = 0x0C,  // No data in response
                        Data = TachygrapheAPDU.AID_TACHOGRAPHE
                    };
                    
                    var responseSelect = _isoReaderPCSC.Transmit(cmdSelectApp);
                    
                    if (responseSelect.SW1 == 0x90 && responseSelect.SW2 == 0x00)
                    {
                        // EF VÉHICULES
                        var cmdSelectEF = TachygrapheAPDU.SelectEF(TachygrapheAPDU.FileIds.VEHICLES_USED);
                        var responseEF = _isoReaderPCSC.Transmit(cmdSelectEF);
                        
                        if (responseEF.SW1 == 0x90 && responseEF.SW2 == 0x00)
                        {
                            RapporterProgression(50, "Lecture des données véhicules...");
                            
                            // Lire le contenu
                            var dataVehicules = new List<byte>();
                            ushort offset = 0;
                            // The loop is capped at 100 chunks of 255 bytes, which bounds the read
                            // at about 25 KB.
                            int maxIterations = 100;
                            
                            for (int i = 0; i < maxIterations; i++)
                            {
                                var cmdRead = TachygrapheAPDU.ReadBinary(offset, 0xFF);
                                var responseRead = _isoReaderPCSC.Transmit(cmdRead);
                                
                                if (responseRead.SW1 != 0x90 || responseRead.SW2 != 0x00)
                                    break;
                                
                                var dataRead = responseRead.GetData();
                                if (dataRead == null || dataRead.Length == 0)
                                    break;
                                
                                dataVehicules.AddRange(dataRead);
                                offset += (ushort)dataRead.Length;
                                
                                if (dataRead.Length < 255)
                                    break;
                            }
                            
                            RapporterProgression(80, "Parsing des véhicules...");
                            
                            var vehicules = TachygrapheParser.ParserVehiculesUtilises(dataVehicules.ToArray());
                            
                            RapporterProgression(100, $"{vehicules.Count} véhicules trouvés");
                            
                            return vehicules;
                        }
                    }
                }
                
                return new List<Vehicule>();
            }
            catch (Exception)
            {
                return new List<Vehicule>();
            }
        }

        /// <summary>
        /// Lit les événements depuis la carte
        /// Séquence : SELECT AID → SELECT EF (0503) → READ BINARY
        /// </summary>
        public async Task<List<Evenement>> LireEvenementsAsync()
        {
            if (!_estConnecte)
                return new List<Evenement>();

            try
            {
                RapporterProgression(10, "Lecture des événements...");
                await Task.Delay(200);

                if (_isoReaderPCSC != null)
                {
                    try
                    {
                        // 1️⃣ SELECT APPLICATION
                        var cmdSelectApp = new CommandApdu(IsoCase.Case3Short, SCardProtocol.T0 | SCardProtocol.T1)
                        {
                            CLA = 0x00,
                            INS = 0xA4, // SELECT
                            P1 = 0x04,  // Select by DF name
                            P2 = 0x0C,  // No data in response
                            Data = TachygrapheAPDU.AID_TACHOGRAPHE
                        };
                        var responseSelect = _isoReaderPCSC.Transmit(cmdSelectApp);
                        
                        // 2️⃣ SELECT EF 0503 pour les événements
                        var cmdSelectEfDirect = new CommandApdu(IsoCase.Case3Short, SCardProtocol.T0 | SCardProtocol.T1)
                        {
                            CLA = 0x00,
                            INS = 0xA4, // SELECT
                            P1 = 0x02,  // SELECT FILE
                            P2 = 0x0C,  // No data in response
                            Data = new byte[] { 0x05, 0x03 } // 0503 pour événements
                        };
                        responseSelect = _isoReaderPCSC.Transmit(cmdSelectEfDirect);
                        
                        // Only the EF select is checked. The application select result is
                        // overwritten by this response, so a failed AID select still lets the read
                        // go ahead whenever the EF select succeeds.
                        if (responseSelect.SW1 != 0x90 || responseSelect.SW2 != 0x00)
                        {
                            return new List<Evenement>();
                        }
                        
                        // 3️⃣ READ BINARY
                        var dataEvenements = new List<byte>();
                        ushort offset = 0;
                        int tailleLecture = 255; // Lecture par blocs de 255 octets
                        
                        // The loop stops once the offset reaches 288. A read that starts below 288
                        // can still return a full 255 bytes, so up to 510 bytes can be collected
                        // in total.
                        while (offset < 288)
                        {
                            var cmdRead = TachygrapheAPDU.ReadBinary(offset, (byte)tailleLecture);
                            var responseRead = _isoReaderPCSC.Transmit(cmdRead);
                            
                            // The status word is not checked in this loop. An error response with
                            // no data ends the loop through the empty-data test below.
                            var dataRead = responseRead.GetData();
                            
                            // FIN de fichier si pas de données
                            if (dataRead == null || dataRead.Length == 0)
                            {
                                break;
                            }
                            
                            dataEvenements.AddRange(dataRead);
                            offset += (ushort)dataRead.Length;
                            
                            // Fin de fichier si lecture partielle (< 255 octets)
                            if (dataRead.Length < tailleLecture)
                            {
                                break;
                            }
                        }
                        
                        // 4️⃣ PASSER les données à ParserEvenements
                        var donneesArray = dataEvenements.ToArray();
                        
                        // Si aucune donnée lue, aucun événement
                        if (donneesArray.Length == 0)
                        {
                            return new List<Evenement>();
                        }
                        
                        // Passer aussi les activités au parseur
                        // The current driver's Id is used when a driver is known, otherwise 1.
                        var evenements = TachygrapheParser.ParserEvenements(donneesArray, _conducteurActuel?.Id ?? 1, _donneesActivitesCache);
                        
                        RapporterProgression(100, $"{evenements.Count} événements lus");
                        
                        return evenements;
                    }
                    catch (Exception)
                    {
                        // Essayer de synthétiser des événements depuis les activités
                        if (_donneesActivitesCache != null)
                        {
                            return TachygrapheParser.ParserEvenements(new byte[0], _conducteurActuel?.Id ?? 1, _donneesActivitesCache);
                        }
                    }
                }
                
                // Retourner une liste vide plutôt que null
                return new List<Evenement>();
            }
            catch (Exception)
            {
                // Erreur lors de la lecture
                return new List<Evenement>();
            }
        }

        /// <summary>
        /// Envoie une commande de test au lecteur
        /// </summary>
        private async Task EnvoyerCommandeTestAsync()
        {
            if (_portSerie == null || !_portSerie.IsOpen)
                return;

            try
            {
                // Commande de test
                byte[] commandeTest = { 0x00 };
                _portSerie.Write(commandeTest, 0, commandeTest.Length);
                
                await Task.Delay(100); // Attendre une courte réponse
            }
            catch
            {
                // Ignorer les erreurs de test
            }
        }
        
        /// <summary>
        /// Rapporte la progression de la lecture
        /// </summary>
        private void RapporterProgression(int pourcentage, string message)
        {
            ProgressionLecture?.Invoke(this, new ProgressionLectureEventArgs
            {
                Pourcentage = pourcentage,
                Message = message
            });
        }
    }
}
