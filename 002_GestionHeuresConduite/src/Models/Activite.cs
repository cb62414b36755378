/*
 * Entity for one recorded activity of a driver, stored with both a UTC and a local start and end
 * time. Both duration figures are computed from the UTC pair. The unmapped
 * DateHeureDebut/DateHeureFin aliases read and write only the local pair, so setting them leaves
 * the UTC fields untouched.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GestionHeuresConduite.Models
{
    public class Activite
    {
        [Key]
        public int Id { get; set; }

        [Required]
        public int ConducteurId { get; set; }

        [Required]
        public TypeActivite TypeActivite { get; set; }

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

        [NotMapped]
        public int DureeMinutes => (int)(DateHeureFinUtc - DateHeureDebutUtc).TotalMinutes;

        [NotMapped]
        public string DureeFormatee
        {
            get
            {
                // Measured on the UTC times, so a clock change inside the activity does not count.
                var duree = DateHeureFinUtc - DateHeureDebutUtc;
                // Hours come from TotalHours, so they are not wrapped at 24, and D2 only sets a
                // minimum width: 27 h 5 min gives "27:05", and 45 min gives "00:45".
                return $"{(int)duree.TotalHours:D2}:{duree.Minutes:D2}";
            }
        }

        [MaxLength(20)]
        public string? ImmatriculationVehicule { get; set; }

        public double? DistanceKm { get; set; }

        [MaxLength(200)]
        public string? LieuDebut { get; set; }

        [MaxLength(200)]
        public string? LieuFin { get; set; }

        [MaxLength(500)]
        public string? Remarques { get; set; }

        [MaxLength(500)]
        public string? MessageNonConformite { get; set; }

        /// <summary>
        /// A new activity counts as conforming until something sets this to false.
        /// </summary>
        public bool EstConforme { get; set; } = true;

        public bool? CarteRetiree { get; set; }

        /// <summary>
        /// Stamped with the local clock when the object is constructed, not when it is saved; a
        /// value loaded from the database replaces it.
        /// </summary>
        public DateTime DateCreation { get; set; } = DateTime.Now;

        // Propriétés de navigation
        [ForeignKey("ConducteurId")]
        public virtual Conducteur Conducteur { get; set; } = null!;
    }
}
