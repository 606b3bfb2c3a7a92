/*
 * Builds multiple-choice questions about games, where the answer is either the title or the
 * publisher depending on the mode. The constructor keeps only the games whose field is reliable
 * for that mode, precomputes comparison keys for each one, and indexes them by id, pixel
 * fingerprint and title key. Creer first forbids the answers of games related to the right one. It
 * then fills up to three wrong choices in three passes with looser criteria, adds the right answer
 * and shuffles the list with the shared Melangeur.
 */
using System.Collections.Generic;
using System.Linq;
using QuizAmstrad.Donnees;

namespace QuizAmstrad.Moteur
{
    /// <summary>
    /// Construit les questions : la bonne réponse et trois propositions distinctes.
    /// </summary>
    public sealed class GenerateurQuestions
    {
        /// <summary>
        /// Includes the right answer, so each question looks for NombrePropositions - 1 = 3 wrong
        /// choices.
        /// </summary>
        public const int NombrePropositions = 4;
        private const int EcartAnnees = 3;

        private readonly ModeDeJeu mode;
        private readonly Melangeur melangeur;
        /// <summary>
        /// Keyed by Jeu.Id; ToDictionary throws if two playable games share an id.
        /// </summary>
        private readonly Dictionary<string, Candidat> candidats;
        private readonly Candidat[] tous;
        /// <summary>
        /// Groups games by identical non-empty pixel fingerprint, so games showing the same picture
        /// are treated as related.
        /// </summary>
        private readonly ILookup<string, Candidat> parImage;
        private readonly ILookup<string, Candidat> parTitre;

        public GenerateurQuestions(IEnumerable<Jeu> jeux, ModeDeJeu mode, Melangeur melangeur)
        {
            this.mode = mode;
            this.melangeur = melangeur;
            // Preparer reads the mode field, so mode must be assigned before this line runs.
            tous = jeux.Where(j => EstJouable(j, mode)).Select(Preparer).ToArray();
            candidats = tous.ToDictionary(c => c.Jeu.Id);
            // Games without a fingerprint are left out; otherwise they would all count as related
            // to one another under the empty key.
            parImage = tous.Where(c => !string.IsNullOrEmpty(c.Jeu.EmpreintePixels))
                .ToLookup(c => c.Jeu.EmpreintePixels);
            parTitre = tous.ToLookup(c => c.CleTitre);
            // Counts normalised keys, so two spellings that Comparaison.Cle maps to the same key
            // count once.
            ReponsesDistinctes = tous.Select(c => c.CleReponse).Distinct().Count();
        }

        public ModeDeJeu Mode { get { return mode; } }

        public IEnumerable<Jeu> JeuxJouables { get { return tous.Select(c => c.Jeu); } }

        public int NombreJouables { get { return tous.Length; } }

        public int ReponsesDistinctes { get; private set; }

        /// <summary>
        /// With fewer than two distinct answers no wrong choice can exist. With exactly two,
        /// questions end up with fewer than four propositions because Completer stops once the pool
        /// is exhausted.
        /// </summary>
        public bool ModeDisponible { get { return ReponsesDistinctes >= 2; } }

        private static bool EstJouable(Jeu jeu, ModeDeJeu mode)
        {
            // Title mode needs TitreFiable; publisher mode needs EditeurFiable.
            return mode == ModeDeJeu.Titre ? jeu.TitreFiable : jeu.EditeurFiable;
        }

        private Candidat Preparer(Jeu jeu)
        {
            // Publisher keys are only computed in publisher mode, because SontProches only reads
            // them there.
            string reponse = mode == ModeDeJeu.Titre ? jeu.Titre : jeu.Editeur;
            string titre = jeu.Titre ?? "";
            return new Candidat
            {
                Jeu = jeu,
                Reponse = reponse,
                CleReponse = Comparaison.Cle(reponse),
                CleTitre = Comparaison.CleTitre(titre),
                ClesEditeur = mode == ModeDeJeu.Editeur ? Comparaison.ClesEditeur(reponse) : null,
                // Pcw s'écrit (pcw) dans le corps du titre.
                Pcw = titre.IndexOf("(pcw)", System.StringComparison.OrdinalIgnoreCase) >= 0
            };
        }

