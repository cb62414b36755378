using System;
using System.Threading.Tasks;
using System.Windows;
using GestionHeuresConduite.Services;

namespace GestionHeuresConduite;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Base startup runs first, then EPPlus licensing is set before any Excel package can be
        // created.
        base.OnStartup(e);

        // Configurer le contexte de licence EPPlus
        OfficeOpenXml.ExcelPackage.LicenseContext = OfficeOpenXml.LicenseContext.Commercial;

        // Initialiser le service de log
        LogService.Info("========================================");
        LogService.Info("Application démarrée - GestionHeuresConduite v1.0");
        LogService.Info($"Système d'exploitation: {Environment.OSVersion}");
        LogService.Info($"Version .NET: {Environment.Version}");
        LogService.Info("========================================");

        // Envoyer notification d'installation/démarrage pour compteur en temps réel
        _ = Task.Run(async () =>
        {
            // The call runs on a pool thread and is discarded, so startup never waits on it; any
            // exception it throws is not observed here.
            await AnalyticsService.EnvoyerNotificationInstallationAsync();
        });
    }
}
