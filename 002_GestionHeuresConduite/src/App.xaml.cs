using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using GestionHeuresConduite.Data;
using GestionHeuresConduite.Services;

namespace GestionHeuresConduite;

/// <summary>
/// Logique d'interaction pour App.xaml
/// </summary>
public partial class App : Application
{
    public App()
    {
        // Both handlers only log; they do not mark the exception handled or keep the process
        // alive.
        System.AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            Services.LogService.Critical($"UnhandledException: {e.ExceptionObject}");
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            Services.LogService.Error($"UnobservedTaskException: {e.Exception}");
        };
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Startup retries only while SQLite reports "database is locked", at most 15 extra
        // attempts one second apart (about 15 s); any other exception ends the loop at once.
        int retryCount = 0;
        bool initialized = false;

        while (!initialized)
        {
            try
            {
                using var context = new GestionHeuresContext();
                await context.InitialiserBaseDeDonneesAsync();
                initialized = true;
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.Message.Contains("database is locked") && retryCount < 15)
            {
                retryCount++;
                // The OS might hold a lock on the DB for a few seconds after a forced process termination (Task Kill)
                await System.Threading.Tasks.Task.Delay(1000);
            }
            catch (Exception ex)
            {
                // Log any other exceptions during DB init so we don't just fail silently (Blank Screen)
                try { System.IO.File.AppendAllText("error.log", $"[{DateTime.Now}] DB Init Fail: {ex}\n\n"); } catch { }
                // Leaving the loop with initialized still false falls through to the error box
                // and shutdown below; no further retry is attempted.
                break; 
            }
        }

        if (!initialized)
        {
            System.Windows.MessageBox.Show("Impossible d'initialiser la base de données :\ne database is locked ou erreur inconnue.\n\nVeuillez fermer l'application (Gestion Heures Conduite) via le Gestionnaire des Tâches.", "Erreur DB Verrouillée", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Application.Current.Shutdown();
            return;
        }

        // base.OnStartup runs only after the database is ready, so the main window and its
        // view models never open against an uninitialised database.
        base.OnStartup(e);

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

        var mainWindow = new MainWindow();
        mainWindow.Show();
    }
}
