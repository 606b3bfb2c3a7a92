/*
 * The main window shows one screen at a time in Ecran: the menu, the quiz or the results. The
 * navigation methods swap these screens and switch the background grid on or off. Both question
 * generators are built once from the collection's valid games and share one Melangeur, so every
 * new game reuses them. The radio button is kept in step with RadioCpc. The window also handles
 * full screen through F11 and Escape, and asks for confirmation before closing during a quiz
 * already under way.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using QuizAmstrad.Moteur;
using QuizAmstrad.Radio;

namespace QuizAmstrad.Interface
{
    public partial class MainWindow : Window, INavigation
    {
        private readonly Donnees.Collection collection;
        private readonly RadioCpc radio;
        /// <summary>
        /// The same shuffler is passed to both generators, to the menu screen and to each Partie.
        /// </summary>
        private readonly Melangeur melangeur = new Melangeur();
        private readonly GenerateurQuestions questionsTitre;
        private readonly GenerateurQuestions questionsEditeur;
        private bool pleinEcran;
        private WindowState etatPrecedent;

        public MainWindow(Donnees.Collection collection, RadioCpc radio)
        {
            this.radio = radio;
            this.collection = collection;
            // The question generators are built once, before any screen opens.
            questionsTitre = new GenerateurQuestions(collection.Jeux, ModeDeJeu.Titre, melangeur);
            questionsEditeur = new GenerateurQuestions(collection.Jeux, ModeDeJeu.Editeur, melangeur);

            InitializeComponent();
            Rect zone = SystemParameters.WorkArea;
            // The minimums are lowered first because WPF raises Width and Height back up to
            // MinWidth and MinHeight. For example, with a 720-pixel-high work area and a height of
            // 800, the window ends up 720 high.
            MinWidth = Math.Min(MinWidth, zone.Width);
            MinHeight = Math.Min(MinHeight, zone.Height);
            Width = Math.Min(Width, zone.Width);
            Height = Math.Min(Height, zone.Height);
            SizeChanged += delegate
            {
                // The radio corner is rescaled from the background's size after every resize.
                CoinRadio.LayoutTransform = Echelle.Calculer(Fond.ActualWidth, Fond.ActualHeight);
            };
            // BeginInvoke queues the refresh on the window's dispatcher, so it runs on the UI
            // thread whichever thread raises the event.
            radio.Changement += delegate { Dispatcher.BeginInvoke(new Action(ActualiserRadio)); };
            // Sets the button's initial state before any change event arrives.
            ActualiserRadio();
            AfficherMenu();
        }

        public void AfficherMenu()
        {
            Fond.Grille = true;
            Ecran.Content = new EcranMenu(this, collection, questionsTitre, questionsEditeur, melangeur);
        }

        public void DemarrerPartie(ModeDeJeu mode)
        {
            GenerateurQuestions generateur = mode == ModeDeJeu.Titre ? questionsTitre : questionsEditeur;
            Partie partie = new Partie(generateur, melangeur);
            Fond.Grille = false;
            Ecran.Content = new EcranQuiz(this, collection, partie);
        }

        public void AfficherBilan(Partie partie)
        {
            Fond.Grille = true;
            Ecran.Content = new EcranBilan(this, partie);
        }

        public void BasculerPleinEcran()
        {
            pleinEcran = !pleinEcran;
            if (pleinEcran)
            {
                // The earlier state is saved so that leaving full screen restores it. A window
                // maximized before F11 comes back maximized, with its border.
                etatPrecedent = WindowState;
                // Ordre imposé : il faut passer par normal avant de changer le style.
                WindowState = WindowState.Normal;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;
                WindowStyle = WindowStyle.SingleBorderWindow;
                ResizeMode = ResizeMode.CanResize;
                WindowState = etatPrecedent;
            }
        }

        public void ChangerLangue(string code)
        {
            Langue.Choisir(code);
            // The radio tooltip and its accessible name are set from code rather than bound to
            // resources, so they must be rebuilt in the new language.
            ActualiserRadio();
            AfficherMenu();
        }

        private void SurRadio(object sender, RoutedEventArgs e)
        {
            // IsChecked is a bool?, so only true switches the radio on.
            if (BoutonRadio.IsChecked == true) radio.Allumer();
            else radio.Eteindre();
            ActualiserRadio();
        }

        private void ActualiserRadio()
        {
            bool allumee = radio.Allumee;
            string titre = radio.Titre;
            // When the radio is off, the text shows the fault state if there is one and the
            // switch-on action otherwise.
            string etat = Langue.Texte(allumee ? "Radio.Eteindre" : radio.EnPanne ? "Radio.EnPanne" : "Radio.Allumer");
            BoutonRadio.IsChecked = allumee;
            BoutonRadio.ToolTip = allumee && titre != null ? titre + "\n" + etat : etat;
            AutomationProperties.SetName(BoutonRadio, etat);
            // Le narrateur lit le titre en cours comme aide.
            AutomationProperties.SetHelpText(BoutonRadio, titre ?? "");
        }

        public void Quitter()
        {
            Close();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Key repeats are ignored, so holding F11 does not make the window flicker in and out
            // of full screen. Escape only leaves full screen and never enters it.
            if (e.Key == Key.F11 && !e.IsRepeat) BasculerPleinEcran();
            else if (e.Key == Key.Escape && pleinEcran) BasculerPleinEcran();
            base.OnPreviewKeyDown(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            EcranQuiz quiz = Ecran.Content as EcranQuiz;
            if (quiz != null && quiz.PartieEntamee)
            {
                // No is the default button, so only an explicit Yes lets the window close.
                e.Cancel = MessageBox.Show(this, Langue.Texte("Fermeture.Question"), Title, MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes;
            }
            base.OnClosing(e);
        }
    }
}
