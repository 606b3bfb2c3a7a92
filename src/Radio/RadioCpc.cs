/*
 * Plays a shuffled run of tunes from a BibliothequeMusiques on a background thread, and emulates
 * the sound chip those tunes drive. Allumer starts a thread in Diffuser, which renders tunes
 * through RenduMusique into SortieAudio buffers until Eteindre sets its Ecoute's Arret flag. Each
 * start gets its own Ecoute, so a thread that is still stopping cannot disturb a newer one. Titre,
 * EnPanne, ecoute and the shuffle state are shared under verrou, and Changement fires after each
 * state change. PuceAY holds the chip registers and recomputes three channel levels on each
 * Avancer call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using QuizAmstrad.Moteur;

namespace QuizAmstrad.Radio
{
    public sealed class RadioCpc : IDisposable
    {
        /// <summary>
        /// Source of tunes by index; Dispose releases it only once the playing thread has exited.
        /// </summary>
        private readonly BibliothequeMusiques musiques;
        /// <summary>
        /// Guards ecoute, Titre, EnPanne and the shuffle state, which the caller's thread and any
        /// playing thread both touch.
        /// </summary>
        private readonly object verrou = new object();
        private readonly Melangeur melangeur = new Melangeur();
        /// <summary>
        /// Holds indices 0 to Nombre - 1 and is reshuffled each time position runs past the end.
        /// </summary>
        private readonly List<int> ordre;
        private int position;
        /// <summary>
        /// Index of the last tune drawn, -1 before any draw; TirerSuivante uses it to avoid the
        /// same tune twice across a reshuffle.
        /// </summary>
        private int derniere = -1;

        /// <summary>
        /// One instance is created per start of playback, and its thread keeps it so it can tell
        /// whether it is still the current playback.
        /// </summary>
        private sealed class Ecoute
        {
            /// <summary>
            /// Volatile, so the playing thread sees a stop request made from another thread without
            /// taking the lock.
            /// </summary>
            public volatile bool Arret;
            public Thread Fil;
        }

        /// <summary>
        /// Current playback, null when off; Allumee reads it.
        /// </summary>
        private Ecoute ecoute;
        /// <summary>
        /// Last playback started, kept after Eteindre so Dispose can wait for its thread.
        /// </summary>
        private Ecoute derniereEcoute;

        /// <summary>
        /// Raised on whichever thread changed the state, including the playing thread, and never
        /// while verrou is held.
        /// </summary>
        public event EventHandler Changement;

        public RadioCpc(BibliothequeMusiques musiques)
        {
            this.musiques = musiques;
            this.ordre = Enumerable.Range(0, musiques.Nombre).ToList();
            // Starting at the end forces TirerSuivante to shuffle before the first draw.
            this.position = ordre.Count;
        }

        public bool Allumee
        {
            get { lock (verrou) { return ecoute != null; } }
        }

        /// <summary>
        /// Null until the first tune is prepared, and again after stopping or a failure.
        /// </summary>
        public string Titre { get; private set; }
        /// <summary>
        /// Set when the playing thread failed; the next Allumer clears it.
        /// </summary>
        public bool EnPanne { get; private set; }

        public void Allumer()
        {
            lock (verrou)
            {
                // Already on: a second call changes nothing and raises no event.
                if (ecoute != null)
                    return;
                EnPanne = false;
                Titre = null;
                var nouvelle = new Ecoute();
                // The lambda captures this instance rather than the field, so the thread keeps its
                // own stop flag after ecoute changes.
                nouvelle.Fil = new Thread(() => Diffuser(nouvelle))
                {
                    IsBackground = true,
                    Name = "Radio",
                    Priority = ThreadPriority.AboveNormal,
                };
                ecoute = derniereEcoute = nouvelle;
                nouvelle.Fil.Start();
            }
            Signaler();
        }

        public void Eteindre()
        {
            lock (verrou)
            {
                if (ecoute == null)
                    return;
                // This only asks the thread to stop; it finishes its current buffer and a fade
                // before exiting, and is not waited for here.
                ecoute.Arret = true;
                // Clearing ecoute at once lets Allumer start a new thread while the old one is
                // still fading out.
                ecoute = null;
                Titre = null;
            }
            Signaler();
        }

        private void Signaler()
        {
            // Copying the delegate first prevents a handler removed at that moment from turning
            // the field null between the test and the call.
            var h = Changement;
            if (h != null)
                h(this, EventArgs.Empty);
        }

        private void Diffuser(Ecoute moi)
        {
            try
            {
                using (var sortie = new SortieAudio())
                {
                    var tampon = new short[SortieAudio.TailleTampon];
                    RenduMusique rendu = null;
                    // Each pass renders one full buffer and blocks in Ecrire until the device has
                    // a free one, which paces the loop to real time.
                    while (!moi.Arret)
                    {
                        Remplir(tampon, ref rendu, moi);
                        sortie.Ecrire(tampon);
                    }

                    // After a stop, one more buffer is rendered with a linear ramp from full level
                    // towards zero (halfway, at index 1764, samples are scaled by 0.5). Terminer
                    // then waits for everything queued to play, so the sound does not cut
                    // abruptly.
                    if (rendu != null)
                    {
                        Remplir(tampon, ref rendu, moi);
                        for (int i = 0; i < tampon.Length; i++)
                            tampon[i] = (short)(tampon[i] * (1.0 - i / (double)tampon.Length));
                        sortie.Ecrire(tampon);
                        sortie.Terminer();
                    }
                }
            }
            catch (Exception)
            {
                // Any exception ends playback here, whether it comes from the device or from
                // PreparerSuivante when no tune could be read.
                lock (verrou)
                {
                    // A thread already replaced by Eteindre or a newer Allumer leaves the current
                    // state untouched and raises no event.
                    if (ecoute != moi)
                        return;
                    ecoute = null;
                    Titre = null;
                    EnPanne = true;
                }
                Signaler();
            }
        }

        /// <summary>
        /// Keeps asking the renderer for samples until the buffer is full, switching to a newly
        /// prepared tune whenever the current one ends mid-buffer.
        /// </summary>
        private void Remplir(short[] tampon, ref RenduMusique rendu, Ecoute moi)
        {
            for (int i = 0; i < tampon.Length; )
            {
                if (rendu == null || rendu.Termine)
                    rendu = PreparerSuivante(moi);
                // Lire returns how many shorts it wrote from index i onward.
                i += rendu.Lire(tampon, i);
            }
        }

        /// <summary>
        /// Tries at most Nombre draws and skips tunes whose data raise InvalidDataException; with
        /// an empty library it throws at once.
        /// </summary>
        private RenduMusique PreparerSuivante(Ecoute moi)
        {
            for (int essais = 0; essais < musiques.Nombre; essais++)
            {
                int choisie = TirerSuivante();
                RenduMusique rendu;
                try
                {
                    rendu = new RenduMusique(new MusiqueYm(musiques.Lire(choisie)));
                }
                catch (InvalidDataException)
                {
                    continue;
                }
                lock (verrou)
                {
                    // A stopping thread still gets a renderer to finish its fade, but does not
                    // overwrite the title of a newer playback.
                    if (ecoute != moi)
                        return rendu;
                    Titre = musiques.Nom(choisie);
                }
                Signaler();
                return rendu;
            }
            throw new InvalidDataException("musiques.pak");
        }

        /// <summary>
        /// Hands out shuffled indices one by one and reshuffles when the order is used up.
        /// </summary>
        private int TirerSuivante()
        {
            int choisie;
            lock (verrou)
            {
                if (position >= ordre.Count)
                {
                    melangeur.Melanger(ordre);
                    // Moves a repeat of the previous tune to the end; e.g. derniere 3 and new
                    // order [3,1,0,2] becomes [2,1,0,3]. With a single tune it simply repeats.
                    if (ordre.Count > 1 && ordre[0] == derniere)
                    {
                        ordre[0] = ordre[ordre.Count - 1];
                        ordre[ordre.Count - 1] = derniere;
                    }
                    position = 0;
                }
                choisie = derniere = ordre[position++];
            }
            return choisie;
        }

        /// <summary>
        /// Stops playback, then waits up to 1.5 s for the last playing thread; if that thread is
        /// still running, the method returns without disposing musiques.
        /// </summary>
        public void Dispose()
        {
            Eteindre();
            // Le fil d'écoute accède à la bibliothèque jusqu'à sa sortie.
            // On n'attend que brièvement.
            var moi = derniereEcoute;
            if (moi != null && !moi.Fil.Join(1500))
                return;
            musiques.Dispose();
        }
    }

    /// <summary>
    /// Émulation de la puce sonore AY-3-8910.
    /// La sortie est normalisée à 1 au niveau maximal sur chaque voie.
    /// </summary>
    public sealed class PuceAY
    {
        /// <summary>
        /// Ecrire accepts register indices 0 to 13; any other index throws
        /// IndexOutOfRangeException.
        /// </summary>
        public const int NombreRegistres = 14;
        public const int FormeEnveloppe = 13;
        public const int CyclesParPas = 8;

        /// <summary>
        /// Sixteen output levels, indexed by a 4-bit volume or envelope step; index 0 is silence
        /// and 15 is full scale.
        /// </summary>
        private static readonly double[] Niveaux = {
            0, 1.2756542305638208E-2, 1.8493934538796063E-2,
            2.7054245822842757E-2, 3.9963378347447925E-2,
            5.912870984969863E-2, 8.235294117647059E-2,
            0.13463035019455252, 0.1585717555504692,
            0.2549172198062104, 0.3561303120469978, 0.4469672693980316,
            0.56411078049897, 0.7083390554665446, 0.842221713588159, 1.0
        };

        /// <summary>
        /// Per-register masks applied in Ecrire, which is the only writer, so bits outside each
        /// mask are always stored as zero.
        /// </summary>
        private static readonly byte[] Masques =
        {
            0xFF, 0x0F, 0xFF, 0x0F, 0xFF, 0x0F, 0x1F, 0x3F,
            0x1F, 0x1F, 0x1F, 0xFF, 0xFF, 0x0F
        };

        private readonly byte[] registres = new byte[NombreRegistres];
        private readonly int[] compteurTon = new int[3];
        private readonly int[] sortieTon = new int[3];
        private readonly double[] sortie = new double[3];
        /// <summary>
        /// Noise shift register; it starts at 1 because an all-zero register would stay zero
        /// forever.
        /// </summary>
        private int registreBruit = 1;
        private int compteurBruit;
        private int compteurEnveloppe;
        /// <summary>
        /// pasEnveloppe counts down from 15, inversion (0 or 15) is XORed onto it to make rising
        /// ramps, and enveloppeFigee stops the counting.
        /// </summary>
        private int pasEnveloppe;
        private int inversion;
        private bool enveloppeFigee;

        /// <summary>
        /// Returns the internal array itself, whose three values each Avancer call overwrites.
        /// </summary>
        public double[] Sortie
        {
            get { return sortie; }
        }

        /// <summary>
        /// Writing the shape register restarts the envelope at step 15, even when the value is
        /// unchanged.
        /// </summary>
        public void Ecrire(int registre, byte valeur)
        {
            registres[registre] = (byte)(valeur & Masques[registre]);
            if (registre != FormeEnveloppe)
                return;
            compteurEnveloppe = 0;
            pasEnveloppe = 15;
            enveloppeFigee = false;
            // With bit 2 set the step is XORed with 15, so the level climbs from 0 to 15 instead
            // of falling from 15.
            inversion = (valeur & 4) != 0 ? 15 : 0;
        }

        /// <summary>
        /// One chip step: the noise, the envelope and the three tone generators each advance once,
        /// then every channel of Sortie is recomputed.
        /// </summary>
        public void Avancer()
        {
            // A noise period of 0 acts as 1, and the register shifts every 2 × period steps; e.g.
            // period 5 shifts every 10 steps.
            int periodeBruit = registres[6] != 0 ? registres[6] : 1;
            if (++compteurBruit >= 2 * periodeBruit)
            {
                compteurBruit = 0;
                // The new bit is bit 0 XOR bit 3, fed in at bit 16, giving a 17-bit sequence.
                int entree = (registreBruit ^ (registreBruit >> 3)) & 1;
                registreBruit = (registreBruit >> 1) | (entree << 16);
            }

            int periodeEnveloppe = registres[11] | (registres[12] << 8);
            // The 16-bit period comes from registers 11 (low) and 12 (high); 0 counts as 1, and
            // the envelope moves every 2 × period steps.
            if (++compteurEnveloppe >= 2 * (periodeEnveloppe == 0 ? 1 : periodeEnveloppe))
            {
                compteurEnveloppe = 0;
                AvancerEnveloppe();
            }

            int melange = registres[7];
            for (int canal = 0; canal < 3; canal++)
            {
                // The tone period comes from registers 2c and 2c+1. The square output flips each
                // time the counter reaches it, and a period of 0 flips it every step.
                int periodeTon = registres[2 * canal] | (registres[2 * canal + 1] << 8);
                if (++compteurTon[canal] >= periodeTon)
                {
                    compteurTon[canal] = 0;
                    sortieTon[canal] ^= 1;
                }

                // In register 7, bit c set disables the tone and bit c+3 disables the noise for
                // channel c by forcing that term to 1; e.g. 0x38 leaves all three channels on tone
                // only.
                int audible = (sortieTon[canal] | (melange >> canal))
                            & (registreBruit | (melange >> (canal + 3))) & 1;

                int amplitude = registres[8 + canal];
                // Bit 4 of the amplitude register selects the envelope step; otherwise the value
                // itself, at most 15 after masking, is the level.
                int pas = (amplitude & 0x10) != 0
                        ? pasEnveloppe ^ inversion
                        : amplitude;
                // A channel that is gated off outputs 0 regardless of its level.
                sortie[canal] = audible == 0 ? 0.0 : Niveaux[pas];
            }
        }

        /// <summary>
        /// The step falls from 15 to 0, and only when it would go below 0 do the shape bits decide
        /// what follows.
        /// </summary>
        private void AvancerEnveloppe()
        {
            if (enveloppeFigee || --pasEnveloppe >= 0)
                return;

            int forme = registres[FormeEnveloppe];
            bool poursuite = (forme & 0x08) != 0;
            bool alternance = (forme & 0x02) != 0;
            bool arret = (forme & 0x01) != 0;

            // Bit 3 clear: the envelope ends silent at step 0, whatever the other bits.
            if (!poursuite)
            {
                pasEnveloppe = 0;
                inversion = 0;
                enveloppeFigee = true;
                return;
            }
            // Bit 0 set: the level holds at 0 XOR inversion, which is the last level reached,
            // flipped to the opposite end when bit 1 is set.
            if (arret)
            {
                pasEnveloppe = 0;
                if (alternance)
                    inversion ^= 15;
                enveloppeFigee = true;
                return;
            }
            // Otherwise the ramp restarts, and reverses direction each cycle when bit 1 is set, so
            // it forms a triangle rather than a sawtooth.
            pasEnveloppe = 15;
            if (alternance)
                inversion ^= 15;
        }
    }
}
