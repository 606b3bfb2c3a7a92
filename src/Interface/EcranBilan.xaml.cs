/*
 * Fills the end-of-game summary once, in the constructor, from a Partie's statistics, and hands
 * restart, menu and quit to INavigation.
 */
using System.Windows;
using System.Windows.Controls;
using QuizAmstrad.Moteur;

namespace QuizAmstrad.Interface
{
    /// <summary>Récapitulatif affiché à la fin d'une partie ou après son arrêt anticipé.</summary>
    public partial class EcranBilan : UserControl
    {
        private readonly INavigation navigation;
        private readonly ModeDeJeu mode;

        public EcranBilan(INavigation navigation, Partie partie)
        {
            this.navigation = navigation;
            // Only the mode is kept, so restarting asks for a new game in the same mode.
            mode = partie.Mode;
            InitializeComponent();

            Statistiques s = partie.Stats;

            TitreBilan.Text = Langue.Texte(partie.Terminee ? "Bilan.Termine" : "Bilan.Interrompu");
            SousTitre.Text = Langue.Texte(mode == ModeDeJeu.Titre ? "Bilan.ModeTitre" : "Bilan.ModeEditeur");
            // After an early stop at question 7 of 20, the count line below shows "7/20"; after a
            // completed game it shows just the total.
            BilanBonnes.Text = s.Bonnes.ToString();
            BilanMauvaises.Text = s.Mauvaises.ToString();
            // Lors d'un arrêt anticipé, on indique les questions réellement parcourues.
            BilanParcourus.Text = partie.Terminee
                ? partie.Total.ToString() : partie.Numero + "/" + partie.Total;
            // One decimal in the current culture, so 66.666 becomes 66.7 followed by " %".
            BilanPourcentage.Text = s.Pourcentage.ToString("0.0") + " %";
            BilanPremierCoup.Text = Langue.Texte("Bilan.PremierCoup", s.PremierCoup);
        }

        /// <summary>
        /// Only the stored mode is passed on, never the finished Partie.
        /// </summary>
        private void SurRecommencer(object sender, RoutedEventArgs e) => navigation.DemarrerPartie(mode);

        private void SurMenu(object sender, RoutedEventArgs e) => navigation.AfficherMenu();

        private void SurQuitter(object sender, RoutedEventArgs e) => navigation.Quitter();
    }
}
