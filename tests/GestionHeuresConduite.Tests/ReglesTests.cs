/*
 * Checks the card-reading rules on hand-built card images from ImageCarte.Activites. It covers the
 * infraction names TachygrapheParser derives from activities, daily distances read from a wrapped
 * circular buffer, and the splitting of an activity that crosses midnight.
 */
using GestionHeuresConduite.Models;
using GestionHeuresConduite.Services;
using Xunit;

namespace GestionHeuresConduite.Tests;

/// <summary>The rules the card reading rests on: infractions computed from activities, and the midnight split.</summary>
public class ReglesTests
{
    private static readonly DateTime Jour1 = DateTime.UtcNow.Date.AddDays(-5);
    private static readonly DateTime Jour2 = Jour1.AddDays(1);

    /// <summary>
    /// Keeps only each event's type name, so assertions work on strings; the empty buffer and the 1
    /// are passed through unchanged.
    /// </summary>
    private static string[] Infractions(params (DateTime, int, (TypeActivite, int)[])[] jours) =>
        TachygrapheParser.ParserEvenements(Array.Empty<byte>(), 1, ImageCarte.Activites(jours)).Select(e => e.TypeEvenement).ToArray();

    [Fact]
    public void LesInfractionsSontCalculeesDepuisLesActivites()
    {
        // Driving from minute 360 to 660 is 300 minutes without a break.
        var conduiteContinue = Infractions((Jour1, 0, new[] { (TypeActivite.Repos, 0), (TypeActivite.Conduite, 360), (TypeActivite.Repos, 660), (TypeActivite.Disponibilite, 1200), (TypeActivite.Repos, 1230) }));
        Assert.Contains("Conduite continue", conduiteContinue);

        // 240 minutes of driving plus 150 of other work gives 390 minutes without rest. The
        // driving alone stays short of the continuous limit, so only the break rule fires.
        var travailSansPause = Infractions((Jour1, 0, new[] { (TypeActivite.Repos, 0), (TypeActivite.Conduite, 360), (TypeActivite.AutreTravail, 600), (TypeActivite.Repos, 750), (TypeActivite.Disponibilite, 1200) }));
        Assert.Contains("repos 30 min. pour 6 h de travail", travailSansPause);
        Assert.DoesNotContain("Conduite continue", travailSansPause);

        // Rest runs from minute 1080 to minute 120 of the next day: 1440 - 1080 + 120 = 480
        // minutes, under nine hours.
        var reposCourt = Infractions(
            (Jour1, 0, new[] { (TypeActivite.Repos, 0), (TypeActivite.Disponibilite, 780), (TypeActivite.AutreTravail, 840), (TypeActivite.Repos, 1080) }),
            (Jour2, 0, new[] { (TypeActivite.Repos, 0), (TypeActivite.AutreTravail, 120), (TypeActivite.Disponibilite, 360), (TypeActivite.Repos, 390) }));
        Assert.Contains("Repos journalier < 9", reposCourt);

        // Two 120-minute drives split by 45 minutes of rest make 255 minutes of work in all, and
        // break none of the three rules.
        var journeeLegale = Infractions((Jour1, 0, new[] { (TypeActivite.Repos, 0), (TypeActivite.Conduite, 360), (TypeActivite.Repos, 480), (TypeActivite.Conduite, 525), (TypeActivite.AutreTravail, 645), (TypeActivite.Repos, 660) }));
        Assert.DoesNotContain("Conduite continue", journeeLegale);
        Assert.DoesNotContain("repos 30 min. pour 6 h de travail", journeeLegale);
        Assert.DoesNotContain("Repos journalier < 9", journeeLegale);
    }

    [Fact]
    public void LesDistancesSeLisentQuandLeTamponCirculaireRevientAuDebut()
    {
        // Three records of 14 bytes stored R2 R3 R1: the oldest at the end, the newest in the middle.
        var repos = new[] { (TypeActivite.Repos, 0) };
        var lineaire = ImageCarte.Activites((Jour1, 100, repos), (Jour2, 200, repos), (Jour2.AddDays(1), 300, repos));
        // A new four-byte header comes first, then bytes 18..46 (R2, R3), then bytes 4..18 (R1).
        var circulaire = new byte[] { 0, 28, 0, 14 }.Concat(lineaire[18..46]).Concat(lineaire[4..18]).ToArray();

        var distances = TachygrapheParser.ParserDistancesQuotidiennes(circulaire, 1);

        // Distances come back newest first (300, 200, 100) whatever the storage order.
        Assert.Equal(new[] { (Jour2.AddDays(1), 300), (Jour2, 200), (Jour1, 100) }, distances.Select(d => (d.Date, d.DistanceKm)));
    }

    [Fact]
    public void UneActiviteQuiPasseMinuitEstCoupeeParJour()
    {
        var soir = new DateTime(2026, 3, 4, 22, 0, 0);
        var activite = Environnement.Activite(1, TypeActivite.Conduite, soir, soir.AddHours(4));
        // UTC bounds come from the Paris zone, so the split is checked against both clocks.
        var paris = TimeZoneInfo.FindSystemTimeZoneById("Romance Standard Time");
        activite.DateHeureDebutUtc = TimeZoneInfo.ConvertTimeToUtc(activite.DateHeureDebutLocale, paris);
        activite.DateHeureFinUtc = TimeZoneInfo.ConvertTimeToUtc(activite.DateHeureFinLocale, paris);

        var segments = ActiviteProcessingService.CouperActivitesTraversantMinuit(new List<Activite> { activite });

        Assert.Equal(2, segments.Count);
        Assert.All(segments, s => Assert.Equal(TypeActivite.Conduite, s.TypeActivite));
        // The first segment stops one second before midnight, so the two segments sum to four
        // hours minus one second.
        Assert.Equal((soir, soir.Date.AddDays(1).AddSeconds(-1)), (segments[0].DateHeureDebutLocale, segments[0].DateHeureFinLocale));
        Assert.Equal((soir.Date.AddDays(1), soir.AddHours(4)), (segments[1].DateHeureDebutLocale, segments[1].DateHeureFinLocale));
        Assert.Equal(activite.DateHeureFinUtc, segments[1].DateHeureFinUtc);
        Assert.Equal(TimeSpan.FromHours(4).TotalSeconds - 1, segments.Sum(s => (s.DateHeureFinLocale - s.DateHeureDebutLocale).TotalSeconds));
    }
}
