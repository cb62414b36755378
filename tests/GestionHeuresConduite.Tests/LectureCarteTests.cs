/*
 * Builds a driver card image in a temporary folder and reads it through LecteurCarteService and
 * the simulated reader, checking each parsed field against what ImageCarte wrote. It also checks
 * the reading screen's connect and disconnect commands, and what comes of an incomplete
 * identification or an absent card.
 */
using GestionHeuresConduite.Models;
using GestionHeuresConduite.Services;
using GestionHeuresConduite.ViewModels;
using Xunit;

namespace GestionHeuresConduite.Tests;

public class LectureCarteTests
{
    /// <summary>
    /// The days are taken relative to today's UTC date when the class loads, so the card and the
    /// expected values share them; DemarrageTests uses the same card.
    /// </summary>
    internal static readonly DateTime Jour1 = DateTime.UtcNow.Date.AddDays(-3);
    internal static readonly DateTime Jour2 = DateTime.UtcNow.Date.AddDays(-2);
    internal static readonly DateTime Jour3 = DateTime.UtcNow.Date.AddDays(-1);

    /// <summary>A card holding a driver, three days of activities, a vehicle and a speeding event.</summary>
    internal static string EcrireCarte() => ImageCarte.Ecrire(
        ("0520", ImageCarte.Identification("F100000012345678", "DUPONT", "JEAN", DateTime.UtcNow.Date.AddYears(-1), new DateTime(2030, 5, 31))),
        ("0504", ImageCarte.Activites(
            (Jour1, 215, new[] { (TypeActivite.Repos, 0), (TypeActivite.Conduite, 360), (TypeActivite.AutreTravail, 480), (TypeActivite.Conduite, 510), (TypeActivite.Repos, 600) }),
            (Jour2, 180, new[] { (TypeActivite.Repos, 0), (TypeActivite.Disponibilite, 420), (TypeActivite.Conduite, 450), (TypeActivite.Repos, 720), (TypeActivite.AutreTravail, 750), (TypeActivite.Repos, 780) }),
            (Jour3, 95, new[] { (TypeActivite.Repos, 0), (TypeActivite.AutreTravail, 480), (TypeActivite.Conduite, 1200) }))),
        ("0505", ImageCarte.Vehicule("AB-123-CD", Jour1.AddHours(5), Jour2.AddHours(14))),
        ("0503", ImageCarte.Evenement(0x07, Jour1.AddHours(9), Jour1.AddHours(9).AddMinutes(5))));

