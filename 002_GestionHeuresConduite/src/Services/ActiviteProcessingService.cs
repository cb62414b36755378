using GestionHeuresConduite.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GestionHeuresConduite.Services;

/// <summary>
/// Service de traitement des activités : découpe minuit, fusion des segments continus
/// </summary>
public static class ActiviteProcessingService
{
    /// <summary>
    /// Découper les activités qui traversent minuit en segments quotidiens
    /// </summary>
    public static List<Activite> CouperActivitesTraversantMinuit(List<Activite> activites)
    {
        var activitesDecoupees = new List<Activite>();
        int activitesTraversantes = 0;

        // Fuseau horaire français (Romance Standard Time) pour calculer minuit en heure locale
        var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("Romance Standard Time");

        foreach (var activite in activites)
        {
            // Vérifier si l'activité traverse minuit en heure LOCALE (pas UTC)
            if (activite.DateHeureDebutLocale.Date != activite.DateHeureFinLocale.Date)
            {
                activitesTraversantes++;

                // L'activité traverse minuit, calculer les segments quotidiens
                var joursTotal = (activite.DateHeureFinLocale.Date - activite.DateHeureDebutLocale.Date).Days + 1;
                var dateActuelleLocale = activite.DateHeureDebutLocale.Date;
                var debutSegmentLocal = activite.DateHeureDebutLocale;
                var debutSegmentUtc = activite.DateHeureDebutUtc;

                for (int i = 0; i < joursTotal; i++)
                {
                    DateTime finSegmentLocal;
                    DateTime finSegmentUtc;

                    if (i == joursTotal - 1)
                    {
                        // Dernier jour : utiliser l'heure de fin réelle
                        finSegmentLocal = activite.DateHeureFinLocale;
                        finSegmentUtc = activite.DateHeureFinUtc;
                    }
                    else
                    {
                        // Jours intermédiaires : jusqu'à 23:59:59 heure LOCALE
                        finSegmentLocal = dateActuelleLocale.AddDays(1).AddSeconds(-1);
                        // Convertir la fin du segment local en UTC pour être cohérent
                        finSegmentUtc = TimeZoneInfo.ConvertTimeToUtc(finSegmentLocal, timeZoneInfo);
                    }

                    // Créer un segment quotidien avec localisation préservée
                    var segment = new Activite
                    {
                        ConducteurId = activite.ConducteurId,
                        TypeActivite = activite.TypeActivite,
                        DateHeureDebutUtc = debutSegmentUtc,
                        DateHeureFinUtc = finSegmentUtc,
                        DateHeureDebutLocale = debutSegmentLocal,
                        DateHeureFinLocale = finSegmentLocal,
                        ImmatriculationVehicule = activite.ImmatriculationVehicule,
                        DistanceKm = null, // La distance ne peut pas être simplement divisée
                        LieuDebut = i == 0 ? activite.LieuDebut : null, // Lieu seulement au premier segment
                        LieuFin = i == joursTotal - 1 ? activite.LieuFin : null, // Lieu seulement au dernier segment
                        EstConforme = activite.EstConforme,
                        DateCreation = activite.DateCreation
                    };

                    activitesDecoupees.Add(segment);

                    // Préparer le début du segment suivant (jour suivant à 00:00:00 LOCAL)
                    dateActuelleLocale = dateActuelleLocale.AddDays(1);
                    debutSegmentLocal = dateActuelleLocale; // Jour suivant à 00:00:00 LOCAL
                    debutSegmentUtc = TimeZoneInfo.ConvertTimeToUtc(debutSegmentLocal, timeZoneInfo);
                }
            }
            else
            {
                // Activité qui ne traverse pas minuit, l'ajouter telle quelle
                activitesDecoupees.Add(activite);
            }
        }

        // Après le découpage, fusionner les activités continues du même type,
        // puis redécouper ce qui traverse encore minuit
        return CouperActivitesTraversantMinuitSansFusion(EtendreActivitesContinues(activitesDecoupees));
    }

