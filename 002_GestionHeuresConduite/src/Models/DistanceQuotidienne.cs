/*
 * Entity holding one integer distance total for a driver on a given day, linked to Conducteur
 * through ConducteurId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GestionHeuresConduite.Models
{
    public class DistanceQuotidienne
    {
        [Key]
        public int Id { get; set; }
        
        [Required]
        public int ConducteurId { get; set; }
        
        [Required]
        public DateTime Date { get; set; } // Date du jour (sans heure)
        
        /// <summary>
        /// An integer here, unlike the nullable double DistanceKm on Activite.
        /// </summary>
        [Required]
        public int DistanceKm { get; set; }
        
        public DateTime DateCreation { get; set; } = DateTime.Now;
        
        // Propriété de navigation
        [ForeignKey("ConducteurId")]
        public virtual Conducteur Conducteur { get; set; } = null!;
    }
}