    [Fact]
    public async Task LaCarteEstLueEnEntierParLeLecteur()
    {
        Environment.SetEnvironmentVariable("PCSC_CARTE", EcrireCarte());
        // A new data folder makes the exports folder below it hold only this read's file, which
        // Single relies on.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Environnement.NouveauDossier());
        var service = new LecteurCarteService();

        var lecteurs = await service.ObtenirPortsDisponiblesAsync();
        // The simulated reader lists its one reader while PCSC_CARTE names an existing folder.
        Assert.Single(lecteurs);
        Assert.True(await service.ConnecterAsync(lecteurs[0]));
        Assert.True(await service.VerifierPresenceCarteAsync());

        var conducteur = await service.LireIdentificationConducteurAsync();
        Assert.NotNull(conducteur);
        Assert.Equal("F100000012345678", conducteur.NumeroCarteConduite);
        Assert.Equal("JEAN DUPONT", conducteur.NomComplet);
        Assert.Equal(new DateTime(2030, 5, 31), conducteur.DateExpirationCarte);
        Assert.Equal(new DateTime(1985, 6, 23), conducteur.DateNaissance);

        var activites = await service.LireActivitesAsync();
        // Each change minute becomes a start time: on Jour1, 360, 480, 510 and 600 give 06:00,
        // 08:00, 08:30 and 10:00. Each activity ends where the next begins, and the day's last one
        // ends one second before midnight.
        var attendues = new (TypeActivite, DateTime, DateTime)[]
        {
            (TypeActivite.Repos, Jour1, Jour1.AddHours(6)),
            (TypeActivite.Conduite, Jour1.AddHours(6), Jour1.AddHours(8)),
            (TypeActivite.AutreTravail, Jour1.AddHours(8), Jour1.AddHours(8.5)),
            (TypeActivite.Conduite, Jour1.AddHours(8.5), Jour1.AddHours(10)),
            (TypeActivite.Repos, Jour1.AddHours(10), Jour1.AddDays(1).AddSeconds(-1)),
            (TypeActivite.Repos, Jour2, Jour2.AddHours(7)),
            (TypeActivite.Disponibilite, Jour2.AddHours(7), Jour2.AddHours(7.5)),
            (TypeActivite.Conduite, Jour2.AddHours(7.5), Jour2.AddHours(12)),
            (TypeActivite.Repos, Jour2.AddHours(12), Jour2.AddHours(12.5)),
            (TypeActivite.AutreTravail, Jour2.AddHours(12.5), Jour2.AddHours(13)),
            (TypeActivite.Repos, Jour2.AddHours(13), Jour2.AddDays(1).AddSeconds(-1)),
            // Three changes are read as they are, and the last one lasts until the end of the day.
            (TypeActivite.Repos, Jour3, Jour3.AddHours(8)),
            (TypeActivite.AutreTravail, Jour3.AddHours(8), Jour3.AddHours(20)),
            (TypeActivite.Conduite, Jour3.AddHours(20), Jour3.AddDays(1).AddSeconds(-1)),
        };
        Assert.Equal(attendues, activites.Select(a => (a.TypeActivite, a.DateHeureDebutUtc, a.DateHeureFinUtc)));
        var paris = TimeZoneInfo.FindSystemTimeZoneById("Romance Standard Time");
        // Local times must be the UTC ones converted to Paris time, whatever this machine's own
        // zone is.
        Assert.All(activites, a => Assert.Equal(TimeZoneInfo.ConvertTimeFromUtc(a.DateHeureDebutUtc, paris), a.DateHeureDebutLocale));
        var export = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GestionHeuresConduite", "exports")).Single();
        // 14 is 5 + 6 + 3, the changes of the three days.
        Assert.Equal(14, System.Text.Json.JsonDocument.Parse(File.ReadAllText(export)).RootElement.GetProperty("nombreActivites").GetInt32());

        var vehicule = Assert.Single(await service.LireVehiculesUtilisesAsync());
        Assert.Equal("AB-123-CD", vehicule.Immatriculation);
        Assert.Equal(Jour1.AddHours(5), vehicule.DatePremiereUtilisation);
        Assert.Equal(Jour2.AddHours(14), vehicule.DateDerniereUtilisation);

        var evenement = Assert.Single(await service.LireEvenementsAsync());
        Assert.Equal("Dépassement limite de vitesse", evenement.TypeEvenement);
        Assert.Equal(Jour1.AddHours(9), evenement.DateHeureDebut);

        var distances = await service.LireDistancesQuotidiennesAsync();
        // Distances come back newest day first, one per daily record.
        Assert.Equal(new[] { (Jour3, 95), (Jour2, 180), (Jour1, 215) }, distances.Select(d => (d.Date, d.DistanceKm)));
    }

    [Fact]
    public async Task LEcranDeLectureResteDeconnecteJusquALaProchaineConnexion()
    {
        Environment.SetEnvironmentVariable("PCSC_CARTE", EcrireCarte());
        using var context = await Environnement.NouvelleBaseAsync();
        var vm = new LectureCarteViewModel(context, new LecteurCarteService());
        // The screen reaches the card status on its own, so the status is awaited rather than
        // read.
        await Environnement.AttendreAsync(() => vm.StatutLecteur == StatutLecteur.LecteurAvecCarte);

        await vm.DeconnecterCommand.ExecuteAsync(null);
        // The wait leaves room for background polling to reconnect, which must not happen before
        // ConnecterCommand.
        await Task.Delay(2500);
        Assert.False(vm.EstConnecte);

        await vm.ConnecterCommand.ExecuteAsync(null);
        Assert.True(vm.EstConnecte);
        vm.Arreter();
    }

    [Fact]
    public async Task SansCarteNiIdentificationCompleteAucunConducteurNestLu()
    {
        // 142 bytes, one short of the 143 an identification image has, gives no driver.
        Assert.Null(TachygrapheParser.ParserIdentification(new byte[142]));

        // With an empty folder the reader is listed and connects, but it holds no EF file and so
        // no card.
        Environment.SetEnvironmentVariable("PCSC_CARTE", Environnement.NouveauDossier());
        var service = new LecteurCarteService();
        var lecteurs = await service.ObtenirPortsDisponiblesAsync();
        Assert.True(await service.ConnecterAsync(lecteurs.Single()));
        Assert.False(await service.VerifierPresenceCarteAsync());
        Assert.Null(await service.LireIdentificationConducteurAsync());
    }
}
