/*
 * Loads the interface strings from one resource dictionary per language, merged into the
 * application resources, and remembers the chosen code in a text file under local application
 * data. Initialiser runs at startup with the saved code, and Choisir applies a code and then saves
 * it. Texte reads from the dictionary applied last, so one of these two must run before any call
 * to it. Applying a language also sets the current thread's culture, which Texte uses for
 * formatting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace QuizAmstrad.Interface
{
    // The interface strings live in one resource dictionary per language
    // (Interface/Langues/*.xaml), merged into the application resources.
    internal static class Langue
    {
        /// <summary>
        /// Keys are the language codes, checked against the saved choice and used as the .xaml file
        /// name.
        /// </summary>
        public static readonly IList<KeyValuePair<string, string>> Disponibles =
            new[]
            {
                new KeyValuePair<string, string>("fr", "FRANÇAIS"),
                new KeyValuePair<string, string>("en", "ENGLISH"),
                new KeyValuePair<string, string>("es", "ESPAÑOL"),
                new KeyValuePair<string, string>("de", "DEUTSCH"),
            };
        private const string ParDefaut = "en";
        private static ResourceDictionary textes;

        // Current language code (matches the .xaml file name).
        public static string Code { get; private set; }

        public static void Initialiser()
        {
            string code = LireChoix();
            // A null code (the file could not be read) or an unknown one falls back to ParDefaut,
            // since no key in Disponibles matches either.
            Appliquer(EstDisponible(code) ? code : ParDefaut);
        }

        public static void Choisir(string code)
        {
            // Applied before saving, so if loading the dictionary throws, the code is never
            // written and the next start does not retry it.
            Appliquer(code);
            EnregistrerChoix(code);
        }

        // Texts with “{0}” placeholders are formatted in the current culture.
        public static string Texte(string cle, params object[] valeurs)
        {
            return string.Format(CultureInfo.CurrentCulture, (string)textes[cle], valeurs);
        }

        private static bool EstDisponible(string code)
        {
            return Disponibles.Any(langue => langue.Key == code);
        }

        // The new language is merged before the old one is removed, so the
        // texts never go missing in between and only one language stays loaded.
        private static void Appliquer(string code)
        {
            ResourceDictionary nouveau = new ResourceDictionary
            {
                Source = new Uri("/QUIZ_AMSTRAD;component/Interface/Langues/" + code + ".xaml", UriKind.Relative)
            };
            ICollection<ResourceDictionary> fusionnes = Application.Current.Resources.MergedDictionaries;
            fusionnes.Add(nouveau);
            if (textes != null) fusionnes.Remove(textes);
            textes = nouveau;
            Code = code;
            // CreateSpecificCulture turns a neutral code such as "fr" into a full culture (fr-FR).
            // Only the current thread gets it.
            System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(code);
        }

        private static string CheminChoix()
        {
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Quiz Amstrad CPC", "langue.txt");
        }

        private static string LireChoix()
        {
            // On a first run the missing file or folder raises an IOException subtype, so the
            // choice comes back null.
            try { return File.ReadAllText(CheminChoix()).Trim(); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        private static void EnregistrerChoix(string code)
        {
            try
            {
                // WriteAllText does not create folders. Any failure is ignored, so the language
                // still changes, but for this session only.
                Directory.CreateDirectory(Path.GetDirectoryName(CheminChoix()));
                File.WriteAllText(CheminChoix(), code);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
