using System.Collections.Generic;
using QuizAmstrad.Donnees;

namespace QuizAmstrad.Moteur
{
    /// <summary>
    /// Setters are internal: only this assembly builds questions.
    /// </summary>
    public sealed class Question
    {
        public Jeu Jeu { get; internal set; }                 // L'élément à deviner.
        public IList<string> Propositions { get; internal set; } // Les réponses proposées.
        public int IndexBonneReponse { get; internal set; }    // L'indice de la réponse correcte dans la liste.
    }
}
