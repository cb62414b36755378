/*
 * Builds the dashboard, activities and events view models over a fresh database seeded by
 * SemaineStockeeAsync, then checks what each shows once loading ends. The seed puts three
 * activities, 240 km and two events on today, plus one activity and one event weeks back. Every
 * count below follows from which of these fall in the period or filter shown.
 */
using GestionHeuresConduite.Data;
using GestionHeuresConduite.Helpers;
using GestionHeuresConduite.Models;
using GestionHeuresConduite.Services;
using GestionHeuresConduite.ViewModels;
using Xunit;

namespace GestionHeuresConduite.Tests;

/// <summary>The screens' view models over a real database, as MainViewModel builds them.</summary>
public class VuesTests
{
    /// <summary>
    /// Local midnight today; every seeded time is an offset from it.
    /// </summary>
    private static readonly DateTime Aujourdhui = DateTime.Today;

    /// <summary>A driver with a morning of activities today, one older activity, today's distance and events.</summary>
    private static async Task<Conducteur> SemaineStockeeAsync(GestionHeuresContext context)
    {
        // The driver is saved first so its Id is set before the activities, distance and events
        // refer to it.
        var conducteur = Environnement.Conducteur("C1", "MARTIN");
        context.Conducteurs.Add(conducteur);
        await context.SaveChangesAsync();
        // Today holds driving 8:00-10:00 (120 min), rest 10:00-10:45 and driving 10:45-12:00 (75
        // min), so 195 minutes of driving. The fourth activity, 40 days back, lies outside any
        // week or month that contains today.
        context.Activites.AddRange(
            Environnement.Activite(conducteur.Id, TypeActivite.Conduite, Aujourdhui.AddHours(8), Aujourdhui.AddHours(10)),
            Environnement.Activite(conducteur.Id, TypeActivite.Repos, Aujourdhui.AddHours(10), Aujourdhui.AddHours(10.75)),
            Environnement.Activite(conducteur.Id, TypeActivite.Conduite, Aujourdhui.AddHours(10.75), Aujourdhui.AddHours(12)),
            Environnement.Activite(conducteur.Id, TypeActivite.Conduite, Aujourdhui.AddDays(-40).AddHours(8), Aujourdhui.AddDays(-40).AddHours(9)));
        context.DistancesQuotidiennes.Add(new DistanceQuotidienne { ConducteurId = conducteur.Id, Date = Aujourdhui, DistanceKm = 240 });
        // Two events fall today and one 60 days back, so the total is three but only two are in
        // the current month.
        context.Evenements.AddRange(
            Evenement(conducteur.Id, "Conduite continue", Aujourdhui.AddHours(8)),
            Evenement(conducteur.Id, "Repos journalier < 9", Aujourdhui.AddHours(1)),
            Evenement(conducteur.Id, "Conduite continue", Aujourdhui.AddDays(-60)));
        await context.SaveChangesAsync();
        return conducteur;
    }

    /// <summary>
    /// Builds a one-hour event whose UTC bounds are converted from the given local start.
    /// </summary>
    private static Evenement Evenement(int conducteurId, string type, DateTime debut) => new()
    {
        ConducteurId = conducteurId,
        TypeEvenement = type,
        DateHeureDebutLocale = debut,
        DateHeureFinLocale = debut.AddHours(1),
        DateHeureDebutUtc = debut.ToUniversalTime(),
        DateHeureFinUtc = debut.AddHours(1).ToUniversalTime()
    };

