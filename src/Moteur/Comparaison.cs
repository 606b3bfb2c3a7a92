using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QuizAmstrad.Moteur
{
    // Deux vérités que la collection se partage avec ses jaquettes et ses logiciels :
    // un titre dit sa version entre parenthèses, un éditeur signe en abrégé ce que l'autre écrit en entier.
    public static class Comparaison
    {
        private static readonly Regex Parentheses = new Regex(@"\([^)]*\)", RegexOptions.Compiled);
        private static readonly Regex Copie = new Regex(@"\s-\scopia$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex Separateurs = new Regex(@"[-/&,+]", RegexOptions.Compiled);

        public static string Cle(string texte)
        {
            // FormD splits accented letters into base plus mark; only letters and digits are kept,
            // lowercased: "Ère Info" gives "ereinfo".
            StringBuilder sb = new StringBuilder(texte.Length);
            string decompose = texte.Normalize(NormalizationForm.FormD);
            for (int i = 0; i < decompose.Length; i++)
            {
                char c = decompose[i];
                if (!char.IsLetterOrDigit(c)) continue;
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                sb.Append(char.ToLowerInvariant(c));
            }
            // With no letter or digit, the trimmed text serves as the key.
            return sb.Length > 0 ? sb.ToString() : texte.Trim();
        }

        public static string CleTitre(string titre)
        {
            // Parentheses become spaces, then a trailing " - copia" goes: "Gryzor (UK) - Copia"
            // gives "gryzor". If nothing is left, the full title is used.
            string original = Copie.Replace(Parentheses.Replace(titre, " "), "");
            return Cle(string.IsNullOrWhiteSpace(original) ? titre : original);
        }

        public static ICollection<string> ClesEditeur(string editeur)
        {
            // Whole name plus each piece longer than one character: "Ocean/Imagine" gives
            // oceanimagine, ocean and imagine.
            HashSet<string> cles = new HashSet<string> { Cle(editeur) };
            string[] morceaux = Separateurs.Split(editeur);
            for (int i = 0; i < morceaux.Length; i++)
                if (morceaux[i].Trim().Length > 1) cles.Add(Cle(morceaux[i]));
            return cles;
        }

        public static bool EditeursProches(ICollection<string> a, ICollection<string> b)
        {
            return a.Any(x => b.Any(y => Proches(x, y)));
        }

        // Deux clés sont proches quand la plus courte (4 lettres au moins) commence
        // la plus longue, ou quand, à partir de 5 lettres, elles ne diffèrent que
        // d'une seule lettre.
        public static bool Proches(string a, string b)
        {
            if (a == b) return true;
            string court = a.Length <= b.Length ? a : b;
            string long_ = a.Length <= b.Length ? b : a;
            if (court.Length < 4) return false;
            if (long_.StartsWith(court, StringComparison.Ordinal)) return true;
            return court.Length >= 5 && UneLettreDEcart(court, long_);
        }

        // Égalité à une lettre près dans le bon ordre : une lettre remplacée
        // (“microprise” / “microprose”) ou une lettre en plus dans la plus longue
        // (“micropose” / “microprose”).
        private static bool UneLettreDEcart(string court, string long_)
        {
            int ecart = long_.Length - court.Length;
            if (ecart > 1) return false;
            // i stops at the first mismatch; a substitution skips it in both, an extra letter only
            // in the longer. "micropose"/"microprose": i = 6, both tails "ose".
            int i = 0;
            while (i < court.Length && court[i] == long_[i]) i++;
            int suite = ecart == 0 ? i + 1 : i;
            return string.CompareOrdinal(court, suite, long_, i + 1, long_.Length) == 0;
        }
    }
}
