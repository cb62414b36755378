/*
 * Runs the update path end to end: the stub server is started as its own process on a free port,
 * UpdateService finds and downloads the newest zip, and TalsanexUpdater is run on a scratch
 * application folder. A second test runs the updater with missing arguments, a missing archive and
 * an archive it cannot finish copying, and checks that the folder is left as before.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using GestionHeuresConduite.Services;
using GestionHeuresConduite.ViewModels;
using Xunit;

namespace GestionHeuresConduite.Tests;

public class MiseAJourTests
{
    [Fact]
    public async Task UneMiseAJourEstTrouveeTelechargeeEtAppliquee()
    {
        var releases = Environnement.NouveauDossier();
        var source = Environnement.NouveauDossier();
        File.WriteAllText(Path.Combine(source, "GestionHeuresConduite.dll"), "nouveau programme");
        File.WriteAllText(Path.Combine(source, "Lisez-moi.txt"), "nouvelle notice");
        // The zip's name gives the version the server advertises.
        ZipFile.CreateFromDirectory(source, Path.Combine(releases, "9.9.9.zip"));
        var tailleZip = new FileInfo(Path.Combine(releases, "9.9.9.zip")).Length;

        // Port 0 lets the system choose a free port, and the listener is stopped so the server can
        // take it.
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        var port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();

        var info = new ProcessStartInfo("dotnet");
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "ServeurTalsanex.dll"), "--urls", $"http://127.0.0.1:{port}", "--releases", releases, "--tickets", Environnement.NouveauDossier() })
            info.ArgumentList.Add(argument);
        using var serveur = Process.Start(info)!;
        try
        {
            Environment.SetEnvironmentVariable("TALSANEX_UPDATE_URL", $"http://127.0.0.1:{port}/update.json");
            (bool disponible, UpdateInfo? miseAJour) = (false, null);
            // The server needs time to start, so the check is retried up to 100 times, 100 ms
            // apart (about 10 s), until it returns an update.
            for (int essai = 0; essai < 100 && miseAJour == null; essai++, await Task.Delay(100))
                (disponible, miseAJour) = await UpdateService.CheckForUpdateAsync();

            Assert.True(disponible);
            Assert.Equal("9.9.9", miseAJour!.Version);
            // The server builds the link from the request's own host, so it carries this test's
            // port.
            Assert.Equal($"http://127.0.0.1:{port}/releases/9.9.9.zip", miseAJour.DownloadUrl);

            // The dialog's buttons are off while its download runs, and on again once it has failed.
            var dialogue = new UpdateNotificationViewModel(new UpdateInfo { Version = "9.9.9", DownloadUrl = $"http://127.0.0.1:{port}/releases/absente.zip" });
            var boutonsActifs = new List<bool>();
            // Each change of the command's state records whether Close can run: false when the
            // download starts, true when it ends.
            dialogue.DownloadCommand.CanExecuteChanged += (_, _) => boutonsActifs.Add(dialogue.CloseCommand.CanExecute(null));
            dialogue.DownloadCommand.Execute(null);
            await Environnement.AttendreAsync(() => !dialogue.IsDownloading);
            Assert.Equal(new[] { false, true }, boutonsActifs);

            int dernierPourcentage = -1;
            // The last report must be 100%, and the saved file must be the zip's exact size.
            var zip = await UpdateService.DownloadUpdateAsync(miseAJour.DownloadUrl, new ProgresSynchrone(e => dernierPourcentage = e.ProgressPercentage));
            Assert.NotNull(zip);
            Assert.Equal(tailleZip, new FileInfo(zip).Length);
            Assert.Equal(100, dernierPourcentage);

            var application = Environnement.NouveauDossier();
            File.WriteAllText(Path.Combine(application, "GestionHeuresConduite.dll"), "ancien programme");
            File.WriteAllText(Path.Combine(application, "version.txt"), "1.0.2");
            // The arguments are the application folder, the zip and the version; version.txt
            // starts at 1.0.2 so its change to 9.9.9 is visible.
            var (code, sortie) = Environnement.Executer("TalsanexUpdater.dll", Environnement.NouveauDossier(), application, zip, "9.9.9");

            Assert.Equal(0, code);
            Assert.Equal("nouveau programme", File.ReadAllText(Path.Combine(application, "GestionHeuresConduite.dll")));
            Assert.Equal("nouvelle notice", File.ReadAllText(Path.Combine(application, "Lisez-moi.txt")));
            Assert.Equal("9.9.9", File.ReadAllText(Path.Combine(application, "version.txt")));
            // The updater deletes the zip it applied, and its output becomes the assertion message
            // if the zip is still there.
            Assert.False(File.Exists(zip), sortie);
        }
        finally
        {
            // Cleared so that later tests do not reach a server that is about to be killed.
            Environment.SetEnvironmentVariable("TALSANEX_UPDATE_URL", null);
            serveur.Kill(true);
        }
    }

    [Fact]
    public void LUpdaterSansArgumentsSansArchiveOuEnEchecNeChangeRien()
    {
        var application = Environnement.NouveauDossier();
        File.WriteAllText(Path.Combine(application, "version.txt"), "1.0.2");

        var (_, usage) = Environnement.Executer("TalsanexUpdater.dll", Environnement.NouveauDossier(), application);
        // With only the application folder the updater prints its usage; exit codes are not
        // checked in this test.
        Assert.Contains("Usage: Updater.exe <app_directory> <zip_path> <version>", usage);

        var (_, sortie) = Environnement.Executer("TalsanexUpdater.dll", Environnement.NouveauDossier(), application, Path.Combine(application, "absente.zip"), "9.9.9");
        Assert.Contains("Archive non trouvée", sortie);
        // The missing archive leaves the folder with its one file.
        Assert.Equal(new[] { "version.txt" }, Directory.GetFiles(application).Select(Path.GetFileName));
        Assert.Equal("1.0.2", File.ReadAllText(Path.Combine(application, "version.txt")));

        // A later file that cannot be written: the ones already copied are put back as they were.
        File.WriteAllText(Path.Combine(application, "GestionHeuresConduite.dll"), "ancien programme");
        // A plain file stands where the zip holds a folder named Donnees, so that entry cannot be
        // written.
        File.WriteAllText(Path.Combine(application, "Donnees"), "un fichier, pas un dossier");
        var source = Environnement.NouveauDossier();
        File.WriteAllText(Path.Combine(source, "GestionHeuresConduite.dll"), "nouveau programme");
        File.WriteAllText(Path.Combine(source, "Lisez-moi.txt"), "nouvelle notice");
        Directory.CreateDirectory(Path.Combine(source, "Donnees"));
        File.WriteAllText(Path.Combine(source, "Donnees", "carte.txt"), "nouvelles données");
        var zip = Path.Combine(Environnement.NouveauDossier(), "9.9.9.zip");
        ZipFile.CreateFromDirectory(source, zip);

        var (_, echec) = Environnement.Executer("TalsanexUpdater.dll", Environnement.NouveauDossier(), application, zip, "9.9.9");
        Assert.Contains("Mise à jour échouée", echec);
        Assert.Equal("ancien programme", File.ReadAllText(Path.Combine(application, "GestionHeuresConduite.dll")));
        // Files the update added are removed again, and version.txt keeps 1.0.2.
        Assert.False(File.Exists(Path.Combine(application, "Lisez-moi.txt")));
        Assert.Equal("1.0.2", File.ReadAllText(Path.Combine(application, "version.txt")));
    }

    /// <summary>Reports on the caller's thread, so the last report is known when the download returns.</summary>
    private sealed class ProgresSynchrone(Action<DownloadProgressEventArgs> action) : IProgress<DownloadProgressEventArgs>
    {
        public void Report(DownloadProgressEventArgs valeur) => action(valeur);
    }
}
