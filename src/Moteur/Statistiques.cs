/*
 * Counts right answers, wrong clicks and right answers found on the first try. Only code in the
 * same assembly can update them.
 */
namespace QuizAmstrad.Moteur
{
    /// <summary>
    /// bonnes, mauvaises, premier coup.
    /// </summary>
    public sealed class Statistiques
    {
        public int Bonnes { get; private set; }
        public int Mauvaises { get; private set; }
        public int PremierCoup { get; private set; }

        public double Pourcentage
        {
            // Right answers over all clicks. For example, 3 right and 1 wrong gives 75; no clicks
            // gives 0, not a division by zero.
            get { int total = Bonnes + Mauvaises; return total == 0 ? 0 : 100.0 * Bonnes / total; }
        }

        internal void AjouterBonne(bool premierCoup)
        {
            Bonnes++;
            if (premierCoup) PremierCoup++;
        }

        internal void AjouterMauvaise() { Mauvaises++; }
    }
}