    /// <summary>
    /// Fusionner les activités continues pour éviter des segments inutiles
    /// </summary>
    private static List<Activite> EtendreActivitesContinues(List<Activite> activites)
    {
        var activitesFusionees = new List<Activite>();
        int fusionsFaites = 0;
        int indexIgnoreSuivant = 0; // Index de l'activité suivante déjà fusionnée

        // Trier par date de début
        var activitesTriees = activites.OrderBy(a => a.DateHeureDebutUtc).ToList();

        for (int i = 0; i < activitesTriees.Count; i++)
        {
            // Si cette activité a déjà été fusionnée, la passer
            if (indexIgnoreSuivant > 0)
            {
                indexIgnoreSuivant--;
                continue;
            }

            var actuelle = activitesTriees[i];

            // Chercher si la PROCHAINE activité du MÊME TYPE est continue
            if (i + 1 < activitesTriees.Count)
            {
                var suivante = activitesTriees[i + 1];

                // Vérifier que :
                // 1. Actuelle finit à partir de 23:59 ou à 00:00:00 (UTC)
                // 2. La suivante est du MÊME TYPE
                // 3. Suivante commence à 00:00:00 (UTC)
                // 4. Suivante commence le jour UTC suivant le début d'Actuelle
                // 5. Les deux commencent le MÊME jour LOCAL

                var finHeureAujourdhui = actuelle.DateHeureFinUtc.TimeOfDay;

                // The end counts as "at midnight" from 23:59:00 UTC inclusive, or at exactly
                // 00:00:00 UTC.
                bool actuelleFinAMinuit = finHeureAujourdhui >= TimeSpan.FromHours(23).Add(TimeSpan.FromMinutes(59)) ||
                                          finHeureAujourdhui == TimeSpan.Zero;
                bool sontMemeType = suivante.TypeActivite == actuelle.TypeActivite;
                bool suivanteDebuteAMinuit = suivante.DateHeureDebutUtc.TimeOfDay == TimeSpan.Zero;
                // The next item must start on the UTC day after the current item's UTC start day,
                // not the day after its end.
                bool suivanteDemainApresActuelle = suivante.DateHeureDebutUtc.Date == actuelle.DateHeureDebutUtc.Date.AddDays(1);
                bool sontMemeJourLocal = actuelle.DateHeureDebutLocale.Date == suivante.DateHeureDebutLocale.Date;

                if (actuelleFinAMinuit && sontMemeType && suivanteDebuteAMinuit && suivanteDemainApresActuelle && sontMemeJourLocal)
                {
                    // Fusionner avec l'activité suivante
                    fusionsFaites++;

                    // The merged item keeps the current item's distance and start location, and
                    // takes the next item's end times and end location.
                    var fusionnee = new Activite
                    {
                        ConducteurId = actuelle.ConducteurId,
                        TypeActivite = actuelle.TypeActivite,
                        DateHeureDebutUtc = actuelle.DateHeureDebutUtc,
                        DateHeureFinUtc = suivante.DateHeureFinUtc,
                        DateHeureDebutLocale = actuelle.DateHeureDebutLocale,
                        DateHeureFinLocale = suivante.DateHeureFinLocale,
                        ImmatriculationVehicule = actuelle.ImmatriculationVehicule,
                        DistanceKm = actuelle.DistanceKm,
                        LieuDebut = actuelle.LieuDebut,
                        LieuFin = suivante.LieuFin,
                        EstConforme = actuelle.EstConforme,
                        DateCreation = actuelle.DateCreation
                    };

                    activitesFusionees.Add(fusionnee);
                    indexIgnoreSuivant = 1; // Ignorer l'activité suivante
                }
                else
                {
                    activitesFusionees.Add(actuelle);
                }
            }
            else
            {
                activitesFusionees.Add(actuelle);
            }
        }

        return activitesFusionees;
    }

    /// <summary>
    /// Découper les activités qui traversent minuit en segments quotidiens (deuxième passe, sans fusion)
    /// </summary>
    private static List<Activite> CouperActivitesTraversantMinuitSansFusion(List<Activite> activites)
    {
        var activitesDecoupees = new List<Activite>();
        var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("Romance Standard Time");
        int decoupagesEffectues = 0;

        foreach (var activite in activites)
        {
            // Vérifier si l'activité traverse minuit en heure LOCALE (pas UTC)
            if (activite.DateHeureDebutLocale.Date != activite.DateHeureFinLocale.Date)
            {
                decoupagesEffectues++;

                // L'activité traverse minuit, calculer les segments quotidiens
                var joursTotal = (activite.DateHeureFinLocale.Date - activite.DateHeureDebutLocale.Date).Days + 1;
                var dateActuelleLocale = activite.DateHeureDebutLocale.Date;
                var debutSegmentLocal = activite.DateHeureDebutLocale;
                var debutSegmentUtc = activite.DateHeureDebutUtc;

                for (int i = 0; i < joursTotal; i++)
                {
                    DateTime finSegmentLocal;
                    DateTime finSegmentUtc;

                    if (i == joursTotal - 1)
                    {
                        // Dernier jour : utiliser l'heure de fin réelle
                        finSegmentLocal = activite.DateHeureFinLocale;
                        finSegmentUtc = activite.DateHeureFinUtc;
                    }
                    else
                    {
                        // Jours intermédiaires : jusqu'à 23:59:59 heure LOCALE
                        finSegmentLocal = dateActuelleLocale.AddDays(1).AddSeconds(-1);
                        finSegmentUtc = TimeZoneInfo.ConvertTimeToUtc(finSegmentLocal, timeZoneInfo);
                    }

                    // Créer un segment quotidien avec localisation préservée
                    var segment = new Activite
                    {
                        ConducteurId = activite.ConducteurId,
                        TypeActivite = activite.TypeActivite,
                        DateHeureDebutUtc = debutSegmentUtc,
                        DateHeureFinUtc = finSegmentUtc,
                        DateHeureDebutLocale = debutSegmentLocal,
                        DateHeureFinLocale = finSegmentLocal,
                        ImmatriculationVehicule = activite.ImmatriculationVehicule,
                        DistanceKm = null,
                        LieuDebut = i == 0 ? activite.LieuDebut : null,
                        LieuFin = i == joursTotal - 1 ? activite.LieuFin : null,
                        EstConforme = activite.EstConforme,
                        DateCreation = activite.DateCreation
                    };

                    activitesDecoupees.Add(segment);

                    // Préparer le début du segment suivant (jour suivant à 00:00:00 LOCAL)
                    dateActuelleLocale = dateActuelleLocale.AddDays(1);
                    debutSegmentLocal = dateActuelleLocale; // Jour suivant à 00:00:00 LOCAL
                    debutSegmentUtc = TimeZoneInfo.ConvertTimeToUtc(debutSegmentLocal, timeZoneInfo);
                }
            }
            else
            {
                // Activité qui ne traverse pas minuit, l'ajouter telle quelle
                activitesDecoupees.Add(activite);
            }
        }

        return activitesDecoupees;
    }
}
