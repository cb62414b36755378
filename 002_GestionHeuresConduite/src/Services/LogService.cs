using System;
using System.IO;
using System.Diagnostics;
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

        public static void Log(string level, string message)
        {
            string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}";
            
            try 
            {
                // The lock serialises appends from several threads so entries are not interleaved
                // within the shared file.
                lock (_lock)
                {
                    System.IO.File.AppendAllText(LogFilePath, logEntry + System.Environment.NewLine);
                }
            }
            catch
            {
                // Ignore disk write errors for logging
            }

            // Debug output is written even when the file append failed, so entries still reach an
            // attached debugger.
            System.Diagnostics.Debug.WriteLine(logEntry);
        }

        public static void Info(string message) => Log("INFO", message);
        public static void Warning(string message) => Log("WARN", message);
        public static void Error(string message, Exception? ex = null)
        {
            if (ex != null)
            {
                Log("ERROR", $"{message} \n Exception: {ex}");
            }
            else
            {
                Log("ERROR", message);
            }
        }
        public static void Critical(string message, Exception? ex = null)
        {
            if (ex != null)
            {
                Log("CRITICAL", $"{message} \n Exception: {ex}");
            }
            else
            {
                Log("CRITICAL", message);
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
