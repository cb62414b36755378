using System.Reflection;
using GestionHeuresConduite.ViewModels;
using Microsoft.Data.Sqlite;
using Xunit;

namespace GestionHeuresConduite.Tests;

public class SupportTests
{
    [Fact]
    public async Task LaBaseJointeAuTicketNeNommePlusLeConducteur()
    {
        // The program's own database, with its connection left open as the running program leaves it.
        using var context = await Environnement.NouvelleBaseAsync();
        var conducteur = Environnement.Conducteur("F1234567890ABCD1", "MARTIN");
        context.Conducteurs.Add(conducteur);
        await context.SaveChangesAsync();

        // The command passes through Application.Current, so the anonymisation is reached directly.
        var anonymiser = typeof(SupportViewModel).GetMethod("AnonymiserBaseDonneesAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var chemin = await (Task<string>)anonymiser.Invoke(new SupportViewModel(context, conducteur), null)!;

        // The sender posts that one file: read a copy of it alone.
        var envoye = Path.Combine(Environnement.NouveauDossier(), "database_anonymized.db");
        File.Copy(chemin, envoye);
        using var connexion = new SqliteConnection($"Data Source={envoye};Pooling=False");
        connexion.Open();
        using var commande = connexion.CreateCommand();
        commande.CommandText = "SELECT Prenom || ' ' || Nom || ' ' || NumeroCarteConduite FROM Conducteurs";
        Assert.Equal("Anonyme Conducteur1 ANON0001", commande.ExecuteScalar());
    }
}
