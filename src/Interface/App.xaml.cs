/*
 * Starts the application: it sets up the language, sends unhandled UI-thread exceptions to an
 * error box and exit code 1, loads the quiz collection and the radio, then shows the main window
 * and calls radio.Allumer. If either load fails, startup ends with exit code 1 before any window
 * exists. OnExit disposes the radio first, then the collection.
 */
using System;
using System.Windows;
using QuizAmstrad.Donnees;
using QuizAmstrad.Radio;

namespace QuizAmstrad.Interface
{
    /// <summary>Point d'entrée du programme et propriétaire des ressources partagées.</summary>
    public partial class App : Application
    {
        private const string NomProgramme = "Quiz Amstrad CPC";

        private Collection collection;
        private RadioCpc radio;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            Langue.Initialiser();

            // Toute exception non rattrapée est consignée puis le programme s'arrête proprement.
            DispatcherUnhandledException += SurErreur;

            try
            {
                // Exactly two arguments with "--collection" first select the collection file named
                // by the second; any other command line, including an empty one, uses the built-in
                // collection.
                collection = e.Args.Length == 2 && e.Args[0] == "--collection"
                    ? Collection.OuvrirFichier(e.Args[1])
                    : Collection.OuvrirIntegree();

                radio = new RadioCpc(BibliothequeMusiques.OuvrirIntegree());
            }
            catch (Exception exception)
            {
                MessageBox.Show(Langue.Texte("Erreur.Collection") + "\n\n" + exception.Message,
                                NomProgramme, MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                // Returning here keeps the window from being built on fields that may still be
                // null.
                return;
            }

            MainWindow = new MainWindow(collection, radio);
            MainWindow.Show();

            radio.Allumer();
        }

        private static void SurErreur(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            MessageBox.Show(Langue.Texte("Erreur.Inattendue") + "\n\n" + e.Exception.Message,
                            NomProgramme, MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.Exit(1);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Either field may be null here, for example when the collection opened but the
            // RadioCpc constructor threw.
            radio?.Dispose();
            collection?.Dispose();
            base.OnExit(e);
        }
    }
}
