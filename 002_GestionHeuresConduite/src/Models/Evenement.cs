/*
 * Entity for a recorded event or infraction of a driver, with UTC and local time pairs like
 * Activite, a byte code and optional extra data. Two unmapped properties prepare it for display: a
 * readable duration measured on the local times, and an icon chosen by matching keywords in the
 * event type text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GestionHeuresConduite.Models
{
    public class Evenement
    {
        [Key]
        public int Id { get; set; }

        public int ConducteurId { get; set; }

        [Required]
        [MaxLength(100)]
        public string TypeEvenement { get; set; } = string.Empty;

        [Required]
        public DateTime DateHeureDebutUtc { get; set; }

        [Required]
        public DateTime DateHeureFinUtc { get; set; }

        [Required]
        public DateTime DateHeureDebutLocale { get; set; }

        [Required]
        public DateTime DateHeureFinLocale { get; set; }

        // Propriétés de compatibilité (utilisent l'heure locale par défaut)
        // EXCLUES du mapping EF Core avec [NotMapped]
        [NotMapped]
        public DateTime DateHeureDebut
        {
            get => DateHeureDebutLocale;
            set => DateHeureDebutLocale = value;
        }

        [NotMapped]
        public DateTime DateHeureFin
        {
            get => DateHeureFinLocale;
            set => DateHeureFinLocale = value;
        }

        public byte CodeEvenement { get; set; }

        [MaxLength(500)]
        public string? DonneesComplementaires { get; set; }

        // Propriétés de navigation
        [ForeignKey("ConducteurId")]
        public virtual Conducteur Conducteur { get; set; } = null!;

        // Propriétés calculées pour l'affichage
        [NotMapped]
        public string DureeInfraction
        {
            get
            {
                // Measured on the local times, unlike Activite's durations, so a clock change
                // between start and end shifts the result by the offset difference.
                var duree = DateHeureFinLocale - DateHeureDebutLocale;
                
                // Picks one of three formats by size: 1 day 2 h 5 min gives "1 j 02h 05m", 1 h 5
                // min gives "1h 05m", and 45 min gives "45 min"; seconds are dropped in each case.
                if (duree.TotalDays >= 1)
                {
                    return $"{(int)duree.TotalDays} j {duree.Hours:D2}h {duree.Minutes:D2}m";
                }
                else if (duree.TotalHours >= 1)
                {
                    return $"{duree.Hours}h {duree.Minutes:D2}m";
                }
                else
                {
                    return $"{duree.Minutes} min";
                }
            }
        }

        // Gestion des icônes d'infraction
        [NotMapped]
        public string IconeTypeInfraction
        {
            get
            {
                // Lowercasing makes the keyword tests case-insensitive; ToLower uses the current
                // culture.
                string type = TypeEvenement.ToLower();
                
                // Tests run in order and the first match wins, so a type with "repos" and "30"
                // gets this icon even if it also contains "45" or any later keyword.
                if (type.Contains("repos") && type.Contains("30"))
                    return "⏱\uFE0F"; // Icône pour pause 30 min
                if (type.Contains("repos") && type.Contains("45"))
                    return "⏰"; // Icône pour repos 45 min
                if (type.Contains("conduite continue"))
                    return "🚗"; // Icône pour conduite continue
                if (type.Contains("amplitude"))
                    return "📊"; // Icône pour amplitude
                if (type.Contains("nuit"))
                    return "🌙"; // Icône pour conduite nuit
                if (type.Contains("hebdomadaire"))
                    return "📅"; // Icône pour limite hebdomadaire
                if (type.Contains("journalier"))
                    return "☀\uFE0F"; // Icône pour limite journalière
                
                // Reached when no keyword matches, including "repos" without 30 or 45, and an
                // empty type.
                return "⚠\uFE0F"; // Icône par défaut
            }
        }
    }
}
