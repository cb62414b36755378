/*
 * Collects a support request from a form and optionally attaches an exported log file and an
 * anonymized copy of the SQLite database. It posts everything as multipart form data to an HTTP
 * endpoint that creates a Discord ticket channel. EnvoyerTicketAsync drives the sequence: it
 * validates the form, builds a list of temporary (name, path) attachments, and hands that list to
 * EnvoyerVersDiscordAsync. Its finally block then deletes every listed file. EstEnvoi,
 * ProgressionEnvoi and MessageProgression hold the progress the view shows while a send runs.
 * Feedback goes through the main window's MainViewModel notifications, and failures are logged
 * through LogService.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GestionHeuresConduite.Data;
using GestionHeuresConduite.Models;
using GestionHeuresConduite.Services;
using Microsoft.EntityFrameworkCore;

namespace GestionHeuresConduite.ViewModels
{
    public partial class SupportViewModel : ViewModelBase
    {
        private readonly GestionHeuresContext _context;
        private readonly Conducteur _conducteur;

        // URL du bot Discord API
        private static string DISCORD_BOT_API_URL => Environment.GetEnvironmentVariable("TALSANEX_SUPPORT_URL") ?? "http://bot.support-tickets.example";
        
        // Lien d'invitation du serveur Discord (pour rejoindre)
        private const string DISCORD_SERVER_INVITE = "https://discord.gg/EXAMPLE_INVITE";

        // Propriétés du ticket
        private string _pseudoDiscord = "";
        private string _email = "";
        private string _typeSupport = "Bug";
        private string _messageSupport = "";
        /// <summary>
        /// Logs are attached by default and the database copy is opt-in; after a successful send,
        /// EnvoyerTicketAsync puts both flags back to these defaults.
        /// </summary>
        private bool _inclureLogs = true;
        private bool _inclureBaseDonnees = false;

        // État de l'interface
        private bool _estEnvoi = false;
        /// <summary>
        /// Progress only takes the steps 0, 20, 40, 70 and 100, and only EnvoyerTicketAsync writes
        /// it; the 20 and 40 steps are skipped when their attachment is not requested.
        /// </summary>
        private int _progressionEnvoi = 0;
        private string _messageProgression = "";

        public string PseudoDiscord 
        { 
            get => _pseudoDiscord; 
            set => SetProperty(ref _pseudoDiscord, value); 
        }

        public string Email 
        { 
            get => _email; 
            set => SetProperty(ref _email, value); 
        }

        public string MessageSupport 
        { 
            get => _messageSupport; 
            set => SetProperty(ref _messageSupport, value); 
        }

        public bool InclureLogs 
        { 
            get => _inclureLogs; 
            set => SetProperty(ref _inclureLogs, value); 
        }

        public bool InclureBaseDonnees 
        { 
            get => _inclureBaseDonnees; 
            set => SetProperty(ref _inclureBaseDonnees, value); 
        }

        public string TypeSupport 
        { 
            get => _typeSupport; 
            set => SetProperty(ref _typeSupport, value); 
        }

        public bool EstEnvoi 
        { 
            get => _estEnvoi; 
            set 
            { 
                SetProperty(ref _estEnvoi, value);
                // PeutEnvoyer is computed from EstEnvoi and has no backing field, so its change
                // must be raised by hand on every write here or bindings on it would never
                // refresh.
                OnPropertyChanged(nameof(PeutEnvoyer));
            }
        }

        public bool PeutEnvoyer => !EstEnvoi;

        public int ProgressionEnvoi 
        { 
            get => _progressionEnvoi; 
            set => SetProperty(ref _progressionEnvoi, value); 
        }

        public string MessageProgression 
        { 
            get => _messageProgression; 
            set => SetProperty(ref _messageProgression, value); 
        }

        /// <summary>
        /// Display labels offered for the support type; whatever string ends up in TypeSupport is
        /// sent unchanged to the bot as type_support.
        /// </summary>
        public ObservableCollection<string> TypesSupport { get; } = new()
        {
            "🐛 Signaler un bug",
            "❓ Poser une question",
            "💡 Suggérer une fonctionnalité",
            "📊 Problème de données"
        };

        public SupportViewModel(GestionHeuresContext context, Conducteur conducteur)
        {
            _context = context;
            _conducteur = conducteur;
        }

        /// <summary>
        /// The toolkit generates an EnvoyerTicketCommand from this method, dropping the Async
        /// suffix. Both checks run before the try, so a missing field returns early without setting
        /// EstEnvoi, exporting anything or touching files.
        /// </summary>
        [RelayCommand]
        private async Task EnvoyerTicketAsync()
        {
            // Whitespace-only input counts as empty; each missing field shows a warning
            // notification and stops the send.
            if (string.IsNullOrWhiteSpace(PseudoDiscord))
            {
                var mainViewModel = Application.Current.MainWindow?.DataContext as MainViewModel;
                mainViewModel?.AfficherNotification("Support", "Le pseudo Discord est obligatoire pour créer un ticket de support.", "warning", false, "", "", null, null);
                return;
            }

            if (string.IsNullOrWhiteSpace(MessageSupport))
            {
                var mainViewModel = Application.Current.MainWindow?.DataContext as MainViewModel;
                mainViewModel?.AfficherNotification("Support", "Veuillez décrire votre problème.", "warning", false, "", "", null, null);
                return;
            }

            // Declared outside the try so the finally block can delete every file added so far,
            // whichever later step throws.
            var fichiersJoints = new List<(string nom, string chemin)>();
            try
            {
                EstEnvoi = true;
                ProgressionEnvoi = 0;
                MessageProgression = "Préparation du ticket...";

                // 1. Export des logs si demandé
                if (InclureLogs)
                {
                    ProgressionEnvoi = 20;
                    MessageProgression = "Export des logs...";
                    
                    // The second-resolution timestamp keeps successive exports in the temp folder
                    // apart; the file is attached under the fixed name logs.txt whatever its path.
                    var logsPath = Path.Combine(Path.GetTempPath(), $"talsanex_logs_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                    // A false result just leaves the logs out of the attachment list; the ticket
                    // is still sent without them.
                    var logsSuccess = LogService.ExporterLogs(logsPath);
                    
                    if (logsSuccess)
                    {
                        fichiersJoints.Add(("logs.txt", logsPath));
                    }
                }

                // 2. Export de la base de données si demandé (anonymisée)
                if (InclureBaseDonnees)
                {
                    ProgressionEnvoi = 40;
                    MessageProgression = "Anonymisation de la base de données...";
                    
                    LogService.Info("🔄 Début anonymisation base de données");
                    // AnonymiserBaseDonneesAsync returns null instead of throwing on any failure,
                    // so a missing or unreadable database only logs an error and the ticket
                    // proceeds without that attachment.
                    var dbPath = await AnonymiserBaseDonneesAsync();
                    
                    if (!string.IsNullOrEmpty(dbPath))
                    {
                        LogService.Info($"✅ Base de données ajoutée aux fichiers : {dbPath}");
                        fichiersJoints.Add(("database_anonymized.db", dbPath));
                    }
                    else
                    {
                        LogService.Error("❌ Échec anonymisation base de données");
                    }
                }

                // 3. Envoi du ticket
                ProgressionEnvoi = 70;
                MessageProgression = "Envoi vers Discord...";

                LogService.Info($"📤 Envoi de {fichiersJoints.Count} fichier(s) vers Discord");
                foreach (var (nom, chemin) in fichiersJoints)
                {
                    LogService.Info($"  - {nom}: {chemin}");
                }

                // On failure this call logs, shows its own notification and rethrows, which skips
                // the success steps below and lands in the catch of this method.
                await EnvoyerVersDiscordAsync(fichiersJoints);

                ProgressionEnvoi = 100;
                MessageProgression = "Ticket envoyé avec succès !";

                var mainViewModel = Application.Current.MainWindow?.DataContext as MainViewModel;
                mainViewModel?.AfficherNotification("Support", "Votre ticket a été envoyé avec succès !\n\nVous recevrez une réponse sur Discord.", "success", false, "", "", null, null);

                // The two-second pause keeps the 100% progress and success text visible before the
                // reset; EstEnvoi is still true meanwhile, so PeutEnvoyer stays false and blocks a
                // second send.
                await Task.Delay(2000);

                // Reset du formulaire
                MessageSupport = "";
                // PseudoDiscord, Email and TypeSupport are kept for the next ticket; only the
                // message and the two attachment choices return to their defaults.
                InclureLogs = true;
                InclureBaseDonnees = false;
            }
            catch (Exception ex)
            {
                // Validation has already passed here, so this catches export, copy, HTTP and
                // bot-reported errors alike and shows the exception message.
                var mainViewModel = Application.Current.MainWindow?.DataContext as MainViewModel;
                mainViewModel?.AfficherNotification("Erreur Support", $"Erreur lors de l'envoi du ticket :\n\n{ex.Message}", "error", false, "", "", null, null);
                LogService.Error("Erreur envoi ticket support", ex);
            }
            finally
            {
                // Runs after success and after failure, re-enabling sending before the temporary
                // files are removed.
                EstEnvoi = false;

                // Nettoyer les fichiers temporaires, que l'envoi ait réussi ou non
                foreach (var (_, chemin) in fichiersJoints)
                {
                    // Deletion errors are swallowed one file at a time, so a locked or already
                    // missing file does not stop cleanup of the others.
                    try { File.Delete(chemin); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns the path of an anonymized temporary copy of the first database found, or null on
        /// any failure; the original file is only copied, never opened through SQLite or modified
        /// here.
        /// </summary>
        private async Task<string> AnonymiserBaseDonneesAsync()
        {
            try
            {
                // Chercher la base de données dans plusieurs emplacements possibles
                var possiblePaths = new[]
                {
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GestionHeures.db"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gestion_heures.db"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "GestionHeures.db"),
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "gestion_heures.db"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Talsanex", "GestionHeures.db"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Talsanex", "gestion_heures.db"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talsanex", "GestionHeures.db"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talsanex", "gestion_heures.db"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GestionHeuresConduite", "gestion_heures.db")
                };

                // Candidates are probed in array order and the first existing file wins, so a
                // database beside the executable takes precedence over those in the user profile
                // folders.
                string? dbOriginal = null;
                foreach (var dbPath in possiblePaths)
                {
                    LogService.Info($"🔍 Recherche de la base de données : {dbPath}");
                    if (File.Exists(dbPath))
                    {
                        dbOriginal = dbPath;
                        LogService.Info($"✅ Base de données trouvée : {dbPath}");
                        break;
                    }
                }

                if (dbOriginal == null)
                {
                    LogService.Error("❌ Base de données non trouvée dans aucun emplacement");
                    return null;
                }

                // Créer une copie temporaire pour l'anonymisation
                var dbTemp = Path.Combine(Path.GetTempPath(), $"talsanex_db_anonymized_{Guid.NewGuid():N}.db");
                // The GUID in the copy's name gives every call its own file, so an earlier copy
                // never collides with this one.
                LogService.Info($"📁 Copie vers : {dbTemp}");
                
                // Copie avec retry en cas de fichier verrouillé
                bool copySuccess = false;
                // Up to 3 attempts, each failure followed by a 1-second wait, retrying only on an
                // IOException whose message mentions another process. Three failures cost about 3
                // seconds before the throw below; any other exception goes straight to the catch
                // and yields null.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        File.Copy(dbOriginal, dbTemp, true);
                        // The write-ahead log is copied beside the copy under the matching name so
                        // SQLite can apply changes not yet checkpointed into the main file when
                        // the copy is opened.
                        if (File.Exists(dbOriginal + "-wal")) File.Copy(dbOriginal + "-wal", dbTemp + "-wal", true);
                        copySuccess = true;
                        break;
                    }
                    catch (IOException ex) when (ex.Message.Contains("being used by another process"))
                    {
                        LogService.Warning($"Tentative {attempt + 1}/3 échouée, attente...");
                        await Task.Delay(1000);
                    }
                }
                
                if (!copySuccess)
                {
                    // This exception is caught by the method's own catch, so the caller still just
                    // receives null.
                    throw new Exception("Impossible de copier la base de données après 3 tentatives");
                }

                // Attendre que le fichier soit libéré
                await Task.Delay(500);

                // Anonymiser la copie
                var connectionString = $"Data Source={dbTemp};Pooling=False";
                // Pooling=False makes closing the connection release the file handle at once
                // instead of keeping it in a pool, so the copy can then be read for upload and
                // later deleted.
                using (var connection = new Microsoft.Data.Sqlite.SqliteConnection(connectionString))
                {
                    await connection.OpenAsync();

                    // Anonymiser les données conducteur
                    using (var command = connection.CreateCommand())
                    {
                        // Without a WHERE clause every Conducteurs row is rewritten, with values
                        // derived from Id: Id 7 becomes Nom 'Conducteur7' and NumeroCarteConduite
                        // 'ANON0007', and every row gets Prenom 'Anonyme' and the same birth date.
                        // No other table is changed.
                        command.CommandText = @"
                            UPDATE Conducteurs 
                            SET Nom = 'Conducteur' || Id,
                                Prenom = 'Anonyme',
                                NumeroCarteConduite = 'ANON' || printf('%04d', Id),
                                DateNaissance = '1990-01-01'";
                        await command.ExecuteNonQueryAsync();
                    }

                    await connection.CloseAsync();
                }
                
                // Attendre que la connexion soit complètement fermée
                await Task.Delay(1000);

                LogService.Info($"✅ Base de données anonymisée : {dbTemp}");
                // The caller owns this path and is responsible for deleting it once the ticket has
                // been sent.
                return dbTemp;
            }
            catch (Exception ex)
            {
                LogService.Error("Erreur anonymisation base de données", ex);
                return null;
            }
        }

        /// <summary>
        /// Builds a multipart request with a JSON part named ticket_data and one part per
        /// attachment, posts it to the bot endpoint, and treats a non-success status or a body
        /// without Success true as failure. Every failure is logged, shown as a notification and
        /// rethrown to the caller.
        /// </summary>
        private async Task EnvoyerVersDiscordAsync(List<(string nom, string chemin)> fichiers)
        {
            try
            {
                using var httpClient = new HttpClient();
                
                // The fichiers entries give each attachment's name and current size in bytes from
                // disk; FileInfo.Length throws FileNotFoundException if a listed path no longer
                // exists.
                var data = new
                {
                    pseudo_discord = PseudoDiscord,
                    email = Email,
                    type_support = TypeSupport,
                    message = MessageSupport,
                    version = GetVersion(),
                    os = Environment.OSVersion.VersionString,
                    timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    fichiers = fichiers.Select(f => new { nom = f.nom, taille = new FileInfo(f.chemin).Length }).ToArray()
                };

                // Serialized with default options, so the property names of the anonymous object
                // above are the exact JSON keys the bot receives.
                var json = JsonSerializer.Serialize(data);
                using var content = new MultipartFormDataContent();
                
                // Ajouter les métadonnées
                content.Add(new StringContent(json, Encoding.UTF8, "application/json"), "ticket_data");

                // Ajouter les fichiers
                for (int i = 0; i < fichiers.Count; i++)
                {
                    var (nom, chemin) = fichiers[i];
                    try
                    {
                        // Essayer de copier le fichier avant de le lire (évite les verrous)
                        var tempCopy = Path.Combine(Path.GetTempPath(), $"temp_{Guid.NewGuid():N}_{nom}");
                        byte[] fileBytes = null;
                        
                        try
                        {
                            // Tentative de copie avec retry
                            bool copySuccess = false;
                            // Five attempts with the same message-text filter as the database
                            // copy, each failure followed by a 1-second wait; any other copy error
                            // leaves at once through the catch of this attachment.
                            for (int attempt = 0; attempt < 5; attempt++)
                            {
                                try
                                {
                                    File.Copy(chemin, tempCopy, true);
                                    copySuccess = true;
                                    break;
                                }
                                catch (IOException ex) when (ex.Message.Contains("being used by another process"))
                                {
                                    LogService.Warning($"Copie fichier tentative {attempt + 1}/5 échouée: {nom}");
                                    await Task.Delay(1000);
                                }
                            }
                            
                            if (!copySuccess)
                            {
                                throw new Exception($"Impossible de copier le fichier {nom} après 5 tentatives");
                            }
                            
                            // Attendre que la copie soit terminée
                            await Task.Delay(500);
                            
                            // Lire depuis la copie temporaire
                            fileBytes = await File.ReadAllBytesAsync(tempCopy);
                            LogService.Info($"✅ Fichier {nom} lu avec succès via copie temporaire");
                        }
                        finally
                        {
                            // Nettoyer le fichier temporaire
                            try
                            {
                                if (File.Exists(tempCopy))
                                {
                                    File.Delete(tempCopy);
                                }
                            }
                            catch (Exception ex)
                            {
                                LogService.Warning($"Impossible de supprimer le fichier temporaire {tempCopy}: {ex.Message}");
                            }
                        }

                        // fileBytes is only set by a successful read; every failure above throws
                        // before reaching this line.
                        var fileContent = new ByteArrayContent(fileBytes);
                        // Part names follow list position: with both attachments, logs.txt goes as
                        // file0 and database_anonymized.db as file1; with only the database, it
                        // becomes file0.
                        content.Add(fileContent, $"file{i}", nom);
                    }
                    catch (Exception ex)
                    {
                        LogService.Error($"Erreur lecture fichier {nom}", ex);
                        // Wraps the failure with the attachment name; the original exception is
                        // logged just before but is not kept as an inner exception.
                        throw new Exception($"Erreur lors de la lecture du fichier {nom}: {ex.Message}");
                    }
                }

                // Envoyer vers l'API du bot Discord pour créer un ticket
                var response = await httpClient.PostAsync(DISCORD_BOT_API_URL + "/api/support/create-ticket", content);
                
                // The error body is read and put into the exception message, so its text also
                // drives the not-found check in the catch below.
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    throw new Exception($"Erreur API Bot: {response.StatusCode} - {errorContent}");
                }

                var responseContent = await response.Content.ReadAsStringAsync();
                LogService.Info($"📥 Réponse reçue du bot: {responseContent}");
                
                // A body of JSON null gives a null result, and both a null result and Success not
                // true lead to the error branch, which uses ErrorMessage or falls back to 'Erreur
                // inconnue'.
                var ticketResult = JsonSerializer.Deserialize<SupportTicketResult>(responseContent);
                LogService.Info($"📋 Résultat désérialisé: Success={ticketResult?.Success}, ChannelId={ticketResult?.ChannelId}");
                
                if (ticketResult?.Success == true)
                {
                    // ticketResult is known to be non-null here because Success was true, so its
                    // channel fields are read directly.
                    LogService.Info($"✅ Ticket support créé pour {PseudoDiscord} - Channel: {ticketResult.ChannelId}");
                    var mainViewModel = Application.Current.MainWindow?.DataContext as MainViewModel;
                    mainViewModel?.AfficherNotification(
                        "Support", 
                        $"🎫 Ticket créé avec succès !\n\n" +
                        $"**Channel:** #{ticketResult.ChannelName}\n" +
                        $"**ID:** {ticketResult.ChannelId}\n\n" +
                        $"Rejoignez votre channel privé pour suivre la conversation.\n" +
                        $"Lien serveur: {DISCORD_SERVER_INVITE}", 
                        "success", false, "", "", null, null);
                }
                else
                {
                    var errorMsg = ticketResult?.ErrorMessage ?? "Erreur inconnue";
                    throw new Exception($"Erreur création ticket: {errorMsg}");
                }
            }
            catch (Exception ex)
            {
                LogService.Error("Erreur envoi ticket support", ex);
                var mainViewModel = Application.Current.MainWindow?.DataContext as MainViewModel;

                // Errors are sorted by message text: any exception whose message contains 'non
                // trouvé' or 'not found', including ones built from the bot's error body or
                // ErrorMessage, is shown as an unknown-user warning with the invite link.
                if (ex.Message.Contains("non trouvé") || ex.Message.Contains("not found"))
                {
                    mainViewModel?.AfficherNotification(
                        "Utilisateur non trouvé",
                        $"❌ Utilisateur '{PseudoDiscord}' non trouvé sur le serveur Discord.\n\n" +
                        $"Vérifiez que :\n" +
                        $"• Votre pseudo est correct\n" +
                        $"• Vous êtes bien sur le serveur Discord\n" +
                        $"• Votre compte n'est pas désactivé\n\n" +
                        $"Rejoignez le serveur : {DISCORD_SERVER_INVITE}",
                        "warning", false, "", "", null, null);
                }
                else
                {
                    mainViewModel?.AfficherNotification("Erreur Support", $"Erreur lors de la création du ticket :\n\n{ex.Message}", "error", false, "", "", null, null);
                }

                // The rethrow stops the caller from running its success steps; EnvoyerTicketAsync
                // then skips the form reset and deletes the attachments in its finally block.
                throw;
            }
        }

        /// <summary>
        /// Returns the trimmed contents of version.txt beside the executable, or a fixed fallback
        /// string when that file is absent or reading it throws.
        /// </summary>
        private string GetVersion()
        {
            // Lire directement depuis version.txt en priorité
            try
            {
                var versionFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt");
                if (File.Exists(versionFile))
                {
                    return File.ReadAllText(versionFile).Trim();
                }
            }
            catch { }
            
            // Valeur par défaut
            return "1.0.10";
        }

        /// <summary>
        /// Ouvre le lien d'invitation Discord dans le navigateur
        /// </summary>
        [RelayCommand]
        private void OuvrirDiscord()
        {
            // UseShellExecute hands the link to the shell, which opens it in the registered
            // browser or handler; a failure is only logged, with no notification.
            try
            {
                Process.Start(new ProcessStartInfo 
                { 
                    FileName = DISCORD_SERVER_INVITE, 
                    UseShellExecute = true 
                });
            }
            catch (Exception ex)
            {
                LogService.Error("Erreur ouverture Discord", ex);
            }
        }
    }
}
