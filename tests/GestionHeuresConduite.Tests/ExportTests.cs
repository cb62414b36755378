/*
 * Writes workbooks with ExcelExportService, reads their first sheet back with EPPlus and checks
 * cell values. It also checks that LogService lines reach both its file and its in-memory text,
 * and can be copied elsewhere.
 */
using GestionHeuresConduite.Models;
using GestionHeuresConduite.Services;
using OfficeOpenXml;
using Xunit;

namespace GestionHeuresConduite.Tests;

public class ExportTests
{
    private static readonly DateTime Jour = new(2026, 3, 4);

    private static ExcelWorksheet Relire(string chemin) => new ExcelPackage(new FileInfo(chemin)).Workbook.Worksheets.First();

    [Fact]
    public async Task LesActivitesSontExporteesUneParLigne()
    {
        var conduite = Environnement.Activite(1, TypeActivite.Conduite, Jour.AddHours(8), Jour.AddHours(10.5));
        conduite.ImmatriculationVehicule = "AB-123-CD";
        var repos = Environnement.Activite(1, TypeActivite.Repos, Jour.AddHours(10.5), Jour.AddHours(11));

        var chemin = await ExcelExportService.ExporterActivitesAsync(new List<Activite> { conduite, repos }, "Semaine du 02/03/2026", "Jean MARTIN");

        var feuille = Relire(chemin);
        // Data starts on row 8. Dates come back as dd/MM/yyyy text, times as HH:mm and durations
        // as hh:mm, so 08:00 to 10:30 gives 02:30.
        Assert.Equal(new object[] { "04/03/2026", "08:00", "04/03/2026", "10:30", "Conduite", "02:30", "AB-123-CD" },
            Enumerable.Range(1, 7).Select(c => feuille.Cells[8, c].Value));
        Assert.Equal(new object[] { "10:30", "Repos", "00:30" }, new[] { feuille.Cells[9, 2].Value, feuille.Cells[9, 5].Value, feuille.Cells[9, 6].Value });
        // Row 10 is empty, because two activities make exactly two rows.
        Assert.Null(feuille.Cells[10, 1].Value);
    }

    [Fact]
    public async Task LeResumeDonneUneLigneParJourEtLesTotaux()
    {
        var jours = new List<JourActivites>
        {
            new() { Date = Jour.AddDays(1), DistanceKm = 80, Activites = { Environnement.Activite(1, TypeActivite.Conduite, Jour.AddDays(1).AddHours(8), Jour.AddDays(1).AddHours(9)) } },
            new() { Date = Jour, DistanceKm = 240, Activites =
            {
                Environnement.Activite(1, TypeActivite.Conduite, Jour.AddHours(8), Jour.AddHours(11.25)),
                Environnement.Activite(1, TypeActivite.AutreTravail, Jour.AddHours(11.25), Jour.AddHours(12)),
                Environnement.Activite(1, TypeActivite.Repos, Jour.AddHours(12), Jour.AddHours(23))
            } }
        };

        var chemin = await ExcelExportService.ExporterResumeAsync(jours, "02/03/2026 au 08/03/2026", "Jean MARTIN");

        var feuille = Relire(chemin);
        // The days are given newest first but come out oldest first. Column 4's 4h 00min is the 3h
        // 15min of driving plus the 45min of other work, and the 11 h of rest is in none of
        // columns 2 to 6. The distance is the current culture's F1 text.
        Assert.Equal(new object[] { "04/03/2026", "3h 15min", "45min", "4h 00min", "0min", "0min", 240.0.ToString("F1") },
            Enumerable.Range(1, 7).Select(c => feuille.Cells[8, c].Value));
        Assert.Equal("05/03/2026", feuille.Cells[9, 1].Value);
        // Totals are on row 11: 3h 15min + 1h of driving, and 240 + 80 km.
        Assert.Equal(new object[] { "TOTAUX PÉRIODE", "4h 15min", 320.0.ToString("F1") },
            new[] { feuille.Cells[11, 1].Value, feuille.Cells[11, 2].Value, feuille.Cells[11, 7].Value });
    }

    [Fact]
    public void LeJournalEcritSesLignesEtSExporte()
    {
        var marque = $"Lecture de carte {Guid.NewGuid()}";
        LogService.Info(marque);
        LogService.Error("Échec simulé", new InvalidOperationException("carte illisible"));

        DebugHelper.HexDump(new byte[] { 0x41, 0x42, 0x00 }, marque);
        Assert.Contains($"[INFO] {marque}", File.ReadAllText(LogService.ObtenirCheminLog()));
        // Three bytes take 9 of the 48 hex characters a 16-byte line has, hence 39 spaces before
        // the text column, where the zero byte shows as a dot.
        Assert.Contains($"[DEBUG] {marque} 0000: 41 42 00 {new string(' ', 39)}AB.", LogService.ObtenirLogs());
        Assert.Contains("carte illisible", LogService.ObtenirLogs());

        var copie = Path.Combine(Environnement.NouveauDossier(), "logs.txt");
        Assert.True(LogService.ExporterLogs(copie));
        Assert.Contains(marque, File.ReadAllText(copie));
    }
}
