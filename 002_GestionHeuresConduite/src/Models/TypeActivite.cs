/*
 * Activity kinds with fixed integer codes from 0 to 4, the last being Inconnu.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace GestionHeuresConduite.Models
{
    public enum TypeActivite
    {
        Conduite = 0,
        Repos = 1,
        Disponibilite = 2,
        AutreTravail = 3,
        Inconnu = 4
    }
}
