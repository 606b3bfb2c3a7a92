/*
 * Runs one quiz session over every playable game of a generator, shuffled once at the start.
 * Repondre records clicks on the current question; wrong clicks can repeat until the right one is
 * given. Avancer is only allowed after that and moves to the next game. Question becomes null once
 * the last game is passed, which is what Terminee checks.
 */
using System.Collections.Generic;
using System.Linq;
using QuizAmstrad.Donnees;

namespace QuizAmstrad.Moteur
{
    /// <summary>
    /// Une partie : la sélection est mélangée à l'entrée et parcourue jusqu'à arrivée.
    /// </summary>
    public sealed class Partie
    {
        private readonly GenerateurQuestions generateur;
        private readonly List<Jeu> ordre;
        private int position;
        private bool trouvee;
        private bool erreurSurQuestion;

        public Partie(GenerateurQuestions generateur, Melangeur melangeur)
        {
            // ModeDisponible implies at least two distinct answers and so at least one game, which
            // makes ordre[0] below valid.
            if (!generateur.ModeDisponible)
                throw new System.InvalidOperationException("Pas assez de réponses différentes pour ce mode.");
            this.generateur = generateur;
            this.ordre = generateur.JeuxJouables.ToList();
            melangeur.Melanger(ordre);
            Stats = new Statistiques();
            Question = generateur.Creer(ordre[0]);
        }

        public ModeDeJeu Mode { get { return generateur.Mode; } }
        public Statistiques Stats { get; private set; }
        public Question Question { get; private set; }
        public int Total { get { return ordre.Count; } }
        /// <summary>
        /// One-based and clamped: after the last Avancer, position equals Total, and Numero stays
        /// at Total.
        /// </summary>
        public int Numero { get { return System.Math.Min(position + 1, Total); } }
        public bool Terminee { get { return Question == null; } }

        public ResultatReponse Repondre(int index)
        {
            // Clicks after the end, after the right answer or outside the propositions change no
            // statistic.
            if (Terminee || trouvee || index < 0 || index >= Question.Propositions.Count)
                return ResultatReponse.Ignoree;
            if (index != Question.IndexBonneReponse)
            {
                // Remembers the miss so that the eventual right answer is not credited as first
                // try.
                erreurSurQuestion = true;
                Stats.AjouterMauvaise();
                return ResultatReponse.Mauvaise;
            }
            trouvee = true;
            Stats.AjouterBonne(!erreurSurQuestion);
            return ResultatReponse.Bonne;
        }

        public bool Avancer()
        {
            if (Terminee) return false;
            // Skipping a question without finding its answer is refused with an exception.
            if (!trouvee) throw new System.InvalidOperationException(
                "La bonne réponse n'a pas encore été trouvée.");
            position++;
            trouvee = false;
            erreurSurQuestion = false;
            // null marks the end of the session and makes Terminee true.
            Question = position < ordre.Count ? generateur.Creer(ordre[position]) : null;
            return !Terminee;
        }
    }
}
