/*
 * Checks a remote JSON manifest for a newer release, downloads the release ZIP and hands it to a
 * separate updater executable before ending the process. CheckForUpdateAsync compares the version
 * read by GetCurrentVersion with the manifest's version through CompareVersions. The manifest's
 * DownloadUrl can be passed to DownloadUpdateAsync, whose returned path is what
 * LaunchUpdaterAndExit takes as zipPath. Each public method except LaunchUpdaterAndExit logs its
 * own failures and returns a neutral result instead of throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Diagnostics;

namespace GestionHeuresConduite.Services
{
    /// <summary>
    /// Shape of the JSON manifest; keys are matched case-insensitively, and fields absent from the
    /// JSON keep these empty defaults.
    /// </summary>
    public class UpdateInfo
    {
        public string Version { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string[] ReleaseNotes { get; set; } = Array.Empty<string>();
        public string[] Fixes { get; set; } = Array.Empty<string>();
        public string[] Issues { get; set; } = Array.Empty<string>();
        public string ReleaseDate { get; set; } = string.Empty;
        public string FileSize { get; set; } = string.Empty;
    }

    /// <summary>
    /// Progress payload; it is reported only when the server sends a content length.
    /// </summary>
    public class DownloadProgressEventArgs : EventArgs
    {
        public long BytesReceived { get; set; }
        public long TotalBytes { get; set; }
        public int ProgressPercentage { get; set; }
    }

    public static class UpdateService
    {
        /// <summary>
        /// Re-read on every access, so the environment variable, when set, overrides the built-in
        /// manifest address.
        /// </summary>
        private static string UPDATE_URL => Environment.GetEnvironmentVariable("TALSANEX_UPDATE_URL") ?? "https://talsanex.example/update.json";

        /// <summary>
        /// Récupère la version depuis version.txt
        /// </summary>
        internal static string GetCurrentVersion()
        {
            // Reads and trims version.txt from the application base directory; a missing file or a
            // read error falls back to the hard-coded default. An existing but blank file returns
            // an empty string, which CompareVersions cannot parse.
            try
            {
                string versionFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt");
                if (File.Exists(versionFile))
                {
                    string version = File.ReadAllText(versionFile).Trim();
                    LogService.Info($"Version lue depuis version.txt : {version}");
                    return version;
                }
            }
            catch (Exception ex)
            {
                LogService.Warning($"Impossible de lire version.txt : {ex.Message}");
            }

            // Valeur par défaut si le fichier n'existe pas
            LogService.Info("Utilisation de la version par défaut : 1.0.2");
            return "1.0.2";
        }

        /// <summary>
        /// Vérifie si une mise à jour est disponible
        /// </summary>
        public static async Task<(bool UpdateAvailable, UpdateInfo? UpdateInfo)> CheckForUpdateAsync()
        {
            try
            {
                LogService.Info("Vérification des mises à jour...");
                
                using HttpClient client = new HttpClient();
                // A timeout surfaces as TaskCanceledException, not HttpRequestException, so it
                // lands in the general catch and is logged as an error.
                client.Timeout = TimeSpan.FromSeconds(5); // Timeout de 5 secondes
                
                string jsonResponse = await client.GetStringAsync(UPDATE_URL);
                // A JSON literal null deserializes to null and is handled just below.
                UpdateInfo? updateInfo = JsonSerializer.Deserialize<UpdateInfo>(jsonResponse, 
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (updateInfo == null)
                {
                    LogService.Warning("Impossible de désérialiser les informations de mise à jour");
                    return (false, null);
                }

                string actuelle = GetCurrentVersion();
                // Only a strictly newer remote version counts; an equal or older one gives false,
                // but the manifest is still returned.
                bool updateAvailable = CompareVersions(actuelle, updateInfo.Version) < 0;

                if (updateAvailable)
                {
                    LogService.Info($"Nouvelle version disponible: {updateInfo.Version} (actuelle: {actuelle})");
                }
                else
                {
                    LogService.Info($"Application à jour (version {actuelle})");
                }

                return (updateAvailable, updateInfo);
            }
            catch (HttpRequestException httpEx)
            {
                // Pas de connexion Internet ou le serveur est injoignable - c'est normal
                LogService.Warning($"Impossible de vérifier les mises à jour (pas de connexion Internet?) : {httpEx.Message}");
                return (false, null);
            }
            catch (Exception ex)
            {
                LogService.Error("Erreur lors de la vérification des mises à jour", ex);
                return (false, null);
            }
        }

        /// <summary>
        /// Compare deux versions (ex: "1.0.1" vs "1.0.2")
        /// Retourne: -1 si version1 < version2, 0 si égales, 1 si version1 > version2
        /// </summary>
        private static int CompareVersions(string version1, string version2)
        {
            // Compares numerically part by part, padding the shorter version with zeros: "1.0"
            // equals "1.0.0", and "1.0.2" is lower than "1.0.10" because 2 < 10 at index 2. A
            // non-numeric or empty part makes int.Parse throw, and the exception reaches the
            // caller's catch.
            string[] v1Parts = version1.Split('.');
            string[] v2Parts = version2.Split('.');

            for (int i = 0; i < Math.Max(v1Parts.Length, v2Parts.Length); i++)
            {
                int v1Part = i < v1Parts.Length ? int.Parse(v1Parts[i]) : 0;
                int v2Part = i < v2Parts.Length ? int.Parse(v2Parts[i]) : 0;

                if (v1Part < v2Part) return -1;
                if (v1Part > v2Part) return 1;
            }

            return 0;
        }

        /// <summary>
        /// Ouvre la page de téléchargement dans le navigateur
        /// </summary>
        public static void OpenDownloadPage()
        {
            try
            {
                // UseShellExecute is needed to open a URL in the default browser, since .NET Core
                // defaults it to false.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://talsanex.example",
                    UseShellExecute = true
                });
                LogService.Info("Page de téléchargement ouverte dans le navigateur");
            }
            catch (Exception ex)
            {
                LogService.Error("Erreur lors de l'ouverture de la page de téléchargement", ex);
            }
        }

        /// <summary>
        /// Télécharge la mise à jour vers un fichier temporaire ZIP
        /// </summary>
        public static async Task<string?> DownloadUpdateAsync(string downloadUrl, IProgress<DownloadProgressEventArgs>? progress = null)
        {
            try
            {
                LogService.Info($"Téléchargement de la mise à jour depuis {downloadUrl}");
                
                string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // The file is written next to the application, not in the system temp folder; the
                // GUID keeps successive downloads from overwriting each other.
                string tempPath = Path.Combine(appDirectory, $"TalsanexUpdate_{Guid.NewGuid()}.zip");

                using HttpClient client = new HttpClient();
                // The timeout covers the whole transfer, because the body is streamed after the
                // headers arrive.
                client.Timeout = TimeSpan.FromMinutes(10); // Timeout de 10 min pour gros fichiers
                
                using HttpResponseMessage response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                // below instead of buffered, which allows progress reporting; a non-success status
                // throws here into the catch.
                response.EnsureSuccessStatusCode();

                // A missing Content-Length becomes 0, which disables progress reports but not the
                // download.
                long totalBytes = response.Content.Headers.ContentLength ?? 0;
                byte[] buffer = new byte[8192];
                long totalRead = 0;

                using Stream contentStream = await response.Content.ReadAsStreamAsync();
                using FileStream fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

                int bytesRead;
                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead);
                    totalRead += bytesRead;

                    if (totalBytes > 0)
                    {
                        // Multiplying before dividing, in long arithmetic, keeps the percentage
                        // exact up to truncation: 4096 of 10000 bytes gives 40.
                        int progressPercentage = (int)((totalRead * 100) / totalBytes);
                        progress?.Report(new DownloadProgressEventArgs
                        {
                            BytesReceived = totalRead,
                            TotalBytes = totalBytes,
                            ProgressPercentage = progressPercentage
                        });
                    }
                }

                LogService.Info($"Téléchargement terminé : {tempPath}");
                return tempPath;
            }
            catch (Exception ex)
            {
                LogService.Error("Erreur lors du téléchargement de la mise à jour", ex);
                // Null tells the caller the download failed, whatever the cause: a bad status, a
                // network error or a disk error.
                return null;
            }
        }

        /// <summary>
        /// Lance l'updater avec le chemin du ZIP et ferme l'application
        /// </summary>
        public static void LaunchUpdaterAndExit(string zipPath, string newVersion)
        {
            try
            {
                // Passes the application directory, the ZIP path and the new version to the
                // updater in that order, then ends the process.
                string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string updaterPath = Path.Combine(appDirectory, "TalsanexUpdater.exe");

                // A missing updater throws FileNotFoundException, which the outer catch logs a
                // second time and rethrows to the caller.
                if (!File.Exists(updaterPath))
                {
                    LogService.Error($"Updater non trouvé : {updaterPath}");
                    throw new FileNotFoundException("Le programme de mise à jour est introuvable. Veuillez télécharger la dernière version manuellement.");
                }

                LogService.Info($"Lancement de l'updater : {updaterPath}");
                LogService.Info($"Arguments : {appDirectory} {zipPath} {newVersion}");

                // Lancer l'updater avec la console visible pour voir les logs
                // SANS UseShellExecute (nécessaire pour Environment.CurrentDirectory dans l'updater)
                // Les arguments sont passés un par un, pour qu'un chemin avec espaces reste entier
                try
                {
                    // ArgumentList quotes each value separately, so a path containing spaces
                    // arrives as a single argument.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = updaterPath,
                        ArgumentList = { appDirectory, zipPath, newVersion },
                        UseShellExecute = false,
                        CreateNoWindow = false, // Afficher la console pour voir les logs
                        WorkingDirectory = appDirectory
                    });
                }
                catch (Exception launchEx)
                {
                    LogService.Error($"Erreur lors du lancement direct: {launchEx.Message}");
                    
                    // Si le lancement normal échoue, essayer avec PowerShell Start-Process
                    // qui gère mieux les chemins avec espaces
                    string psCommand = $"Start-Process -FilePath '{EscapePowerShell(updaterPath)}' -ArgumentList '{EscapePowerShell(appDirectory)}', '{EscapePowerShell(zipPath)}', '{EscapePowerShell(newVersion)}' -WindowStyle Normal";
                    
                    // Fallback: each value goes through EscapePowerShell and is single-quoted in
                    // the Start-Process command, which is then wrapped in double quotes for
                    // -Command. If this launch fails too, the exception reaches the outer catch
                    // and is rethrown.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-Command \"{psCommand}\"",
                        UseShellExecute = false,
                        CreateNoWindow = false
                    });
                }

                // Reached only when one of the launches succeeded; the Environment.Exit(0) below
                // ends the process at once, so no code after this call runs in the caller.
                LogService.Info("Fermeture de l'application pour mise à jour");

                // Fermer l'application proprement pour laisser l'updater faire son travail
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                LogService.Error("Erreur lors du lancement de l'updater", ex);
                throw;
            }
        }

        private static string EscapePowerShell(string? value)
        {
            // Single quotes are doubled, as PowerShell expects inside single-quoted strings, and
            // double quotes are removed because they would close the outer -Command argument: a'b"
            // becomes a''b. Null becomes an empty string.
            return (value ?? string.Empty).Replace("'", "''").Replace("\"", "");
        }
    }
}
