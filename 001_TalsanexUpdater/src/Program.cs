/*
 * Runs as a console updater that replaces an application's files from a zip archive and then
 * restarts the application. Main takes three positional arguments (app directory, archive path,
 * version) and calls the steps in a fixed order. It waits for the app process, copies user data
 * from the AppData folder to a temp backup, copies the archive's files over the app directory, and
 * puts the backup back. It then writes version.txt, starts a batch script that swaps in the new
 * updater once this one exits, relaunches the app and deletes the archive. A missing archive or an
 * exception escaping a step ends with relaunching whatever executable is in the app directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace TalsanexUpdater
{
    class Program
    {
        /// <summary>
        /// Path of updater.log. It stays empty until Main sets it, and LogToFile writes nothing
        /// while it is empty, so messages sent before then reach only the console.
        /// </summary>
        private static string _logFile = "";

        /// <summary>
        /// The log folder is created before the arguments are checked, so even an invocation with
        /// too few arguments leaves a log entry listing what was received.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // Créer le répertoire de logs
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "GestionHeuresConduite"
                );
                // CreateDirectory does nothing when the folder already exists. It has to run
                // before the first LogToFile call because File.AppendAllText does not create
                // missing folders, and LogToFile would silently drop the message.
                Directory.CreateDirectory(logDir);
                
                // The log sits in the same AppData folder as the user data that BackupUserData and
                // RestoreUserData copy.
                _logFile = Path.Combine(logDir, "updater.log");
                
                LogToFile("=== DÉMARRAGE DE LA MISE À JOUR ===");
                LogToFile("Arguments: " + string.Join(", ", args));
                
                Console.Title = "Talsanex - Mise à jour";
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("╔═══════════════════════════════════╗");
                Console.WriteLine("║   TALSANEX - MISE À JOUR AUTO      ║");
                Console.WriteLine("╚═══════════════════════════════════╝");
                Console.ResetColor();
                Console.WriteLine();
                
                // Debug : afficher les arguments reçus
                Console.WriteLine($"Arguments reçus ({args.Length}):");
                for (int i = 0; i < args.Length; i++)
                {
                    Console.WriteLine($"  [{i}] = '{args[i]}'");
                }
                Console.WriteLine();

                // With fewer than three arguments nothing is relaunched, because there is no app
                // directory to start from. Arguments past the third are ignored.
                if (args.Length < 3)
                {
                    Error("Arguments manquants");
                    Console.WriteLine("Usage: Updater.exe <app_directory> <zip_path> <version>");
                    Console.WriteLine("Fermeture dans 3 secondes...");
                    Thread.Sleep(3000);
                    return;
                }

                // Arguments are purely positional: the first is the install folder, the second the
                // archive and the third the version text written to version.txt.
                string appDirectory = args[0];
                string zipPath = args[1];
                string newVersion = args[2];

                Info($"Mise à jour vers v{newVersion}");
                Info($"Répertoire : {appDirectory}");
                Info($"Archive : {Path.GetFileName(zipPath)}");
                Info($"Chemin complet archive : {zipPath}");
                Info($"Répertoire de travail : {Directory.GetCurrentDirectory()}");
                Info($"Archive existe : {File.Exists(zipPath)}");

                // Vérification supplémentaire de l'archive
                if (!File.Exists(zipPath))
                {
                    Error($"❌ ERREUR : Archive non trouvée !");
                    Error($"Chemin recherché : {zipPath}");
                    Error($"Répertoire de l'application : {appDirectory}");
                    
                    // Lister les fichiers dans le répertoire de l'app pour debug
                    try
                    {
                        var files = Directory.GetFiles(appDirectory);
                        Error($"Fichiers disponibles dans {appDirectory} :");
                        foreach (var file in files)
                        {
                            Error($"  - {Path.GetFileName(file)}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Error($"Impossible de lister les fichiers : {ex.Message}");
                    }
                    
                    Error("❌ Mise à jour échouée - Relancement de l'ancienne version");
                    // Relaunching here means an update that never began still leaves the user with
                    // a running application.
                    RelaunchOldApplication(appDirectory);
                    return;
                }

                Console.WriteLine();
                Success("Étape 1/5 : Attente de la fermeture de l'application...");
                // The wait covers at most 10 seconds and only the first matching process, and the
                // steps continue whether or not it has exited. The one-second pause after it adds
                // a margin before any file is overwritten.
                WaitForProcessToClose("GestionHeuresConduite");
                Thread.Sleep(1000);

                Success("Étape 2/5 : Sauvegarde des données utilisateur...");
                // Backup and restore both work on the AppData folder, not on appDirectory.
                // Together they return the database, log and settings files to their
                // pre-extraction content, overwriting whatever is there at restore time.
                BackupUserData(appDirectory);
                Thread.Sleep(500);

                Success("Étape 3/5 : Extraction de la nouvelle version...");
                // On failure ExtractUpdate rolls back its own copies and rethrows, which jumps to
                // the catch below and skips every later step. The temp backup then stays in place
                // until the next run's BackupUserData deletes it.
                ExtractUpdate(zipPath, appDirectory);
                Thread.Sleep(500);

                Success("Étape 4/5 : Restauration des données utilisateur...");
                RestoreUserData(appDirectory);
                Thread.Sleep(500);

                Success("Étape 5/7 : Mise à jour de la version de l'application...");
                // The version file is written after the restore step. Its failure is only a
                // warning, so the remaining steps still run.
                UpdateApplicationVersion(appDirectory, newVersion);
                Thread.Sleep(500);

                Success("Étape 6/7 : Mise à jour de l'updater...");
                // This step extracts the whole archive a second time, so it must run before
                // CleanupDownloadedArchive deletes the zip.
                UpdateUpdaterSelf(appDirectory, zipPath);
                Thread.Sleep(500);

                Success("Étape 7/7 : Relancement de Talsanex...");
                // RelaunchApplication catches its own launch errors, so the archive cleanup below
                // runs even when the app could not be started.
                RelaunchApplication(appDirectory);
                
                Success("Nettoyage de l'archive téléchargée...");
                CleanupDownloadedArchive(zipPath);

                Success("\n✓ Mise à jour terminée avec succès !");
                
                LogToFile("=== MISE À JOUR TERMINÉE AVEC SUCCÈS ===");
                
                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                // Any exception from the steps ends here. An exception in the backup step leaves
                // the app directory untouched, and one from ExtractUpdate arrives after its
                // rollback.
                Error($"Erreur lors de la mise à jour : {ex.Message}");
                LogToFile($"EXCEPTION: {ex}");
                Console.WriteLine("\n❌ Mise à jour échouée - Relancement de l'ancienne version");
                // RelaunchOldApplication starts whatever executable is in args[0]. If a step after
                // extraction failed, that is already the new build.
                RelaunchOldApplication(args[0]);
            }
        }

        /// <summary>
        /// GetProcessesByName matches the name without the .exe extension. With no match the method
        /// returns at once. With several, only the first is waited on. WaitForExit returns false on
        /// timeout, and that result is ignored.
        /// </summary>
        static void WaitForProcessToClose(string processName)
        {
            var processes = Process.GetProcessesByName(processName);
            if (processes.Length > 0)
            {
                Info($"  Attente de la fermeture de {processName}.exe...");
                processes[0].WaitForExit(10000);
            }
        }

        /// <summary>
        /// The backup folder has a fixed name under the temp path and is deleted first, so files
        /// left by an earlier run cannot be restored by mistake. Each of the three files is copied
        /// only if it exists, so a missing database, log or settings file is skipped here and, in
        /// turn, during restore.
        /// </summary>
        static void BackupUserData(string appDirectory)
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "TalsanexBackup");
            
            if (Directory.Exists(tempDir))
                Directory.Delete(tempDir, true);
            
            Directory.CreateDirectory(tempDir);

            string userDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GestionHeuresConduite"
            );

            string dbSource = Path.Combine(userDataDir, "GestionHeuresConduite.db");
            if (File.Exists(dbSource))
            {
                File.Copy(dbSource, Path.Combine(tempDir, "GestionHeuresConduite.db"), true);
                Info("  → Base de données sauvegardée");
            }

            string logSource = Path.Combine(userDataDir, "GestionHeuresConduite.log");
            if (File.Exists(logSource))
            {
                File.Copy(logSource, Path.Combine(tempDir, "GestionHeuresConduite.log"), true);
                Info("  → Logs sauvegardés");
            }

            string settingsSource = Path.Combine(userDataDir, "settings.json");
            if (File.Exists(settingsSource))
            {
                File.Copy(settingsSource, Path.Combine(tempDir, "settings.json"), true);
                Info("  → Paramètres sauvegardés");
            }
        }

        /// <summary>
        /// Extracts the archive to a fresh temp folder, then copies each file into appDirectory one
        /// at a time. Before overwriting an existing file it saves that file to a second temp
        /// folder, and it records every relative path it has written. The catch block uses this
        /// list to put the previous build back before rethrowing.
        /// </summary>
        static void ExtractUpdate(string zipPath, string appDirectory)
        {
            Info($"  Vérification de l'archive : {zipPath}");
            Info($"  Archive existe : {File.Exists(zipPath)}");
            
            if (!File.Exists(zipPath))
            {
                Error($"Archive non trouvée : {zipPath}");
                Error($"Répertoire de travail : {Directory.GetCurrentDirectory()}");
                Error($"Répertoire de l'application : {appDirectory}");
                
                // Essayer de lister les fichiers dans le répertoire de l'app
                try
                {
                    var files = Directory.GetFiles(appDirectory);
                    Error($"Fichiers trouvés dans {appDirectory} :");
                    foreach (var file in files)
                    {
                        Error($"  - {Path.GetFileName(file)}");
                    }
                }
                catch (Exception ex)
                {
                    Error($"Impossible de lister les fichiers : {ex.Message}");
                }
                
                throw new FileNotFoundException($"Archive non trouvée : {zipPath}");
            }

            Info($"  Extraction de {Path.GetFileName(zipPath)}...");
            // Integer division truncates. A 3,500,000-byte archive gives 3,500,000 / 1024 = 3417,
            // then 3417 / 1024 = 3, so it shows 3 MB, and anything under 1 MiB shows 0.
            Info($"  Taille de l'archive : {new FileInfo(zipPath).Length / 1024 / 1024} MB");

            // Fichiers de l'application déjà remplacés ou ajoutés, et copie de ceux qu'ils
            // remplacent, pour remettre l'ancienne version entière si la copie échoue
            var fichiersCopies = new List<string>();
            // A new Guid gives each run its own backup folder. The folder is created only when the
            // first existing file is saved (see the CreateDirectory call inside the copy loop),
            // which is why its deletion below checks that it exists.
            string sauvegardeDir = Path.Combine(Path.GetTempPath(), $"TalsanexAncien_{Guid.NewGuid()}");

            try
            {
                // Exclure l'updater pendant la copie
                string updaterExeName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
                
                // Créer un répertoire temporaire pour l'extraction
                string tempExtractDir = Path.Combine(Path.GetTempPath(), $"TalsanexExtract_{Guid.NewGuid()}");
                // ExtractToDirectory throws if a target file already exists, so extraction always
                // goes into a newly named, empty folder.
                Directory.CreateDirectory(tempExtractDir);
                
                // The extraction folder is removed only after the copy loop finishes without an
                // exception.
                Info($"  Extraction temporaire vers : {tempExtractDir}");
                
                // Extraire toute l'archive dans le répertoire temporaire
                ZipFile.ExtractToDirectory(zipPath, tempExtractDir);
                
                // Copier tous les fichiers sauf ceux qui sont protégés
                var allFiles = Directory.GetFiles(tempExtractDir, "*", SearchOption.AllDirectories);
                
                // Every file in the archive is visited, subfolders included. Its relative path is
                // kept, so for example Extract_x\lib\a.dll becomes lib\a.dll and lands in
                // appDirectory\lib\a.dll.
                foreach (var sourceFile in allFiles)
                {
                    string relativePath = Path.GetRelativePath(tempExtractDir, sourceFile);
                    string destinationFile = Path.Combine(appDirectory, relativePath);
                    
                    // Créer le répertoire de destination si nécessaire
                    string? destDir = Path.GetDirectoryName(destinationFile);
                    // GetDirectoryName returns null only for a root path. Missing subfolders are
                    // created so that File.Copy can write into them.
                    if (destDir != null && !Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }
                    
                    // Protéger l'updater en cours d'exécution
                    if (Path.GetFileName(sourceFile).Equals(updaterExeName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Matching is by file name only and ignores case. A file named like the
                        // running updater is therefore skipped in any subfolder, and
                        // UpdateUpdaterSelf replaces the updater later.
                        Info($"  → Ignoré (updater) : {Path.GetFileName(sourceFile)} - On garde l'ancien");
                        continue; // On ne remplace PAS l'updater
                    }
                    
                    // Vérifier aussi la destination
                    string destFileName = Path.GetFileName(destinationFile);
                    if (destFileName.Equals(updaterExeName, StringComparison.OrdinalIgnoreCase))
                    {
                        Info($"  → Ignoré (updater cible) : {Path.GetFileName(sourceFile)}");
                        continue;
                    }
                    
                    try
                    {
                        // Only files that already exist are saved. A new file has no saved copy,
                        // and on rollback that absence tells the catch block to delete it.
                        if (File.Exists(destinationFile))
                        {
                            // The saved copy mirrors the relative path, so lib\a.dll is saved as
                            // sauvegardeDir\lib\a.dll and its folder is created first.
                            string sauvegarde = Path.Combine(sauvegardeDir, relativePath);
                            Directory.CreateDirectory(Path.GetDirectoryName(sauvegarde)!);
                            File.Copy(destinationFile, sauvegarde, true);
                        }
                        File.Copy(sourceFile, destinationFile, true);
                        // A path is recorded only after its copy succeeds, so the rollback touches
                        // only files this run actually wrote.
                        fichiersCopies.Add(relativePath);
                        Info($"  → Copié : {Path.GetFileName(sourceFile)}");
                    }
                    catch (Exception copyEx)
                    {
                        // Si le fichier est verrouillé, l'ignorer
                        if (copyEx.Message.Contains("being used by another process"))
                        {
                            // A locked file is recognised only by this text in the exception
                            // message. It is skipped and not recorded, so the old file stays in
                            // place and the rollback leaves it alone. Any other copy error is
                            // rethrown and triggers the rollback.
                            Info($"  → Ignoré (verrouillé) : {Path.GetFileName(sourceFile)} - {copyEx.Message}");
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
                
                // Nettoyer le répertoire temporaire
                Directory.Delete(tempExtractDir, true);
                // On success the saved copies of the replaced files are no longer needed and are
                // deleted.
                if (Directory.Exists(sauvegardeDir))
                    Directory.Delete(sauvegardeDir, true);
                
                // Directory.GetFiles without a search option counts only the top level of
                // appDirectory, not its subfolders.
                Info($"  → {Directory.GetFiles(appDirectory).Length} fichiers dans le répertoire final");
            }
            catch (Exception ex)
            {
                // The rollback below runs before the exception is passed on to Main.
                Error($"Erreur lors de l'extraction : {ex.Message}");
                Error($"Détails : {ex}");

                // Remettre les fichiers déjà remplacés, pour relancer l'ancienne version entière
                foreach (var relatif in fichiersCopies)
                {
                    // For each recorded path, a saved copy means the file existed before and is
                    // copied back. No saved copy means the file was new and is deleted. For
                    // example, after replacing a.dll and adding b.dll, a.dll is restored and b.dll
                    // removed.
                    string ancien = Path.Combine(sauvegardeDir, relatif);
                    string remplace = Path.Combine(appDirectory, relatif);
                    if (File.Exists(ancien))
                        File.Copy(ancien, remplace, true);
                    else
                        File.Delete(remplace);
                }
                // The count covers both restored and deleted files.
                Info($"  → {fichiersCopies.Count} fichier(s) remis dans leur version précédente");
                // Rethrowing makes Main skip the remaining steps and relaunch from appDirectory.
                throw;
            }
        }

        /// <summary>
        /// Returns without doing anything if no backup folder exists. Otherwise it copies back each
        /// of the three files found there, then removes the backup folder.
        /// </summary>
        static void RestoreUserData(string appDirectory)
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "TalsanexBackup");

            if (!Directory.Exists(tempDir))
                return;

            string userDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GestionHeuresConduite"
            );

            // Recreates the AppData folder in case it no longer exists, so the copies below have
            // somewhere to go.
            Directory.CreateDirectory(userDataDir);

            string dbSource = Path.Combine(tempDir, "GestionHeuresConduite.db");
            if (File.Exists(dbSource))
            {
                File.Copy(dbSource, Path.Combine(userDataDir, "GestionHeuresConduite.db"), true);
                Info("  → Base de données restaurée");
            }

            string logSource = Path.Combine(tempDir, "GestionHeuresConduite.log");
            if (File.Exists(logSource))
            {
                File.Copy(logSource, Path.Combine(userDataDir, "GestionHeuresConduite.log"), true);
                Info("  → Logs restaurés");
            }

            string settingsSource = Path.Combine(tempDir, "settings.json");
            if (File.Exists(settingsSource))
            {
                File.Copy(settingsSource, Path.Combine(userDataDir, "settings.json"), true);
                Info("  → Paramètres restaurés");
            }

            try
            {
                // A failed delete is ignored, because the next BackupUserData call removes the
                // folder before reusing it.
                Directory.Delete(tempDir, true);
            }
            catch { }
        }

        /// <summary>
        /// Deletes the archive, ignoring any error, and then starts the application executable
        /// through the shell. It reports the new process id when Process.Start returns one, and it
        /// keeps the console open for 5 seconds when the launch fails or the executable is missing.
        /// </summary>
        static void CleanupAndRestart(string appDirectory, string zipPath)
        {
            // Supprimer le ZIP téléchargé
            try
            {
                if (File.Exists(zipPath))
                    File.Delete(zipPath);
            }
            catch { }

            // Redémarrer l'application
            string exePath = Path.Combine(appDirectory, "GestionHeuresConduite.exe");
            if (File.Exists(exePath))
            {
                Info($"  Lancement de {exePath}...");
                try
                {
                    var process = Process.Start(new ProcessStartInfo
                    {
                        FileName = exePath,
                        UseShellExecute = true,
                        WorkingDirectory = appDirectory
                    });
                    
                    // With UseShellExecute, Process.Start can return null when no new process is
                    // started, so null is handled apart from an exception.
                    if (process != null)
                    {
                        Info($"  → Application relancée avec succès");
                        LogToFile($"Application relancée avec PID: {process.Id}");
                    }
                    else
                    {
                        Error($"  → Impossible de relancer l'application");
                        LogToFile("Process.Start a retourné null");
                    }
                }
                catch (Exception ex)
                {
                    Error($"  → Erreur au lancement : {ex.Message}");
                    LogToFile($"EXCEPTION au lancement: {ex}");
                    
                    // Ne pas fermer immédiatement pour que l'utilisateur voie l'erreur
                    Console.WriteLine("\nVeuillez lancer manuellement GestionHeuresConduite.exe");
                    Console.WriteLine("Fermeture dans 5 secondes...");
                    Thread.Sleep(5000);
                }
            }
            else
            {
                Error($"  → Fichier non trouvé : {exePath}");
                LogToFile($"Fichier EXE non trouvé: {exePath}");
                Console.WriteLine("\nFermeture dans 5 secondes...");
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Info and Success write only to the console. Warning and Error also append to the log
        /// file.
        /// </summary>
        static void Info(string message)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(message);
            Console.ResetColor();
        }

        static void Success(string message)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine($"✓ {message}");
            Console.ResetColor();
        }

        static void Warning(string message)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine($"⚠ {message}");
            Console.ResetColor();
            
            LogToFile($"WARNING: {message}");
        }

        static void Error(string message)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine($"✗ {message}");
            Console.ResetColor();
            
            LogToFile($"ERROR: {message}");
        }

        /// <summary>
        /// Each line carries a local timestamp and ends with "\n". Every error is swallowed, so a
        /// log that cannot be written never interrupts the update.
        /// </summary>
        static void LogToFile(string message)
        {
            try
            {
                if (!string.IsNullOrEmpty(_logFile))
                {
                    File.AppendAllText(_logFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts the application's executable through the shell with appDirectory as the working
        /// folder. Launch errors and a missing executable are reported and held on screen for 5
        /// seconds rather than thrown. Success is reported once Process.Start returns, without
        /// checking the process it returns.
        /// </summary>
        static void RelaunchApplication(string appDirectory)
        {
            string exePath = Path.Combine(appDirectory, "GestionHeuresConduite.exe");
            if (File.Exists(exePath))
            {
                try
                {
                    Info($"  Lancement de {exePath}...");
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exePath,
                        WorkingDirectory = appDirectory,
                        UseShellExecute = true
                    });
                    Success($"  → Application relancée avec succès");
                    LogToFile("Application relancée avec succès");
                }
                catch (Exception ex)
                {
                    Error($"  → Erreur au lancement : {ex.Message}");
                    LogToFile($"EXCEPTION au lancement: {ex}");
                    
                    // Ne pas fermer immédiatement pour que l'utilisateur voie l'erreur
                    Console.WriteLine("\nVeuillez lancer manuellement GestionHeuresConduite.exe");
                    Console.WriteLine("Fermeture dans 5 secondes...");
                    Thread.Sleep(5000);
                }
            }
            else
            {
                Error($"  → Fichier non trouvé : {exePath}");
                LogToFile($"Fichier EXE non trouvé: {exePath}");
                Console.WriteLine("\nFermeture dans 5 secondes...");
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Uses the same launch as a normal relaunch, so it starts whatever build appDirectory
        /// currently holds, then leaves the console open for 3 seconds.
        /// </summary>
        static void RelaunchOldApplication(string appDirectory)
        {
            Info("🔄 Relancement de l'ancienne version...");
            RelaunchApplication(appDirectory);
            Console.WriteLine("\n✅ Ancienne version relancée - Vous pouvez continuer à utiliser l'application");
            Console.WriteLine("Fermeture de l'updater dans 3 secondes...");
            Thread.Sleep(3000);
        }

        /// <summary>
        /// Overwrites version.txt with the raw version argument and no trailing newline. A failure
        /// only logs a warning, so the update goes on.
        /// </summary>
        static void UpdateApplicationVersion(string appDirectory, string newVersion)
        {
            try
            {
                Info($"  Mise à jour de la version vers : {newVersion}");
                
                string versionFile = Path.Combine(appDirectory, "version.txt");
                File.WriteAllText(versionFile, newVersion);
                
                Info($"  → Fichier de version créé : {versionFile}");
                LogToFile($"Version mise à jour vers {newVersion}");
            }
            catch (Exception ex)
            {
                Warning($"  → Erreur lors de la mise à jour de la version : {ex.Message}");
                LogToFile($"WARNING: Erreur mise à jour version: {ex}");
            }
        }

        /// <summary>
        /// A missing archive is reported as already deleted. A delete error is only a warning,
        /// because the update has finished by this point.
        /// </summary>
        static void CleanupDownloadedArchive(string zipPath)
        {
            try
            {
                if (File.Exists(zipPath))
                {
                    Info($"  Suppression de l'archive : {Path.GetFileName(zipPath)}");
                    File.Delete(zipPath);
                    Success($"  → Archive supprimée avec succès");
                    LogToFile($"Archive supprimée: {zipPath}");
                }
                else
                {
                    Info($"  → Archive déjà supprimée : {Path.GetFileName(zipPath)}");
                }
            }
            catch (Exception ex)
            {
                Warning($"  → Erreur lors de la suppression de l'archive : {ex.Message}");
                LogToFile($"WARNING: Erreur suppression archive: {ex}");
            }
        }

        /// <summary>
        /// A running executable cannot be overwritten, so the new updater found in the archive is
        /// copied to a temp file and a batch script is started to do the swap after this process
        /// exits. The first file in the archive, searched through subfolders, whose name matches
        /// the running updater is used. If none is found, the current updater stays.
        /// </summary>
        static void UpdateUpdaterSelf(string appDirectory, string zipPath)
        {
            try
            {
                string updaterExeName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
                string updaterPath = Path.Combine(appDirectory, updaterExeName);
                
                Info($"  Mise à jour de l'updater : {updaterExeName}");
                
                // Créer un répertoire temporaire
                string tempExtractDir = Path.Combine(Path.GetTempPath(), $"TalsanexUpdaterExtract_{Guid.NewGuid()}");
                Directory.CreateDirectory(tempExtractDir);
                
                // Extraire l'archive
                ZipFile.ExtractToDirectory(zipPath, tempExtractDir);
                
                // Rechercher l'updater dans l'archive
                var newUpdaterPath = Directory.GetFiles(tempExtractDir, updaterExeName, SearchOption.AllDirectories).FirstOrDefault();
                
                if (newUpdaterPath != null && File.Exists(newUpdaterPath))
                {
                    Info($"  → Nouvel updater trouvé : {Path.GetFileName(newUpdaterPath)}");
                    
                    // Copier le nouvel updater hors du répertoire temporaire, supprimé avant l'exécution du script
                    string stagedUpdaterPath = Path.Combine(Path.GetTempPath(), $"TalsanexUpdaterNew_{Guid.NewGuid()}_{updaterExeName}");
                    // The staged copy lives outside the extraction folder because that folder is
                    // deleted just after the script starts, before the script reaches its copy
                    // command.
                    File.Copy(newUpdaterPath, stagedUpdaterPath, true);
                    
                    // Créer un script batch pour remplacer l'updater après fermeture
                    string batchScript = Path.Combine(appDirectory, "update_updater.bat");
                    // The script lists tasks filtered by image name and pipes them to find. find
                    // sets ERRORLEVEL to 0 while that name is still listed, so the script waits
                    // one second and loops. Once no process with that name remains, it waits one
                    // more second, copies the staged file over the updater with /Y, then deletes
                    // the staged file and the script itself.
                    string batchContent = $"@echo off\n" +
                        $"echo Attente de la fermeture de l'updater actuel...\n" +
                        $":wait\n" +
                        $"tasklist /FI \"IMAGENAME eq {updaterExeName}\" 2>NUL | find /I \"{updaterExeName}\" >NUL\n" +
                        $"if \"%ERRORLEVEL%\"==\"0\" (\n" +
                        $"    timeout /t 1 /nobreak >nul\n" +
                        $"    goto wait\n" +
                        $")\n" +
                        $"echo Updater ferme, remplacement en cours...\n" +
                        $"timeout /t 1 /nobreak >nul\n" +
                        $"copy \"{stagedUpdaterPath}\" \"{updaterPath}\" /Y\n" +
                        $"if \"%ERRORLEVEL%\"==\"0\" (\n" +
                        $"    echo Mise a jour de l'updater terminee\n" +
                        $") else (\n" +
                        $"    echo Erreur lors de la mise a jour de l'updater\n" +
                        $")\n" +
                        $"del \"{stagedUpdaterPath}\"\n" +
                        $"del \"{batchScript}\"\n";
                    
                    File.WriteAllText(batchScript, batchContent);
                    
                    // Shell execution runs the .bat through its file association. The window is
                    // hidden, so the script's echo messages are not shown.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = batchScript,
                        WorkingDirectory = appDirectory,
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    });
                    
                    Info($"  → Script de mise à jour de l'updater créé (attente fermeture)");
                }
                else
                {
                    Info($"  → Aucun nouvel updater trouvé, on garde l'ancien");
                }
                
                // Nettoyage
                Directory.Delete(tempExtractDir, true);
            }
            catch (Exception ex)
            {
                Warning($"  → Erreur lors de la mise à jour de l'updater : {ex.Message}");
                LogToFile($"WARNING: Erreur mise à jour updater: {ex}");
            }
        }
    }
}
