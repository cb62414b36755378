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

        await Environnement.AttendreAsync(() => vm.ViewModelActuel is LectureCarteViewModel);
        await Environnement.AttendreAsync(() => vm.StatutLecteur == StatutLecteur.LecteurAvecCarte);
    }

    [Fact]
    public async Task AvecDesConducteursLeDernierModifieOuvreSonTableauDeBord()
    {
        using var context = await Environnement.NouvelleBaseAsync();
        context.Conducteurs.Add(Environnement.Conducteur("ANCIEN", "DURAND", DateTime.Now.AddDays(-2)));
        context.Conducteurs.Add(Environnement.Conducteur("RECENT", "MARTIN", DateTime.Now));
        await context.SaveChangesAsync();

        var vm = new MainViewModel();

        await Environnement.AttendreAsync(() => vm.ViewModelActuel is DashboardViewModel);
        Assert.Equal("RECENT", vm.ConducteurActuel!.NumeroCarteConduite);
        Assert.Equal("RECENT", ((DashboardViewModel)vm.ViewModelActuel).Conducteur!.NumeroCarteConduite);
    }
}
