using System;

namespace QuizAmstrad.Radio
{
    /// <summary>
    /// Convertit une musique du format YM en échantillons
    /// stéréo à 44100 Hz à l'aide de l'émulation de la puce AY-3-8910.
    /// </summary>
    public sealed class RenduMusique
    {
        public const int Frequence = 44100;
        public const int SecondesFondu = 3;
        private const int EchantillonsFondu = Frequence * SecondesFondu;
        /// <summary>
        /// 125000 steps per second is the 1 MHz clock divided by 8 cycles per step. The ratio
        /// 125000/44100 reduces to 1250/441.
        /// </summary>
        private const int PasParSeconde = 125000;
        private const int Numerateur = PasParSeconde / 100; // 1250
        private const int Denominateur = Frequence / 100;    // 441

        // Filtre de Blackman (128 points) du rééchantillonnage.
        private const int TailleFiltre = 128;
        private const double Coupure = 19500.0;

        // Le noyau dépend de la phase du rééchantillonnage : il est
        // donc précalculé aux 441 phases.
        private static readonly float[][] Filtres = CreerFiltres();

        private const int TailleAnneau = 256;
        private const double Amplitude = 13000.0;
        private const double SuppressionContinu = 0.9986;

        private readonly MusiqueYm musique;
        private readonly int pasParTrame;
        private readonly PuceAY puce = new PuceAY();

        // Puissance de deux : l'indice est masqué au lieu d'être testé.
        private readonly float[] anneauG = new float[TailleAnneau];
        private readonly float[] anneauD = new float[TailleAnneau];

        private int trame;
        private int pasRestants;
        private long pasProduits;

        /// <summary>Échantillons déjà produits depuis le début de la musique.</summary>
        private long position;

        private double entreeG, entreeD;
        private double sortieG, sortieD;

        public RenduMusique(MusiqueYm musique)
        {
            this.musique = musique;
            // At 50 frames per second, this is 2500 steps per frame. Rates that do not divide
            // 125000 are rounded down.
            pasParTrame = PasParSeconde / musique.TramesParSeconde;
            long dureeBoucle = (long)(musique.FinAudible - musique.DebutAudible) * pasParTrame;
            const long dureeMinimale = PasParSeconde * 6L;
            // The loop repeats enough times to last at least 6 seconds, rounding up. A 2-second
            // loop plays 3 times.
            Repetitions = (int)((dureeMinimale + dureeBoucle - 1) / dureeBoucle);
            if (Repetitions < 1)
                Repetitions = 1;
            // Chip steps are converted to output samples by the factor 441/1250. For example,
            // 750000 steps give 264600 samples.
            Longueur = dureeBoucle * Repetitions * Denominateur / Numerateur;
            // Frames before the audible part are applied so the registers start as they would in
            // normal playback.
            for (int t = 0; t < musique.DebutAudible; t++)
                musique.Appliquer(t, puce);
            trame = musique.DebutAudible;
        }

        public int Repetitions { get; private set; }
        public long Longueur { get; private set; }
        public bool Termine { get { return position >= Longueur; } }

        /// <summary>
        /// Remplit le tampon à partir de son index, en échantillons stéréo
        /// entrelacés gauche/droite.
        /// </summary>
        public int Lire(short[] tampon, int debut)
        {
            int i = debut;
            // Each pair needs two free slots. The method returns the number of shorts written and
            // stops at the end of the track.
            while (i + 1 < tampon.Length && !Termine)
            {
                double cibleG, cibleD;
                Reechantillonner(out cibleG, out cibleD);

                double fondu = Amplitude * Fondu(position, Longueur);

                // Retire le continu du signal filtré.
                sortieG = cibleG - entreeG + SuppressionContinu * sortieG;
                sortieD = cibleD - entreeD + SuppressionContinu * sortieD;
                entreeG = cibleG;
                entreeD = cibleD;

                tampon[i] = Convertir(sortieG * fondu);
                tampon[i + 1] = Convertir(sortieD * fondu);
                i += 2;
                position++;
            }
            return i - debut;
        }

