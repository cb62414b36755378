/*
 * Starts MainViewModel against a fresh database and the simulated reader, and checks which screen
 * it opens first: the card reading screen when no driver is saved, otherwise the dashboard of the
 * driver modified last. Each test then checks how the main view model follows the reader once that
 * screen is shown.
 */
using System.Reflection;
using GestionHeuresConduite.Data;
using GestionHeuresConduite.Models;
using GestionHeuresConduite.Services;
using GestionHeuresConduite.ViewModels;
using Xunit;

namespace GestionHeuresConduite.Tests;

public class DemarrageTests
{
    [Fact]
    public async Task SansConducteurLeProgrammeOuvreLaLectureEtSuitLeLecteur()
    {
        Environment.SetEnvironmentVariable("PCSC_CARTE", LectureCarteTests.EcrireCarte());
        using var _ = await Environnement.NouvelleBaseAsync();

        var vm = new MainViewModel();

        // The first screen and the reader status are set in the background, so both are awaited
        // rather than read at once.
        await Environnement.AttendreAsync(() => vm.ViewModelActuel is LectureCarteViewModel);
        await Environnement.AttendreAsync(() => vm.StatutLecteur == StatutLecteur.LecteurAvecCarte);

        // The card reading screen that is left stops polling: it no longer follows the reader.
        var lecture = (LectureCarteViewModel)vm.ViewModelActuel;
        await Environnement.AttendreAsync(() => lecture.StatutLecteur == StatutLecteur.LecteurAvecCarte);
        vm.NaviguerVersSupportCommand.Execute(null);
        // A new empty folder keeps the simulated reader present but with no card, since it holds
        // no EF file.
        Environment.SetEnvironmentVariable("PCSC_CARTE", Environnement.NouveauDossier());
        await Environnement.AttendreAsync(() => vm.StatutLecteur == StatutLecteur.LecteurSansCarte);
        // If the left screen still followed the reader, 2.5 s would give it time to see the empty
        // one.
        await Task.Delay(2500);
        Assert.Equal(StatutLecteur.LecteurAvecCarte, lecture.StatutLecteur);
    }

    [Fact]
    public async Task AvecDesConducteursLeDernierModifieOuvreSonTableauDeBord()
    {
        Environment.SetEnvironmentVariable("PCSC_CARTE", LectureCarteTests.EcrireCarte());
        using var context = await Environnement.NouvelleBaseAsync();
        context.Conducteurs.Add(Environnement.Conducteur("ANCIEN", "DURAND", DateTime.Now.AddDays(-2)));
        var recent = Environnement.Conducteur("RECENT", "MARTIN", DateTime.Now);
        context.Conducteurs.Add(recent);
        // Saved before the activity so that recent.Id holds the key the database gave it.
        await context.SaveChangesAsync();
        context.Activites.Add(Environnement.Activite(recent.Id, TypeActivite.Conduite, DateTime.Today.AddHours(8), DateTime.Today.AddHours(9)));
        await context.SaveChangesAsync();

        var vm = new MainViewModel();

        await Environnement.AttendreAsync(() => vm.ViewModelActuel is DashboardViewModel);
        Assert.Equal("RECENT", vm.ConducteurActuel!.NumeroCarteConduite);
        Assert.Equal("RECENT", ((DashboardViewModel)vm.ViewModelActuel).Conducteur!.NumeroCarteConduite);

        // An unknown card signalled while the reader holds no driver data is not imported under RECENT.
        await Environnement.AttendreAsync(() => vm.StatutLecteur == StatutLecteur.LecteurAvecCarte);
        // The handler is not public, so reflection calls it, with a null sender.
        typeof(MainViewModel).GetMethod("OnCarteDetectee", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(vm, new object?[] { null, new CarteDetecteeEventArgs { NumeroCarteConducteur = "F100000012345678" } });
        await Task.Delay(3000);
        using var verification = new GestionHeuresContext();
        // Only the activity added above belongs to RECENT, so none of the card's activities were
        // added under that driver.
        Assert.Single(verification.Activites.Where(a => a.ConducteurId == recent.Id));
    }
}
