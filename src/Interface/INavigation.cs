/*
 * Declares the navigation actions an implementer provides: menu, starting a game in a mode,
 * results, fullscreen, language and quitting.
 */
using QuizAmstrad.Moteur;

namespace QuizAmstrad.Interface
{
    public interface INavigation
    {
        void AfficherMenu();
        void DemarrerPartie(ModeDeJeu mode);
        void AfficherBilan(Partie partie);
        void BasculerPleinEcran();
        void ChangerLangue(string code);
        void Quitter();
    }
}
