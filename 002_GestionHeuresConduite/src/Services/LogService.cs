using System;
using System.IO;
using System.Diagnostics;

namespace GestionHeuresConduite.Services
{
    public static class LogService
    {
        /// <summary>
        /// GetDirectoryName of the roaming ApplicationData folder gives its parent, so logs land in
        /// a "Logs" folder next to it rather than inside it.
        /// </summary>
        private static readonly string appDirectory = System.IO.Path.GetDirectoryName(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData));
        private static readonly string logDirectory = System.IO.Path.Combine(appDirectory, "Logs");
        /// <summary>
        /// The timestamp is fixed once when the class is first used, so each process run writes to
        /// its own journal file, e.g. Journal_2024-05-03_14-07-09.txt.
        /// </summary>
        private static readonly string logFilePath = System.IO.Path.Combine(logDirectory, $"Journal_{System.DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt");
        private static readonly object lockObj = new object();

        /// <summary>
        /// A failure to create the folder is swallowed; later writes then fail and are ignored by
        /// Log, leaving only the debug output.
        /// </summary>
        static LogService()
        {
            try
            {
                if (!System.IO.Directory.Exists(logDirectory))
                {
                    System.IO.Directory.CreateDirectory(logDirectory);
                }
            }
            catch { }
        }

        public static void Log(string level, string message)
        {
            string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}";
            
            try 
            {
                // The lock serialises appends from several threads so entries are not interleaved
                // within the shared file.
                lock (lockObj)
                {
                    System.IO.File.AppendAllText(logFilePath, logEntry + System.Environment.NewLine);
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
    }
}
