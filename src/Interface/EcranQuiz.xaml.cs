/*
 * Runs one game on screen: each question from Partie shows a screenshot and up to four answer
 * buttons, and a click reaches Partie.Repondre through the button's index. A wrong answer marks
 * that button and leaves the question open. A right answer locks every button and starts a 1200 ms
 * timer, whose tick shows the next question or hands the Partie to the summary. attenteSuivante
 * records that pending step so pause, resume and stop can handle it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using QuizAmstrad.Donnees;
using QuizAmstrad.Moteur;

namespace QuizAmstrad.Interface
{
    /// <summary>
    /// Déroulement de la partie : une image, quatre réponses, la saisie à la souris.
    /// </summary>
    public partial class EcranQuiz : UserControl
    {
        /// <summary>Délai au terme duquel la question suivante remplace la bonne réponse.</summary>
        private static readonly TimeSpan DelaiApresBonneReponse = TimeSpan.FromMilliseconds(1200);

        /// <summary>
        /// Intervalle minimal entre deux prises en compte du même bouton.
        /// Deux clics sur le même bouton à moins de cet intervalle ne comptent qu'une fois.
        /// </summary>
        private const int DelaiDoubleClicMs = 350;

        private readonly INavigation navigation;
        private readonly Collection collection;
        private readonly Partie partie;
        /// <summary>
        /// The array order matches the proposition indices (Reponse1 is index 0), so Array.IndexOf
        /// gives the value passed to Repondre.
        /// </summary>
        private readonly Button[] boutons;
        private readonly DispatcherTimer minuterie;
        private readonly Stopwatch depuisDernierClic = new Stopwatch();
        private Button dernierBouton;
        private bool attenteSuivante;

        public EcranQuiz(INavigation navigation, Collection collection, Partie partie)
        {
            this.navigation = navigation;
            this.collection = collection;
            this.partie = partie;
            InitializeComponent();
            boutons = new[] { Reponse1, Reponse2, Reponse3, Reponse4 };

            minuterie = new DispatcherTimer { Interval = DelaiApresBonneReponse };
            minuterie.Tick += SurQuestionSuivante;

            // Rescales the panels whenever the control changes size, including its first layout.
            SizeChanged += (s, e) => AdapterEchelle();
            // Stopping on Unloaded keeps a pending tick from advancing a game that is no longer on
            // screen.
            Unloaded += (s, e) => minuterie.Stop();
            AfficherQuestion();
        }

        /// <summary>True si la partie n'est pas terminée et que le joueur a déjà répondu au moins une fois.</summary>
        public bool PartieEntamee => !partie.Terminee && partie.Stats.Bonnes + partie.Stats.Mauvaises > 0;

        /// <summary>
        /// Applique une échelle contrainte aux panneaux dont la taille dépend du contenu.
        /// <see cref="Echelle.Calculer"/> documente pourquoi l'échelle conserve toujours les proportions.
        /// </summary>
        private void AdapterEchelle()
        {
            ScaleTransform echelle = Echelle.Calculer(ActualWidth, ActualHeight);
            foreach (FrameworkElement element in new FrameworkElement[] { Bandeau, PanneauBonnes, PanneauMauvaises, Reponses, CadrePause })
                element.LayoutTransform = echelle;
        }

        private void AfficherQuestion()
        {
            Question question = partie.Question;
            Capture.Source = Images.Charger(collection, question.Jeu);

            for (int i = 0; i < boutons.Length; i++)
            {
                // Buttons beyond the proposition count are collapsed; with three propositions,
                // Reponse4 disappears.
                bool existe = i < question.Propositions.Count;
                boutons[i].Visibility = existe ? Visibility.Visible : Visibility.Collapsed;
                boutons[i].Content = existe ? question.Propositions[i] : null;
                // Clears the Fausse, Juste or Attenuee marks and the click lock left over from the
                // previous question.
                boutons[i].Tag = null;
                boutons[i].IsHitTestVisible = true;
            }
            // Resetting this ensures the first click on a new question is never swallowed by the
            // 350 ms check, even on the same button.
            dernierBouton = null;
            AfficherMessage(Langue.Texte(partie.Mode == ModeDeJeu.Titre ? "Quiz.DemandeTitre" : "Quiz.DemandeEditeur"), "Clair");
            ActualiserCompteurs();
        }

        private void AfficherMessage(string texte, string couleur)
        {
            Message.Text = texte;
            Message.Foreground = (Brush)FindResource(couleur);
        }

        private void ActualiserCompteurs()
        {
            Bonnes.Text = partie.Stats.Bonnes.ToString();
            Mauvaises.Text = partie.Stats.Mauvaises.ToString();
            Compteur.Text = partie.Numero + " / " + partie.Total;
            // Une fraction dans [0, 1].
            EchelleProgression.ScaleX = (double)partie.Stats.Bonnes / partie.Total;
        }

        private void SurReponse(object sender, RoutedEventArgs e)
        {
            var bouton = (Button)sender;
            // Only a repeat on the same button is ignored: clicks at 0 and 200 ms count once, a
            // third click at 400 ms counts, and a different button is accepted at once. The
            // stopwatch restarts only on accepted clicks.
            if (bouton == dernierBouton && depuisDernierClic.ElapsedMilliseconds < DelaiDoubleClicMs)
                return;
            dernierBouton = bouton;
            depuisDernierClic.Restart();

            ResultatReponse resultat = partie.Repondre(Array.IndexOf(boutons, bouton));
            switch (resultat)
            {
                case ResultatReponse.Mauvaise:
                    bouton.Tag = "Fausse";
                    AfficherMessage(Langue.Texte("Quiz.Mauvaise"), "Corail");
                    break;

                case ResultatReponse.Bonne:
                    foreach (Button autre in boutons)
                    {
                        // Every button, the right one included, stops receiving clicks until
                        // AfficherQuestion restores them.
                        autre.IsHitTestVisible = false;
                        if (autre != bouton)
                            autre.Tag = "Attenuee";
                    }
                    bouton.Tag = "Juste";
                    // partie.Question still refers to the answered question, because Avancer runs
                    // only on the timer tick.
                    AfficherMessage(Langue.Texte("Quiz.Bonne", Decrire(partie.Question.Jeu)), "Vert");
                    attenteSuivante = true;
                    minuterie.Start();
                    break;
            }
            // The counters refresh for every result, including values the switch does not handle.
            ActualiserCompteurs();
        }

        private static string Decrire(Jeu jeu)
        {
            // Only reliable fields are shown; with an unreliable title, year 1985 and an
            // unreliable publisher, the text is " (1985)".
            string texte = jeu.TitreFiable ? jeu.Titre : "";
            if (jeu.Annee.HasValue)
                texte += " (" + jeu.Annee + ")";
            if (jeu.EditeurFiable)
                texte += " - " + jeu.Editeur;
            return texte;
        }

        private void SurQuestionSuivante(object sender, EventArgs e)
        {
            // Stopped first so the timer fires once per correct answer.
            minuterie.Stop();
            attenteSuivante = false;
            // A false result from Avancer means no question remains, so the summary follows.
            if (partie.Avancer())
                AfficherQuestion();
            else
                navigation.AfficherBilan(partie);
        }

        private void SurMenu(object sender, RoutedEventArgs e)
        {
            // Before any answer, leaving needs no pause; once the game has started, the timer is
            // halted behind the pause panel, so a pending question change waits.
            if (PartieEntamee)
            {
                minuterie.Stop();
                Pause.Visibility = Visibility.Visible;
            }
            else
                navigation.AfficherMenu();
        }

        private void SurContinuer(object sender, RoutedEventArgs e)
        {
            Pause.Visibility = Visibility.Collapsed;
            // The timer restarts only if a correct answer was still waiting; otherwise resuming
            // just hides the panel.
            if (attenteSuivante)
                minuterie.Start();
        }

        private void SurArreter(object sender, RoutedEventArgs e)
        {
            // Une bonne réponse à la dernière question, en attente, termine la partie avant le bilan.
            if (attenteSuivante && partie.Numero == partie.Total)
                partie.Avancer();
            navigation.AfficherBilan(partie);
        }

        private void SurAbandonner(object sender, RoutedEventArgs e) => navigation.AfficherMenu();

        private void SurPleinEcran(object sender, RoutedEventArgs e) => navigation.BasculerPleinEcran();
    }
}