        /// <summary>
        /// The game must be one of the playable games; candidats[jeu.Id] throws
        /// KeyNotFoundException otherwise.
        /// </summary>
        public Question Creer(Jeu jeu)
        {
            Candidat bon = candidats[jeu.Id];

            // A lookup returns an empty sequence for a missing key, and the result includes bon
            // itself.
            var parentes = new List<Candidat>(parTitre[bon.CleTitre]);
            if (!string.IsNullOrEmpty(jeu.EmpreintePixels))
            {
                parentes.AddRange(parImage[jeu.EmpreintePixels]);
            }
            // Answers of games sharing the title key or the picture are forbidden, so a variant of
            // the right game cannot appear as a wrong choice.
            var interdites = new HashSet<string>(parentes.Select(c => c.CleReponse));
            interdites.Add(bon.CleReponse);

            // Each pass only tops up what the earlier ones found. For example, if pass one finds
            // one choice of the same machine and era, pass two looks for two more of the same
            // machine. The lambdas read choisis live, so Ambigu also sees choices added earlier in
            // the same pass.
            var choisis = new List<Candidat>();
            Completer(choisis, interdites, bon,
                c => MemeMachine(c, bon) && MemeEpoque(c, bon) && !Ambigu(c, bon, choisis));
            Completer(choisis, interdites, bon, c => MemeMachine(c, bon) && !Ambigu(c, bon, choisis));
            Completer(choisis, interdites, bon, c => !Ambigu(c, bon, choisis));

            // May hold fewer than three wrong answers when the candidates run out.
            var propositions = choisis.Select(c => c.Reponse).ToList();
            propositions.Add(bon.Reponse);
            melangeur.Melanger(propositions);

            return new Question
            {
                Jeu = jeu,
                Propositions = propositions.AsReadOnly(),
                IndexBonneReponse = propositions.IndexOf(bon.Reponse)
            };
        }

        /// <summary>
        /// 200 tirages aléatoires, puis repli sur tous les candidats melangés.
        /// </summary>
        private void Completer(List<Candidat> choisis, HashSet<string> interdites,
            Candidat bon, System.Func<Candidat, bool> accepte)
        {
            // An earlier pass may already have filled the three slots.
            if (choisis.Count >= NombrePropositions - 1) return;

            // Draws with replacement: this is cheap with a large pool, but a candidate can be
            // drawn again and rejected.
            for (int essai = 0; essai < 200 && choisis.Count < NombrePropositions - 1; essai++)
            {
                Essayer(tous[melangeur.Tirer(tous.Length)], choisis, interdites, accepte);
            }
            if (choisis.Count >= NombrePropositions - 1) return;

            // The fallback tries every candidate once in shuffled order, so the pass always ends,
            // possibly still short of three.
            var melanges = tous.ToArray();
            melangeur.Melanger(melanges);
            foreach (var c in melanges)
            {
                if (choisis.Count >= NombrePropositions - 1) break;
                Essayer(c, choisis, interdites, accepte);
            }
        }

        /// <summary>
        /// Adding the key right away stops a later candidate with the same normalised answer from
        /// being chosen.
        /// </summary>
        private static void Essayer(Candidat c, List<Candidat> choisis, HashSet<string> interdites,
            System.Func<Candidat, bool> accepte)
        {
            if (interdites.Contains(c.CleReponse) || !accepte(c))
            {
                return;
            }
            interdites.Add(c.CleReponse);
            choisis.Add(c);
        }

        /// <summary>
        /// Compares the flags computed from "(pcw)" in the titles, so both games must be tagged or
        /// both untagged.
        /// </summary>
        private static bool MemeMachine(Candidat a, Candidat b)
        {
            return a.Pcw == b.Pcw;
        }

        /// <summary>
        /// For example, 1985 and 1988 match (gap 3), while 1985 and 1989 do not. 1985 against no
        /// year gives false; two missing years give true.
        /// </summary>
        private static bool MemeEpoque(Candidat a, Candidat b)
        {
            // Écart de 3 ans au plus. Un jeu sans année ne ressemble qu'à un
            // autre jeu sans année.
            return a.Jeu.Annee.HasValue && b.Jeu.Annee.HasValue
                ? System.Math.Abs(a.Jeu.Annee.Value - b.Jeu.Annee.Value) <= EcartAnnees
                : a.Jeu.Annee == b.Jeu.Annee;
        }
        /// <summary>
        /// A candidate is rejected if it is too close to the right answer or to any wrong choice
        /// already kept.
        /// </summary>
        private bool Ambigu(Candidat c, Candidat bon, IEnumerable<Candidat> choisis)
        {
            return SontProches(c, bon) || choisis.Any(d => SontProches(c, d));
        }

        /// <summary>
        /// Title mode compares title keys; publisher mode compares publisher key sets.
        /// </summary>
        private bool SontProches(Candidat a, Candidat b)
        {
            return mode == ModeDeJeu.Titre
                ? Comparaison.Proches(a.CleTitre, b.CleTitre)
                : Comparaison.EditeursProches(a.ClesEditeur, b.ClesEditeur);
        }

        /// <summary>
        /// Precomputed per-game data, built once in the constructor and reused by every question.
        /// </summary>
        private sealed class Candidat
        {
            public Jeu Jeu;
            public string Reponse;
            public string CleReponse;
            public string CleTitre;
            public ICollection<string> ClesEditeur;
            public bool Pcw;
        }
    }
}
