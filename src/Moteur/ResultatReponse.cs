/*
 * Defines three answer outcomes, with explicit values zero to two.
 */
namespace QuizAmstrad.Moteur
{
    public enum ResultatReponse
    {
        Bonne = 0,
        Mauvaise = 1,
        Ignoree = 2,
    }
}
