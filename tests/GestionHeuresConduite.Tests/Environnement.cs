/*
 * Gives the tests their shared fixtures: a new temporary folder per call, a fresh database, a
 * polling wait, sample drivers and activities, a way to run another built program, and byte images
 * of a driver card's files. The assembly attribute runs the tests one after another because they
 * set process-wide environment variables such as PCSC_CARTE and XDG_DATA_HOME.
 */
using System.Diagnostics;
using GestionHeuresConduite.Data;
using GestionHeuresConduite.Models;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GestionHeuresConduite.Tests;

/// <summary>
/// What the tests share: a fresh LocalApplicationData (and so a fresh database) per test, a card
/// image in the layout TachygrapheParser reads, and a wait for the view models' background loads.
/// </summary>
internal static class Environnement
{
    public static string NouveauDossier()
    {
        var dossier = Path.Combine(Path.GetTempPath(), "ghc-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dossier);
        return dossier;
    }

    /// <summary>Points LocalApplicationData at a new folder and returns a context on its empty database.</summary>
    public static async Task<GestionHeuresContext> NouvelleBaseAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NouveauDossier());
        var context = new GestionHeuresContext();
        await context.InitialiserBaseDeDonneesAsync();
        return context;
    }

    /// <summary>
    /// Checks the condition first, so one that is already true returns at once. Otherwise it
    /// retries every 50 ms and throws TimeoutException once the limit (15 s by default) has passed.
    /// </summary>
    public static async Task AttendreAsync(Func<bool> condition, int secondes = 15)
    {
        var limite = DateTime.Now.AddSeconds(secondes);
        while (!condition())
        {
            if (DateTime.Now > limite) throw new TimeoutException("La condition attendue n'est pas arrivée.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Only the card number, name and modification time vary. DateModification defaults to now, and
    /// the startup test relies on it to pick the latest driver.
    /// </summary>
    public static Conducteur Conducteur(string numero, string nom, DateTime? modification = null) => new()
    {
        NumeroCarteConduite = numero,
        Nom = nom,
        Prenom = "Jean",
        DateNaissance = new DateTime(1985, 6, 23),
        DateDelivranceCarte = DateTime.Today.AddYears(-1),
        DateExpirationCarte = DateTime.Today.AddYears(4),
        DateModification = modification ?? DateTime.Now
    };

    /// <summary>
    /// ToUniversalTime treats Unspecified dates as local, so the UTC pair is the local pair shifted
    /// by this machine's offset.
    /// </summary>
    public static Activite Activite(int conducteurId, TypeActivite type, DateTime debut, DateTime fin) => new()
    {
        ConducteurId = conducteurId,
        TypeActivite = type,
        DateHeureDebutLocale = debut,
        DateHeureFinLocale = fin,
        DateHeureDebutUtc = debut.ToUniversalTime(),
        DateHeureFinUtc = fin.ToUniversalTime()
    };

    /// <summary>Runs a built program of this solution with dotnet and returns its exit code and output.</summary>
    public static (int code, string sortie) Executer(string dll, string dossierConfig, params string[] arguments)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        info.Environment["XDG_CONFIG_HOME"] = dossierConfig;
        using var processus = Process.Start(info)!;
        // Both streams are read while the child runs, so a full pipe cannot block it before it
        // exits.
        var sortie = processus.StandardOutput.ReadToEndAsync();
        var erreurs = processus.StandardError.ReadToEndAsync();
        // After two minutes the whole process tree is killed, and ExitCode is then read from the
        // ended process.
        if (!processus.WaitForExit(120_000)) processus.Kill(true);
        return (processus.ExitCode, sortie.Result + erreurs.Result);
    }
}

/// <summary>
/// Writes a driver card's elementary files: identification 0520, activities 0504 (cyclic buffer
/// of daily records), vehicles 0505 and events 0503, as LecteurCarteService reads them.
/// </summary>
internal static class ImageCarte
{
    public static byte[] Identification(string numero, string nom, string prenom, DateTime delivrance, DateTime expiration)
    {
        // 143 bytes: card number at 1 (16 characters), authority at 17, three dates at 53, 57 and
        // 61, surname at 66, first name at 102, and a fixed birth date at 137. Each text must fit
        // its width, since PadRight never cuts a longer one.
        var donnees = new byte[143];
        donnees[0] = 0x11;
        Ascii(donnees, 1, numero.PadRight(16));
        Ascii(donnees, 17, "PREFECTURE".PadRight(36));
        TimeReal(donnees, 53, delivrance);
        TimeReal(donnees, 57, delivrance);
        TimeReal(donnees, 61, expiration);
        Ascii(donnees, 66, nom.PadRight(36));
        Ascii(donnees, 102, prenom.PadRight(35));
        new byte[] { 0x19, 0x85, 0x06, 0x23 }.CopyTo(donnees, 137);
        Ascii(donnees, 141, "FR");
        return donnees;
    }

    /// <summary>One daily record per day: the UTC day, its distance and its activity changes (type, minute after midnight UTC).</summary>
    public static byte[] Activites(params (DateTime jourUtc, int distanceKm, (TypeActivite type, int minute)[] changements)[] jours)
    {
        // Worked example: three days with 5, 6 and 3 changes give records of 22, 24 and 18 bytes.
        // The header's second word then holds 46, where the last record starts, counted after the
        // 4-byte header.
        var enregistrements = new List<byte>();
        int precedente = 0, dernier = 0;
        foreach (var (jour, distance, changements) in jours)
        {
            int longueur = 12 + 2 * changements.Length;
            dernier = enregistrements.Count;
            var enregistrement = new byte[longueur];
            Mot(enregistrement, 0, precedente);
            Mot(enregistrement, 2, longueur);
            TimeReal(enregistrement, 4, jour);
            Mot(enregistrement, 8, 1);
            Mot(enregistrement, 10, distance);
            for (int i = 0; i < changements.Length; i++)
            {
                int code = changements[i].type switch
                {
                    TypeActivite.Disponibilite => 1,
                    TypeActivite.AutreTravail => 2,
                    TypeActivite.Conduite => 3,
                    _ => 0
                };
                // The type code goes above the 11 minute bits: driving (3) at minute 360 gives 3
                // << 11 | 360 = 6504. Minutes up to 1439 fit, and rest or any unlisted type is 0.
                Mot(enregistrement, 12 + 2 * i, (code << 11) | changements[i].minute);
            }
            enregistrements.AddRange(enregistrement);
            precedente = longueur;
        }
        // The first header word stays 0 and the second is the offset of the last record written.
        // With no days both are 0 and only the header is returned.
        var donnees = new byte[4];
        Mot(donnees, 0, 0);
        Mot(donnees, 2, dernier);
        return donnees.Concat(enregistrements).ToArray();
    }

    public static byte[] Vehicule(string immatriculation, DateTime premiereUtilisation, DateTime derniereUtilisation)
    {
        var donnees = new byte[2 + 31];
        new byte[] { 0x01, 0x86, 0xA0, 0x01, 0x88, 0x94 }.CopyTo(donnees, 2);
        TimeReal(donnees, 8, premiereUtilisation, complet: true);
        TimeReal(donnees, 12, derniereUtilisation, complet: true);
        donnees[16] = 0x11;
        Ascii(donnees, 18, immatriculation.PadRight(13));
        return donnees;
    }

    public static byte[] Evenement(byte code, DateTime debut, DateTime fin)
    {
        var donnees = new byte[2 + 24];
        Mot(donnees, 0, 1);
        donnees[2] = code;
        TimeReal(donnees, 3, debut, complet: true);
        TimeReal(donnees, 7, fin, complet: true);
        return donnees;
    }

    /// <summary>Writes the files into a new folder and returns it, ready for PCSC_CARTE.</summary>
    public static string Ecrire(params (string ef, byte[] contenu)[] fichiers)
    {
        // Each file is named by its ef string, so callers pass four hex digits for the simulated
        // reader to count it as a card.
        var dossier = Environnement.NouveauDossier();
        foreach (var (ef, contenu) in fichiers)
            File.WriteAllBytes(Path.Combine(dossier, ef), contenu);
        return dossier;
    }

    private static void Ascii(byte[] donnees, int offset, string texte) => System.Text.Encoding.ASCII.GetBytes(texte).CopyTo(donnees, offset);

    /// <summary>
    /// Big-endian, keeping only the low 16 bits: 6504 becomes 0x19, 0x68.
    /// </summary>
    private static void Mot(byte[] donnees, int offset, int valeur)
    {
        donnees[offset] = (byte)(valeur >> 8);
        donnees[offset + 1] = (byte)valeur;
    }

    private static void TimeReal(byte[] donnees, int offset, DateTime date, bool complet = false)
    {
        // The kind is relabelled as UTC without conversion, so the wall-clock value is written as
        // is. Without complet, the time of day is dropped.
        var utc = DateTime.SpecifyKind(complet ? date : date.Date, DateTimeKind.Utc);
        // Seconds since the Unix epoch, stored big-endian: one minute past the epoch gives 00 00
        // 00 3C.
        var secondes = (uint)(utc - DateTime.UnixEpoch).TotalSeconds;
        donnees[offset] = (byte)(secondes >> 24);
        donnees[offset + 1] = (byte)(secondes >> 16);
        donnees[offset + 2] = (byte)(secondes >> 8);
        donnees[offset + 3] = (byte)secondes;
    }
}
