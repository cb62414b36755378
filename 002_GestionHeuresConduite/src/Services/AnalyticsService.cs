using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GestionHeuresConduite.Services;

/// <summary>
/// Service pour envoyer des notifications de nouvelles installations à Discord
/// </summary>
public static class AnalyticsService
{
    private const string WEBHOOK_URL = "https://discord.com/api/webhooks/YOUR_WEBHOOK_ID/YOUR_WEBHOOK_TOKEN";
    private static readonly HttpClient _httpClient = new HttpClient();

    /// <summary>
    /// Envoyer une notification à Discord si c'est une installation
    /// </summary>
    public static async Task EnvoyerNotificationInstallationAsync()
    {
        try
        {
            // The presence of settings.json in the roaming AppData folder is the only
            // first-install marker.
            var settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GestionHeuresConduite",
                "settings.json"
            );

            var dossier = Path.GetDirectoryName(settingsPath)!;
            if (!Directory.Exists(dossier))
            {
                Directory.CreateDirectory(dossier);
            }

            // Vérifier si c'est une première installation
            if (File.Exists(settingsPath))
            {
                // Le fichier existe, c'est pas une nouvelle installation
                return;
            }

            // C'est une nouvelle installation, créer le fichier
            var settings = new
            {
                DateInstallation = DateTime.Now,
                InstallationId = Guid.NewGuid().ToString()
            };

            // The marker is written before the post, so a failed post is not retried on later
            // startups.
            await File.WriteAllTextAsync(settingsPath, JsonSerializer.Serialize(settings));

            // Envoyer la notification Discord
            var embed = new
            {
                content = "🎉 **Nouvelle installation détectée !**",
                embeds = new[]
                {
                    new
                    {
                        title = "GestionHeuresConduite",
                        description = "Une nouvelle installation du logiciel a été détectée",
                        color = 5814783,
                        fields = new[]
                        {
                            new { name = "Date", value = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), inline = true },
                            new { name = "OS", value = Environment.OSVersion.ToString(), inline = true },
                            new { name = "Version .NET", value = Environment.Version.ToString(), inline = true }
                        },
                        timestamp = DateTime.UtcNow.ToString("o")
                    }
                }
            };

            var json = JsonSerializer.Serialize(embed);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            // This caps the post at 5 seconds so startup is not held up for long.
            _httpClient.Timeout = TimeSpan.FromSeconds(5);
            await _httpClient.PostAsync(WEBHOOK_URL, content);
        }
        catch
        {
            // Fail silently - l'analytics ne doit pas bloquer le démarrage
        }
    }
}
