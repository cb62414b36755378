/*
 * Reader state: no reader, reader without a card, or reader with a card.
 */
namespace GestionHeuresConduite.ViewModels
{
    public enum StatutLecteur
    {
        PasDeLecteur,
        LecteurSansCarte,
        LecteurAvecCarte
    }
}
