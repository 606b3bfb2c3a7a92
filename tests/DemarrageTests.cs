/*
 * Checks what ships inside the built program: the integrated game collection and music library
 * must open without problems, and each language dictionary must cover exactly the text keys the
 * source code asks for. The key list is scraped from the .cs files under src, which Racine finds
 * by walking up from the test output folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using QuizAmstrad.Donnees;
using QuizAmstrad.Radio;
using Xunit;

namespace QuizAmstrad.Tests
{
    // Ce que App.OnStartup ouvre, lu depuis le programme construit.
    public class DemarrageTests
    {
        [Fact]
        public void LaCollectionEtLaBibliothequeIntegreesSOuvrent()
        {
            using (Collection collection = Collection.OuvrirIntegree())
            {
                // At least twelve games, no reported problem, and non-empty image bytes for every
                // game.
                Assert.True(collection.Jeux.Count >= 12);
                Assert.Empty(collection.Problemes);
                foreach (Jeu jeu in collection.Jeux) Assert.NotEmpty(collection.LireImage(jeu));
            }
            using (BibliothequeMusiques musiques = BibliothequeMusiques.OuvrirIntegree())
            {
                Assert.True(musiques.Nombre >= 2);
                for (int i = 0; i < musiques.Nombre; i++)
                {
                    // Each track must parse as YM and have an audible span; the track name labels
                    // a failing assertion.
                    MusiqueYm musique = new MusiqueYm(musiques.Lire(i));
                    Assert.True(musique.FinAudible > musique.DebutAudible, musiques.Nom(i));
                }
            }
        }

        [Theory]
        [InlineData("fr")]
        [InlineData("en")]
        [InlineData("es")]
        [InlineData("de")]
        public void ChaqueLangueDonneChaqueTexteDuCode(string code)
        {
            string src = Path.Combine(Racine(), "src");
            var cles = new System.Collections.Generic.HashSet<string>();
            var avecValeur = new System.Collections.Generic.HashSet<string>();
            foreach (string fichier in Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories))
                foreach (string ligne in File.ReadLines(fichier).Where(l => l.Contains("Langue.Texte(")))
                {
                    // Any quoted "Word.word" on a line calling Langue.Texte counts as a key, such
                    // as "Erreur.Collection".
                    foreach (Match m in Regex.Matches(ligne, "\"([A-Z][A-Za-z]*\\.[A-Za-z]*)\""))
                        cles.Add(m.Groups[1].Value);
                    // A key given as first argument and followed by a comma, possibly after "+
                    // something", is called with a value, so its text must hold {0}.
                    foreach (Match m in Regex.Matches(ligne, "Langue\\.Texte\\(\"([^\"]+)\"(\\s*\\+\\s*[\\w.]+)?\\s*,"))
                        avecValeur.Add(m.Groups[1].Value);
                }
            // « Probleme. » + TypeProbleme : une clé par type d'anomalie.
            foreach (string prefixe in cles.Where(c => c.EndsWith(".")).ToList())
            {
                cles.Remove(prefixe);
                avecValeur.Remove(prefixe);
                foreach (string type in Enum.GetNames(typeof(TypeProbleme)))
                {
                    cles.Add(prefixe + type);
                    avecValeur.Add(prefixe + type);
                }
            }
            // Guards the scraping itself: a key known to be used must have been found.
            Assert.Contains("Erreur.Collection", cles);

            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            var textes = XDocument.Load(Path.Combine(src, "Interface", "Langues", code + ".xaml")).Root.Elements()
                .ToDictionary(e => (string)e.Attribute(x + "Key"), e => e.Value);
            // The dictionary's x:Key set must equal the scraped set exactly, so a missing or an
            // extra text both fail.
            Assert.Equal(cles.OrderBy(c => c), textes.Keys.OrderBy(c => c));
            foreach (var texte in textes)
            {
                Assert.False(string.IsNullOrWhiteSpace(texte.Value), texte.Key);
                Assert.Equal(avecValeur.Contains(texte.Key), texte.Value.Contains("{0}"));
                // Formatting with one argument throws on {1} or stray braces and must leave no
                // {0}, so only a single {0} placeholder is allowed.
                Assert.DoesNotContain("{0}", string.Format(texte.Value, "valeur"));
            }
        }

        internal static string Racine()
        {
            // Climbs from the test binaries' folder until src/QUIZ_AMSTRAD.csproj is found below
            // it.
            DirectoryInfo dossier = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dossier.FullName, "src", "QUIZ_AMSTRAD.csproj"))) dossier = dossier.Parent;
            return dossier.FullName;
        }
    }
}
