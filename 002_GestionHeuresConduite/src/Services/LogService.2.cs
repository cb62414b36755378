using System;
using System.IO;
using System.Linq;

namespace GestionHeuresConduite.Services
{
    /// <summary>
    /// Service de log pour enregistrer les erreurs et informations de l'application
    /// </summary>
    public static class LogService
    {
        private static readonly string LogFilePath;
        private static readonly object _lock = new object();

        /// <summary>
        /// Rotation runs once, on first use of any LogService member. Each process run starts a new
        /// log and archives the previous one.
        /// </summary>
        static LogService()
        {
            // Chemin vers le fichier de log
            LogFilePath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "GestionHeuresConduite.log"
            );
            
            // Faire la rotation des logs au démarrage
            RotationLogs();
        }

        /// <summary>
        /// Obtient le chemin du fichier de log
        /// </summary>
        public static string ObtenirCheminLog()
        {
            return LogFilePath;
        }

        /// <summary>
        /// Enregistre une information
        /// </summary>
        public static void Info(string message)
        {
            EcrireLog("INFO", message);
        }

        /// <summary>
        /// Enregistre un avertissement
        /// </summary>
        public static void Warning(string message)
        {
            EcrireLog("WARN", message);
        }

        /// <summary>
        /// Enregistre une erreur
        /// </summary>
        public static void Error(string message, Exception? exception = null)
        {
            var messageComplet = exception != null
                ? $"{message}\n" +
                  $"    Exception: {exception.GetType().Name}: {exception.Message}\n" +
                  $"    StackTrace: {exception.StackTrace}"
                : message;
            
            EcrireLog("ERROR", messageComplet);
        }

        /// <summary>
        /// Enregistre le message dans le fichier de log
        /// </summary>
        private static void EcrireLog(string level, string message)
        {
            try
            {
                lock (_lock)
                {
                    var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    var logLine = $"[{timestamp}] [{level}] {message}";
                    
                    // The file is opened and closed on every line, so nothing is buffered and the
                    // lock only serializes writers within this process.
                    File.AppendAllText(LogFilePath, logLine + Environment.NewLine);
                }
            }
            catch
            {
                // Ignorer les erreurs d'écriture de log pour éviter les boucles infinies
            }
        }

        /// <summary>
        /// Archive le fichier de log existant et démarre une nouvelle session
        /// </summary>
        private static void RotationLogs()
        {
            try
            {
                var logDirectory = Path.GetDirectoryName(LogFilePath);
                if (logDirectory == null) return;

                // Si le fichier existe et contient des données, le renommer
                if (File.Exists(LogFilePath) && new FileInfo(LogFilePath).Length > 0)
                {
                    var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    var archiveName = Path.Combine(logDirectory, $"GestionHeuresConduite_{timestamp}.log");
                    
                    // Archiver l'ancien fichier
                    File.Move(LogFilePath, archiveName);
                    
                    // Supprimer les archives les plus anciennes
                    var oldFiles = Directory.GetFiles(logDirectory, "GestionHeuresConduite_*.log")
                        .OrderByDescending(f => f)
                        .Skip(5) // Garder seulement les 5 derniers fichiers
                        .ToArray();
                    
                    foreach (var file in oldFiles)
                    {
                        try { File.Delete(file); } catch { }
                    }
                }

                // Écrire l'en-tête de session
                var headerLine = $"=== LOG SESSION DÉMARRÉE LE {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===" + Environment.NewLine;
                // This overwrites the log with a single header line, which starts each session
                // with a fresh file.
                File.WriteAllText(LogFilePath, headerLine);
            }
            catch
            {
                // En cas d'erreur lors de la rotation, continuer quand même
            }
        }

        /// <summary>
        /// Récupère le contenu du fichier de log
        /// </summary>
        public static string ObtenirLogs()
        {
            try
            {
                if (File.Exists(LogFilePath))
                {
                    return File.ReadAllText(LogFilePath);
                }
                return "Aucun log disponible.";
            }
            catch (Exception ex)
            {
                return $"Erreur lors de la lecture des logs: {ex.Message}";
            }
        }

        /// <summary>
        /// Exporte les logs vers un fichier
        /// </summary>
        public static bool ExporterLogs(string destinationPath)
        {
            try
            {
                if (File.Exists(LogFilePath))
                {
                    // An existing file at the destination is overwritten. The method returns false
                    // when there is no log yet or when the copy fails.
                    File.Copy(LogFilePath, destinationPath, overwrite: true);
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
