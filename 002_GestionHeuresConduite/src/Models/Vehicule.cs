using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GestionHeuresConduite.Models
{
    /// <summary>
    /// ConducteurId is nullable, so a vehicle can exist with no linked driver. Immatriculation has
    /// the same 20-character limit as Activite.ImmatriculationVehicule.
    /// </summary>
    public class Vehicule
    {
        [Key]
        public int Id { get; set; }
        
        [Required]
        [MaxLength(20)]
        public string Immatriculation { get; set; } = "";
        
        [MaxLength(50)]
        public string NomConstructeur { get; set; } = "";
        
        [MaxLength(50)]
        public string TypeVehicule { get; set; } = ""; // EVP, Poids Lourd, Véhicule Utilitaire, etc.
        
        [MaxLength(10)]
        public string TypeApprobation { get; set; } = ""; // M, N1, N2, N3, etc.
        
        public DateTime? DatePremiereUtilisation { get; set; }
        public DateTime? DateDerniereUtilisation { get; set; }
        
        // Référence au conducteur qui a utilisé ce véhicule
        public int? ConducteurId { get; set; }
        
        [ForeignKey("ConducteurId")]
        public virtual Conducteur? Conducteur { get; set; }
    }
}