    [Fact]
    public async Task LeTableauDeBordMontreLaPeriodeEtSeDeplace()
    {
        using var context = await Environnement.NouvelleBaseAsync();
        var conducteur = await SemaineStockeeAsync(context);

        var vm = new DashboardViewModel(context, new StatistiquesService(context), conducteur);
        // Construction starts the first load by itself, so the test polls EstEnChargement until it
        // ends.
        await Environnement.AttendreAsync(() => !vm.EstEnChargement);

        Assert.Equal("", vm.MessageErreur);
        Assert.Equal(7, vm.ActivitesSemaine.Count);
        var jour = Assert.Single(vm.ActivitesSemaine, j => j.Date == Aujourdhui);
        Assert.Equal(3, jour.Activites.Count);
        Assert.Equal(2, jour.Infractions.Count);
        Assert.Equal(240, jour.DistanceKm);
        Assert.All(vm.ActivitesSemaine.Where(j => j.Date != Aujourdhui), j => Assert.Empty(j.Activites));
        // 120 + 75 driving minutes from the seed.
        Assert.Equal(195, vm.Statistiques.TempsConduiteAujourdhui);
        Assert.Equal(240, vm.Statistiques.DistanceAujourdhui);

        // Quick clicks: the last period asked for is the one shown.
        var semaine = vm.PeriodeCourante;
        // Next, next, previous nets one week ahead. If an earlier load finished last, the label
        // and the days would disagree, which the following assertions check.
        vm.DateSuivanteCommand.Execute(null);
        vm.DateSuivanteCommand.Execute(null);
        vm.DatePrecedenteCommand.Execute(null);
        await Environnement.AttendreAsync(() => !vm.EstEnChargement);
        Assert.Equal("", vm.MessageErreur);
        Assert.Equal(PeriodeHelper.FormaterPeriode(ModeVue.Semaine, Aujourdhui.AddDays(7)), vm.PeriodeCourante);
        Assert.Equal(vm.PeriodeCourante, PeriodeHelper.FormaterPeriode(ModeVue.Semaine, vm.ActivitesSemaine[0].Date));
        Assert.All(vm.ActivitesSemaine, j => Assert.Empty(j.Activites));

        // One more step back returns to the seeded week with its three activities.
        vm.DatePrecedenteCommand.Execute(null);
        await Environnement.AttendreAsync(() => !vm.EstEnChargement);
        Assert.Equal(semaine, vm.PeriodeCourante);
        Assert.Equal(3, vm.ActivitesSemaine.Single(j => j.Date == Aujourdhui).Activites.Count);

        // The month view fills the same day list, with one entry per day of the current month.
        vm.ChangerVueCommand.Execute("Mois");
        await Environnement.AttendreAsync(() => !vm.EstEnChargement);
        Assert.Equal(PeriodeHelper.FormaterPeriode(ModeVue.Mois, Aujourdhui), vm.PeriodeCourante);
        Assert.Equal(DateTime.DaysInMonth(Aujourdhui.Year, Aujourdhui.Month), vm.ActivitesSemaine.Count);

        var annonces = new List<string?>();
        vm.PropertyChanged += (_, e) => annonces.Add(e.PropertyName);
        // AUneErreur follows MessageErreur, so setting the message must also announce it.
        vm.MessageErreur = "Lecture impossible";
        Assert.Contains(nameof(vm.AUneErreur), annonces);
    }

    [Fact]
    public async Task LesActivitesDeLaPeriodeSeFiltrentParType()
    {
        using var context = await Environnement.NouvelleBaseAsync();
        var conducteur = await SemaineStockeeAsync(context);

        var vm = new ActivitesViewModel(context, conducteur);
        await Environnement.AttendreAsync(() => !vm.EstEnChargement);
        // Only today's three activities fall in the default period.
        Assert.Equal(3, vm.Activites.Count);

        // Setting the filter reloads by itself, leaving the two driving entries.
        vm.FiltreTypeActivite = TypeActivite.Conduite;
        await Environnement.AttendreAsync(() => !vm.EstEnChargement);
        Assert.Equal(2, vm.Activites.Count);
        Assert.All(vm.Activites, a => Assert.Equal(TypeActivite.Conduite, a.TypeActivite));
    }

    [Fact]
    public async Task LesEvenementsSeComptentEtSeFiltrent()
    {
        using var context = await Environnement.NouvelleBaseAsync();
        var conducteur = await SemaineStockeeAsync(context);

        // A type chosen while the first load runs is queried after it.
        var vm = new EvenementsViewModel(context, conducteur);
        // Awaiting the command is enough here; with no polling, the filtered list must already be
        // final.
        await vm.FiltrerEvenementsCommand.ExecuteAsync("Repos journalier < 9");
        Assert.Equal("Repos journalier < 9", Assert.Single(vm.Evenements).TypeEvenement);
        // The counts ignore the type filter: three stored, two in the current month, two recent.
        Assert.Equal(3, vm.NombreTotal);
        Assert.Equal(2, vm.NombreMoisCourant);
        Assert.Equal(2, vm.EvenementsRecents.Count);

        // "Tous" clears the type filter. The list then holds all three events, the one 60 days
        // back included.
        await vm.FiltrerEvenementsCommand.ExecuteAsync("Tous");
        Assert.Equal(3, vm.Evenements.Count);
    }
}
