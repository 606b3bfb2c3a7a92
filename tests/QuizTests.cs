/*
 * Exercises the quiz engine: GenerateurQuestions picks the playable games for one mode and builds
 * four-option questions, Partie walks through them and keeps statistics, and Comparaison decides
 * which answers are too alike to appear together. A single Melangeur supplies the randomness, so
 * checks that depend on random distractors are repeated fifty times. Small game lists come from
 * Jeux, which gives every title its own editor so that only the fields a test changes create
 * conflicts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuizAmstrad.Donnees;
using QuizAmstrad.Moteur;
using Xunit;

namespace QuizAmstrad.Tests
{
    // Le moteur du quiz, joint comme MainWindow le joint : un Melangeur, un
    // GenerateurQuestions par mode sur collection.Jeux, une Partie.
    public class QuizTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own shuffler.
        /// </summary>
        private readonly Melangeur melangeur = new Melangeur();

        [Theory]
        [InlineData(ModeDeJeu.Titre)]
        [InlineData(ModeDeJeu.Editeur)]
        public void UnePartieEntiereSurLaCollectionIntegree(ModeDeJeu mode)
        {
            using (Collection collection = Collection.OuvrirIntegree())
            {
                var partie = new Partie(new GenerateurQuestions(collection.Jeux, mode, melangeur), melangeur);
                Assert.Equal(mode, partie.Mode);
                int questions = 0;
                // Answering right at once on every question must end the game after every game of
                // the collection was asked once.
                while (!partie.Terminee)
                {
                    Question question = partie.Question;
                    // Four distinct propositions, with the correct answer at IndexBonneReponse.
                    Assert.Equal(4, question.Propositions.Distinct().Count());
                    Assert.Equal(Reponse(question.Jeu, mode), question.Propositions[question.IndexBonneReponse]);
                    Assert.Equal(ResultatReponse.Bonne, partie.Repondre(question.IndexBonneReponse));
                    partie.Avancer();
                    questions++;
                }
                // Total equal to the game count means no integrated game is set aside in either
                // mode.
                Assert.Equal(collection.Jeux.Count, partie.Total);
                Assert.Equal(partie.Total, questions);
                Assert.Equal(partie.Total, partie.Stats.Bonnes);
                Assert.Equal(partie.Total, partie.Stats.PremierCoup);
            }
        }

        [Fact]
        public void LesReglesDesReponses()
        {
            var partie = new Partie(new GenerateurQuestions(
                Jeux("Sorcery", "Gryzor", "Batman", "Elite"), ModeDeJeu.Titre, melangeur), melangeur);
            Assert.Equal(1, partie.Numero);
            Assert.Equal(4, partie.Total);
            // Avancer is refused while the current question has no right answer yet.
            Assert.Throws<InvalidOperationException>(() => partie.Avancer());

            Question question = partie.Question;
            int bonne = question.IndexBonneReponse;
            // The next index modulo the count is always valid and differs from the right one:
            // bonne 3 gives 0.
            int fausse = (bonne + 1) % question.Propositions.Count;
            Assert.Equal(ResultatReponse.Mauvaise, partie.Repondre(fausse));
            // Indexes outside 0..Count-1 are ignored rather than counted as wrong.
            Assert.Equal(ResultatReponse.Ignoree, partie.Repondre(-1));
            Assert.Equal(ResultatReponse.Ignoree, partie.Repondre(question.Propositions.Count));
            Assert.Equal(ResultatReponse.Bonne, partie.Repondre(bonne));
            // Once the right answer is given, any further answer to that question is ignored.
            Assert.Equal(ResultatReponse.Ignoree, partie.Repondre(fausse));
            Assert.Equal(ResultatReponse.Ignoree, partie.Repondre(bonne));
            Assert.Equal(1, partie.Stats.Bonnes);
            Assert.Equal(1, partie.Stats.Mauvaises);
            // PremierCoup stays 0 because the first try was wrong; 1 right out of 2 answers gives
            // 50 %.
            Assert.Equal(0, partie.Stats.PremierCoup);
            Assert.Equal(50.0, partie.Stats.Pourcentage);

            Assert.True(partie.Avancer());
            Assert.Equal(2, partie.Numero);
            for (int i = 0; i < 3; i++)
            {
                partie.Repondre(partie.Question.IndexBonneReponse);
                // Avancer returns true while a question remains and false after the last, leaving
                // Numero at 4 instead of going past Total.
                Assert.Equal(i < 2, partie.Avancer());
            }
            Assert.True(partie.Terminee);
            Assert.Equal(4, partie.Numero);
            Assert.Equal(ResultatReponse.Ignoree, partie.Repondre(0));
            Assert.False(partie.Avancer());
            Assert.Equal(3, partie.Stats.PremierCoup);
            // Three first-try questions are added; Bonnes 4 and Mauvaises 1 give 4 / 5 = 80 %.
            Assert.Equal(80.0, partie.Stats.Pourcentage);
        }

        [Fact]
        public void UnChampAVerifierEcarteLeJeuDeCeModeSeulement()
        {
            List<Jeu> jeux = Jeux("Sorcery", "Gryzor", "Batman", "Elite");
            // A title flagged to check, or an editor set to the AVerifier marker, removes the game
            // from that mode only.
            jeux[0].ChampsAVerifier = new[] { "titre" };
            jeux[1].Editeur = Jeu.AVerifier;

            var titres = new GenerateurQuestions(jeux, ModeDeJeu.Titre, melangeur);
            var editeurs = new GenerateurQuestions(jeux, ModeDeJeu.Editeur, melangeur);

            Assert.Equal(new[] { "Gryzor", "Batman", "Elite" }, titres.JeuxJouables.Select(j => j.Titre));
            Assert.Equal(new[] { "Sorcery", "Batman", "Elite" }, editeurs.JeuxJouables.Select(j => j.Titre));
            // Excluded values also never show up as distractors for another game.
            Assert.DoesNotContain("Sorcery", titres.Creer(jeux[2]).Propositions);
            Assert.DoesNotContain(Jeu.AVerifier, editeurs.Creer(jeux[2]).Propositions);
        }

        [Fact]
        public void DesJeuxParentsNeSeProposentJamaisLUnLAutre()
        {
            List<Jeu> jeux = Jeux("Batman", "Batman (pcw)", "Gryzor", "Renegade", "Sorcery", "Elite", "Dizzy", "Skweek");
            // Games 0 and 1 are linked by title, since the bracketed suffix is dropped; games 2
            // and 3 by identical pixel fingerprints.
            jeux[2].EmpreintePixels = jeux[3].EmpreintePixels = "memes pixels";
            foreach (ModeDeJeu mode in new[] { ModeDeJeu.Titre, ModeDeJeu.Editeur })
            {
                var generateur = new GenerateurQuestions(jeux, mode, melangeur);
                for (int essai = 0; essai < 50; essai++)
                    foreach (int[] paire in new[] { new[] { 0, 1 }, new[] { 1, 0 }, new[] { 2, 3 }, new[] { 3, 2 } })
                        Assert.DoesNotContain(Reponse(jeux[paire[1]], mode), generateur.Creer(jeux[paire[0]]).Propositions);
            }
        }

        [Fact]
        public void DesReponsesTropProchesNeSontJamaisProposeesEnsemble()
        {
            // Near-identical titles and editors: "Commando" and "Commando 2", then "Ocean", "Ocean
            // Software" and "Oceon Software".
            List<Jeu> jeux = Jeux("Commando", "Commando 2", "Sorcery", "Gryzor", "Elite", "Dizzy", "Skweek");
            jeux[0].Editeur = "Ocean";
            jeux[1].Editeur = "Ocean Software";
            jeux[2].Editeur = "Oceon Software";
            foreach (ModeDeJeu mode in new[] { ModeDeJeu.Titre, ModeDeJeu.Editeur })
            {
                var generateur = new GenerateurQuestions(jeux, mode, melangeur);
                for (int essai = 0; essai < 50; essai++)
                    foreach (Jeu jeu in jeux)
                    {
                        IList<string> propositions = generateur.Creer(jeu).Propositions;
                        foreach (string a in propositions)
                            foreach (string b in propositions.Where(b => b != a))
                                Assert.False(mode == ModeDeJeu.Titre
                                    ? Comparaison.Proches(Comparaison.CleTitre(a), Comparaison.CleTitre(b))
                                    : Comparaison.EditeursProches(Comparaison.ClesEditeur(a), Comparaison.ClesEditeur(b)),
                                    a + " / " + b);
                    }
            }
        }

        [Fact]
        public void MoinsDeDeuxReponsesRendentLeModeIndisponible()
        {
            List<Jeu> jeux = Jeux("Sorcery", "Gryzor", "Batman");
            // One editor for all three games leaves the editor mode a single answer, so it is
            // unavailable and Partie refuses it; three distinct titles keep the title mode open.
            foreach (Jeu jeu in jeux) jeu.Editeur = "Ocean";
            var editeurs = new GenerateurQuestions(jeux, ModeDeJeu.Editeur, melangeur);
            Assert.False(editeurs.ModeDisponible);
            Assert.Throws<InvalidOperationException>(() => new Partie(editeurs, melangeur));
            Assert.True(new GenerateurQuestions(jeux, ModeDeJeu.Titre, melangeur).ModeDisponible);
        }

        [Fact]
        public void LaComparaisonDesTitresEtDesEditeurs()
        {
            // Cle lowercases, drops accents and keeps only letters and digits.
            Assert.Equal("eleve2", Comparaison.Cle(" Élève-2 ! "));
            Assert.Equal("batman", Comparaison.CleTitre("Batman (pcw)"));
            Assert.Equal("batman", Comparaison.CleTitre("Batman - copia"));
            // Several names joined by / or & yield each name plus their concatenation.
            Assert.Equal(new[] { "ocean", "oceanimagine", "imagine" }.OrderBy(c => c),
                Comparaison.ClesEditeur("Ocean / Imagine").OrderBy(c => c));
            Assert.Equal(new[] { "usgold", "usgoldocean", "ocean" }.OrderBy(c => c),
                Comparaison.ClesEditeur("US Gold & Ocean").OrderBy(c => c));

            // One added or one changed letter counts as close for these keys; two differences, or
            // one change in the four-letter "abcd", do not.
            Assert.True(Comparaison.Proches("elit", "elite"));
            Assert.False(Comparaison.Proches("eli", "elite"));
            Assert.True(Comparaison.Proches("microprise", "microprose"));
            Assert.True(Comparaison.Proches("micropose", "microprose"));
            Assert.False(Comparaison.Proches("abcd", "abce"));
            Assert.False(Comparaison.Proches("microprise", "micropreso"));
            Assert.False(Comparaison.Proches("micrprose", "microprosa"));
        }

        [Fact]
        public void LeMelangeurTireDansLIntervalleEtGardeChaqueElement()
        {
            var tirages = Enumerable.Range(0, 300).Select(i => melangeur.Tirer(3)).ToList();
            // 300 draws must all fall in 0..2 and hit each of the three values.
            Assert.All(tirages, t => Assert.InRange(t, 0, 2));
            Assert.Equal(3, tirages.Distinct().Count());
            // A bound of 0 leaves nothing to draw and is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => melangeur.Tirer(0));

            var liste = Enumerable.Range(0, 100).ToList();
            melangeur.Melanger(liste);
            // Sorting after the shuffle must give back 0..99, so nothing is lost or duplicated.
            Assert.Equal(Enumerable.Range(0, 100), liste.OrderBy(i => i));
        }

        private static string Reponse(Jeu jeu, ModeDeJeu mode)
        {
            return mode == ModeDeJeu.Titre ? jeu.Titre : jeu.Editeur;
        }

        /// <summary>
        /// Eight editors, so Jeux accepts at most eight titles; the linked-games test uses all
        /// eight.
        /// </summary>
        private static readonly string[] Editeurs =
        {
            "Virgin Games", "Firebird", "Infogrames", "Loriciels", "Codemasters", "Palace Software", "Elite Systems", "Ubisoft"
        };

        // Un jeu par titre, chacun d'un éditeur différent, tous de la même époque.
        private static List<Jeu> Jeux(params string[] titres)
        {
            // Ids and image names follow the index: the third title gets jeu2 and jeu2.png.
            return titres.Select((titre, i) => new Jeu
            {
                Id = "jeu" + i, Image = "jeu" + i + ".png", Titre = titre, Annee = 1986, Editeur = Editeurs[i]
            }).ToList();
        }
    }
}
