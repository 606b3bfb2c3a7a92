/*
 * Builds the start screen: a decorative keyboard, one button per available language, and the two
 * mode buttons, each enabled by its question generator. It also shows a count of games and, when
 * the collection reported problems, a warning with a tooltip. One 500 ms timer runs only while the
 * control is loaded and drives both the blinking cursor and the showcase. The showcase displays
 * the screenshot of a randomly drawn game. Every action is delegated to INavigation.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using QuizAmstrad.Donnees;
using QuizAmstrad.Moteur;

namespace QuizAmstrad.Interface
{
    /// <summary>Premier écran : titre, vitrine d'images aléatoires, choix du mode et des langues.</summary>
    public partial class EcranMenu : UserControl
    {
        /// <summary>
        /// The period is counted in timer ticks, so changing the timer interval also changes how
        /// often the showcase changes.
        /// </summary>
        private const int BattementsParCapture = 6;

        private readonly INavigation navigation;
        private readonly Collection collection;
        private readonly Melangeur melangeur;
        private readonly DispatcherTimer minuterie;
        /// <summary>
        /// One tick counter serves two purposes: its parity drives the cursor, and its multiples of
        /// BattementsParCapture drive the showcase.
        /// </summary>
        private int battements;

        public EcranMenu(INavigation navigation, Collection collection,
                         GenerateurQuestions titres, GenerateurQuestions editeurs, Melangeur melangeur)
        {
            this.navigation = navigation;
            this.collection = collection;
            this.melangeur = melangeur;
            InitializeComponent();

            CreerClavier();
            CreerLangues();

            PreparerMode(BoutonTitre, DetailTitre, titres);
            PreparerMode(BoutonEditeur, DetailEditeur, editeurs);

            Resume.Text = Langue.Texte("Menu.EnMemoire", collection.Jeux.Count);
            if (collection.Problemes.Count > 0)
            {
                Avertissement.Text = Langue.Texte("Menu.Anomalies", collection.Problemes.Count);
                // Jusqu'à 20 anomalies : au-delà l'infobulle deviendrait illisible.
                Avertissement.ToolTip = string.Join("\n", collection.Problemes.Take(20)
                    .Select(p => Langue.Texte("Probleme." + p.Type, p.Detail)));
                Avertissement.Visibility = Visibility.Visible;
            }

            // Vitrine : nouvelle image toutes les 3 secondes, curseur clignotant.
            minuterie = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            minuterie.Tick += SurBattement;
            // Starting on Loaded and stopping on Unloaded keeps the timer from ticking while the
            // menu is not displayed.
            Loaded += (s, e) => minuterie.Start();
            Unloaded += (s, e) => minuterie.Stop();
            // Called once right away, so the showcase has an image before the first change at tick
            // 6.
            ChangerVitrine();
        }

        private static void PreparerMode(Button bouton, TextBlock detail, GenerateurQuestions questions)
        {
            // When the generator reports the mode unavailable, the button is disabled and the
            // detail text replaces the question count.
            bouton.IsEnabled = questions.ModeDisponible;
            detail.Text = questions.ModeDisponible
                ? Langue.Texte("Menu.Questions", questions.NombreJouables)
                : Langue.Texte("Menu.Indisponible");
        }

        private void CreerLangues()
        {
            foreach (System.Collections.Generic.KeyValuePair<string, string> langue in Langue.Disponibles)
            {
                // The code is copied into a local, which both the Tag test and the click handler
                // below use.
                string code = langue.Key;
                // Only the button for the current Langue.Code gets the Tag "Active"; all others
                // keep null.
                var bouton = new Button
                {
                    Name = "Langue_" + code,
                    Content = langue.Value,
                    Style = (Style)FindResource("BoutonLangue"),
                    Tag = code == Langue.Code ? "Active" : null
                };
                bouton.Click += (s, e) => navigation.ChangerLangue(code);
                Langues.Children.Add(bouton);
            }
        }

        /// <summary>
        /// Clavier central purement décoratif : trois rangées de petites cases, les premières
        /// et les dernières colorées. Il rappelle le clavier physique du CPC.
        /// </summary>
        private void CreerClavier()
        {
            Color[] couleurs = { Color.FromRgb(53, 196, 106), Color.FromRgb(229, 72, 77), Color.FromRgb(43, 123, 255) };
            Panel[] rangees = { Rangee1, Rangee2, Rangee3 };
            for (int rangee = 0; rangee < rangees.Length; rangee++)
            {
                for (int colonne = 0; colonne < 15; colonne++)
                {
                    var touche = new Rectangle { Style = (Style)Resources["Touche"] };
                    // Only the first and last of the 15 keys are coloured, cycling by (row +
                    // column) mod 3. Row 0 gives green then blue, row 1 red then green, and row 2
                    // blue then red.
                    if (colonne == 0 || colonne == 14)
                        touche.Fill = new SolidColorBrush(couleurs[(rangee + colonne) % couleurs.Length]);
                    rangees[rangee].Children.Add(touche);
                }
            }
        }

        private void SurBattement(object sender, EventArgs e)
        {
            battements++;
            // The cursor shows on even ticks and hides on odd ones, so it is visible for 500 ms of
            // every second.
            Curseur.Visibility = battements % 2 == 0 ? Visibility.Visible : Visibility.Hidden;
            if (battements % BattementsParCapture == 0)
                ChangerVitrine();
        }

        private void ChangerVitrine()
        {
            // With no games there is no index to draw, so the showcase keeps its current source.
            if (collection.Jeux.Count == 0)
                return;
            Jeu jeu = collection.Jeux[melangeur.Tirer(collection.Jeux.Count)];
            System.Windows.Media.Imaging.BitmapSource capture = Images.Charger(collection, jeu);
            // A game with no loadable screenshot clears the showcase; otherwise the image is
            // passed to Images.Agrandir with factor 3.
            Vitrine.Source = capture == null ? null : Images.Agrandir(capture, 3);
        }

        private void SurTitre(object sender, RoutedEventArgs e) => navigation.DemarrerPartie(ModeDeJeu.Titre);

        private void SurEditeur(object sender, RoutedEventArgs e) => navigation.DemarrerPartie(ModeDeJeu.Editeur);

        private void SurPleinEcran(object sender, RoutedEventArgs e) => navigation.BasculerPleinEcran();

        private void SurQuitter(object sender, RoutedEventArgs e) => navigation.Quitter();
    }
}
