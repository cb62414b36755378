using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GestionHeuresConduite.Models
{
    /// <summary>
    /// Activites and Evenements point back to this record through their ConducteurId.
    /// </summary>
    public class Conducteur
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [MaxLength(50)]
        public string NumeroCarteConduite { get; set; } = string.Empty;

        [Required]
        [MaxLength(100)]
        public string Nom { get; set; } = string.Empty;

        [Required]
        [MaxLength(100)]
        public string Prenom { get; set; } = string.Empty;

        // Date de naissance du conducteur
        public DateTime DateNaissance { get; set; }

        /// <summary>
        /// Holds three characters at most and defaults to "FRA".
        /// </summary>
        [MaxLength(3)]
        public string PaysEmission { get; set; } = "FRA";

        // Date de délivrance de la carte conducteur
        public DateTime DateDelivranceCarte { get; set; }

        // Date d'expiration de la carte conducteur
        public DateTime DateExpirationCarte { get; set; }

        public DateTime DateCreation { get; set; } = DateTime.Now;
        public DateTime DateModification { get; set; } = DateTime.Now;

        // Propriétés de navigation
        public virtual ICollection<Activite> Activites { get; set; } = new List<Activite>();
        public virtual ICollection<Evenement> Evenements { get; set; } = new List<Evenement>();

        // Propriétés calculées non stockées (NotMapped = non enregistrées en BDD)
        [NotMapped]
        public string NomComplet => $"{Prenom} {Nom}";
        
        /// <summary>
        /// Days truncates toward zero and goes negative once the card has expired, so an expired
        /// card also returns true. For example, 30 days 20 hours left gives 30, which is true.
        /// </summary>
        [NotMapped]
        public bool CarteExpireeBientot => (DateExpirationCarte - DateTime.Now).Days <= 30; // Alerte 30 jours avant
    }
}
