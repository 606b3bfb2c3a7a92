/*
 * Defines the two game modes, with explicit values zero and one.
 */
namespace QuizAmstrad.Moteur
{
    public enum ModeDeJeu
    {
        Titre = 0,
        Editeur = 1,
    }
}