        /// <summary>Enveloppe de fondu, linéaire aux extrémités du morceau.</summary>
        public static double Fondu(long position, long longueur)
        {
            double depuisDebut = position / (double)EchantillonsFondu;
            double jusquAFin = (longueur - 1 - position) / (double)EchantillonsFondu;
            // Fades last 132300 samples, so the gain is 0.5 at sample 66150 and at 66150 samples
            // before the end.
            return Math.Max(0.0, Math.Min(1.0, Math.Min(depuisDebut, jusquAFin)));
        }

        private static short Convertir(double valeur)
        {
            return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue,
                Math.Round(valeur)));
        }

        private void Reechantillonner(out double gauche, out double droite)
        {
            // Position en 441es de pas : les échantillons de sortie
            // tombent exactement aux positions 1250 × k / 441.
            long positionFine = position * Numerateur;
            // The filter reads the 128 chip steps that end at the step containing positionFine.
            long dernier = positionFine / Denominateur + TailleFiltre;
            while (pasProduits < dernier)
                ProduirePas();

            // The remainder in 441ths selects the kernel. Sample 1 gives 1250, which is step 2 at
            // phase 368.
            float[] filtre = Filtres[(int)(positionFine % Denominateur)];
            double g = 0, d = 0;
            // Index masqué : les pas les plus anciens s'additionnent en premier.
            int i = (int)((dernier - TailleFiltre) & (TailleAnneau - 1));
            for (int k = 0; k < TailleFiltre; k++)
            {
                int indice = (i + k) & (TailleAnneau - 1);
                g += filtre[k] * anneauG[indice];
                d += filtre[k] * anneauD[indice];
            }
            gauche = g;
            droite = d;
        }

        /// <summary>Produit un pas de la puce, en appliquant la trame suivante au besoin.</summary>
        private void ProduirePas()
        {
            if (pasRestants == 0)
            {
                // The track loops back to DebutAudible at FinAudible. Longueur covers whole
                // repetitions of this loop.
                if (trame == musique.FinAudible)
                    trame = musique.DebutAudible;
                musique.Appliquer(trame++, puce);
                pasRestants = pasParTrame;
            }
            pasRestants--;
            puce.Avancer();
            double[] s = puce.Sortie;
            int indice = (int)(pasProduits++ & (TailleAnneau - 1));
            // Panoramique 70/30 des voies A et C, voie B au centre.
            anneauG[indice] = (float)(0.7 * s[0] + 0.5 * s[1] + 0.3 * s[2]);
            anneauD[indice] = (float)(0.3 * s[0] + 0.5 * s[1] + 0.7 * s[2]);
        }

        private static float[][] CreerFiltres()
        {
            const double a0 = 0.42;
            const double a1 = 0.5;
            const double a2 = 0.08;
            var filtres = new float[Denominateur][];
            // The cutoff is normalised to the step rate: 2 × 19500 / 125000 = 0.312.
            double frequenceEffective = 2.0 * Coupure / PasParSeconde;
            for (int phase = 0; phase < Denominateur; phase++)
            {
                var brut = new double[TailleFiltre];
                double somme = 0;
                double decalage = phase / (double)Denominateur;
                // The centre tap is 63, shifted by the fraction of the phase.
                const int sommet = TailleFiltre / 2 - 1;
                for (int k = 0; k < TailleFiltre; k++)
                {
                    double x = k - sommet - decalage;
                    double angle = (2.0 * Math.PI) * (x / TailleFiltre + 0.5);
                    double blackman = a0 -
                        a1 * Math.Cos(angle) +
                        a2 * Math.Cos(angle + angle);
                    // The sinc at x = 0 is defined as 1.
                    double sinus = x != 0 && Math.Abs(x) >= 1e-9
                        ? Math.Sin(Math.PI * frequenceEffective * x) /
                          (Math.PI * frequenceEffective * x)
                        : 1;
                    brut[k] = sinus * blackman;
                    somme += brut[k];
                }
                var filtre = new float[TailleFiltre];
                // Each kernel is scaled to a sum of 1, so every phase has the same DC gain.
                for (int k = 0; k < TailleFiltre; k++)
                    filtre[k] = (float)(brut[k] / somme);
                filtres[phase] = filtre;
            }
            return filtres;
        }
    }
}
