// Stand-in for the two servers the program talks to: the update server (update.json and the
// release zips) and the support-ticket server. It serves the newest <version>.zip of a releases
// folder and saves each ticket in its own folder under a tickets folder.
// Start: dotnet run --project stubs/ServeurTalsanex -- --releases <dossier> --tickets <dossier> [--urls http://127.0.0.1:5080]
using System.Text.Json;

// Serves update.json for the highest-versioned zip in the releases folder, with a download link
// built from the request's own scheme and host. It serves those zips by file name, and stores each
// support ticket's JSON and uploaded files in a new folder, answering success = false when
// pseudo_discord is missing.
var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] == null)
    builder.WebHost.UseUrls("http://127.0.0.1:5080");

var dossierReleases = Path.GetFullPath(builder.Configuration["releases"] ?? "releases");
var dossierTickets = Path.GetFullPath(builder.Configuration["tickets"] ?? "tickets");
Directory.CreateDirectory(dossierReleases);
Directory.CreateDirectory(dossierTickets);

var app = builder.Build();

app.MapGet("/update.json", (HttpRequest requete) =>
{
    var release = Directory.GetFiles(dossierReleases, "*.zip")
        .Select(chemin => (chemin, version: Version.TryParse(Path.GetFileNameWithoutExtension(chemin), out var v) ? v : null))
        .Where(r => r.version != null)
        .OrderByDescending(r => r.version)
        .FirstOrDefault();
    if (release.chemin == null)
        return Results.NotFound();

    var fichier = new FileInfo(release.chemin);
    var notes = Path.ChangeExtension(fichier.FullName, ".txt");
    return Results.Json(new
    {
        Version = Path.GetFileNameWithoutExtension(fichier.Name),
        DownloadUrl = $"{requete.Scheme}://{requete.Host}/releases/{Uri.EscapeDataString(fichier.Name)}",
        ReleaseNotes = File.Exists(notes) ? File.ReadAllLines(notes).Where(l => l.Trim() != "").ToArray() : Array.Empty<string>(),
        Fixes = Array.Empty<string>(),
        Issues = Array.Empty<string>(),
        ReleaseDate = fichier.LastWriteTime.ToString("yyyy-MM-dd"),
        FileSize = $"{fichier.Length / 1024.0 / 1024.0:F1} Mo"
    });
});

app.MapGet("/releases/{nom}", (string nom) =>
{
    var chemin = Path.Combine(dossierReleases, Path.GetFileName(nom));
    return File.Exists(chemin) ? Results.File(chemin, "application/zip") : Results.NotFound();
});

app.MapPost("/api/support/create-ticket", async (HttpRequest requete) =>
{
    var formulaire = await requete.ReadFormAsync();
    string ticketData = formulaire["ticket_data"].ToString();
    string pseudo = "";
    try
    {
        using var json = JsonDocument.Parse(ticketData);
        if (json.RootElement.TryGetProperty("pseudo_discord", out var valeur))
            pseudo = valeur.GetString() ?? "";
    }
    catch (JsonException) { }

    if (string.IsNullOrWhiteSpace(pseudo))
        return Results.Json(new { success = false, errorMessage = "Pseudo Discord manquant" });

    var channelId = $"ticket-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..32];
    var dossierTicket = Directory.CreateDirectory(Path.Combine(dossierTickets, channelId)).FullName;
    await File.WriteAllTextAsync(Path.Combine(dossierTicket, "ticket_data.json"), ticketData);
    foreach (var fichier in formulaire.Files)
    {
        await using var flux = File.Create(Path.Combine(dossierTicket, $"{fichier.Name}_{Path.GetFileName(fichier.FileName)}"));
        await fichier.CopyToAsync(flux);
    }

    return Results.Json(new { success = true, channelId, channelName = $"ticket-{pseudo}", username = pseudo });
});

app.Run();
