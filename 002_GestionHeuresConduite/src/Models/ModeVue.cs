/*
 * Display period a view can show: one day, one week or one month.
 */
namespace GestionHeuresConduite.Models
{
    public enum ModeVue
    {
        Jour,
        Semaine,
        Mois
    }
}
