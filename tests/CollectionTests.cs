/*
 * Builds throwaway zip collections on disk and checks what Collection.OuvrirFichier keeps, reports
 * and refuses. Each test writes a temporary zip through Zip, opens it, and deletes the file in a
 * finally block, so a failed assertion leaves no file behind.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using QuizAmstrad.Donnees;
using Xunit;

namespace QuizAmstrad.Tests
{
    // Le démarrage avec « --collection FICHIER » : Collection.OuvrirFichier.
    public class CollectionTests
    {
        [Fact]
        public void ChaqueAnomalieDuFichierEstRelevee()
        {
            // Five entries, one case each: a is valid, the second has no id, the third repeats id
            // a, c points at an image absent from the zip, and d reuses a.png.
            string json = @"{""version_schema"": 1, ""jeux"": [
                {""id"": ""a"", ""image"": ""a.png"", ""titre"": ""Sorcery"", ""annee"": 1985, ""editeur"": ""Virgin Games""},
                {""image"": ""b.png"", ""titre"": ""Sans identifiant""},
                {""id"": ""a"", ""image"": ""a.png"", ""titre"": ""Doublon""},
                {""id"": ""c"", ""image"": ""absente.png"", ""titre"": ""Gryzor""},
                {""id"": ""d"", ""image"": ""a.png"", ""titre"": ""Batman""}]}";
            string fichier = Zip(json, "screenshots/a.png", "screenshots/orpheline.png");
            try
            {
                using (Collection collection = Collection.OuvrirFichier(fichier))
                {
                    // Only a and d remain: a shared image is reported but the game stays, while an
                    // id problem or a missing image drops the game.
                    Assert.Equal(new[] { "a", "d" }, collection.Jeux.Select(j => j.Id));
                    // Sorted ordinally so the order in which problems are found does not matter;
                    // the entry without id gives an empty detail.
                    Assert.Equal(new[]
                    {
                        TypeProbleme.Identifiant + ":", TypeProbleme.Identifiant + ":a", TypeProbleme.ImageManquante + ":c",
                        TypeProbleme.ImagePartagee + ":a.png", TypeProbleme.ImageSansFiche + ":orpheline.png"
                    }, collection.Problemes.Select(p => p.Type + ":" + p.Detail).OrderBy(p => p, StringComparer.Ordinal));
                    // Jeux[1] is d, and each entry holds its own name, so these bytes show the
                    // image is read from the screenshots/ entry the game names.
                    Assert.Equal(Encoding.ASCII.GetBytes("screenshots/a.png"), collection.LireImage(collection.Jeux[1]));
                }
            }
            finally
            {
                File.Delete(fichier);
            }
        }

        /// <summary>
        /// A schema version other than 1, a zip without database.json, and an empty JSON object
        /// must each be refused.
        /// </summary>
        [Theory]
        [InlineData(@"{""version_schema"": 2, ""jeux"": []}")]
        [InlineData(null)]
        [InlineData("{}")]
        public void UneBaseIllisibleEstRefusee(string json)
        {
            string fichier = Zip(json, "screenshots/a.png");
            try
            {
                Assert.Throws<InvalidDataException>(() => Collection.OuvrirFichier(fichier));
            }
            finally
            {
                File.Delete(fichier);
            }
        }

        // Un zip de collection : database.json (sauf si null) et des entrées qui contiennent leur nom.
        private static string Zip(string json, params string[] entrees)
        {
            string fichier = Path.GetTempFileName();
            using (ZipArchive zip = new ZipArchive(File.Create(fichier), ZipArchiveMode.Create))
            {
                foreach (string nom in entrees.Concat(json == null ? new string[0] : new[] { "database.json" }))
                    using (Stream flux = zip.CreateEntry(nom).Open())
                    {
                        byte[] octets = Encoding.UTF8.GetBytes(nom == "database.json" ? json : nom);
                        flux.Write(octets, 0, octets.Length);
                    }
            }
            return fichier;
        }
    }
}
