/*
 * Tests the music chain: ArchiveLha unpacks archives, MusiqueYm parses YM register dumps, PuceAY
 * takes register writes and steps forward, RenduMusique renders 16-bit stereo PCM, and RadioCpc
 * plays tracks of a BibliothequeMusiques on a thread named "Radio", raising Changement. Helpers
 * build YM files and libraries in memory, so most tests depend only on what they create. Radio
 * tests wait on events with timeouts rather than sleeping a fixed time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using QuizAmstrad.Radio;
using Xunit;

namespace QuizAmstrad.Tests
{
    // La radio telle que App et MainWindow la joignent, jouée par stubs/winmm.c.
    public class RadioTests
    {
        [Fact]
        public void LaRadioJoueLaBibliothequeIntegree()
        {
            string fichier = Path.GetTempFileName();
            // The test later reads the file named here as the PCM the radio sent out.
            Environment.SetEnvironmentVariable("WINMM_FICHIER", fichier);
            try
            {
                BibliothequeMusiques musiques = BibliothequeMusiques.OuvrirIntegree();
                var noms = Enumerable.Range(0, musiques.Nombre).Select(musiques.Nom).ToList();
                var radio = new RadioCpc(musiques);
                var titre = new ManualResetEventSlim();
                int changements = 0;
                // The handler may run on any thread; the event is set only once a track title is
                // known.
                radio.Changement += (s, e) => { changements++; if (radio.Titre != null) titre.Set(); };

                radio.Allumer();
                Assert.True(radio.Allumee);
                // At least one Changement has fired by the time Allumer returns, raised on the
                // calling thread.
                Assert.True(changements >= 1);
                Assert.True(titre.Wait(10000));
                Assert.Contains(radio.Titre, noms);
                // Une seconde de musique au moins : 44100 trames stéréo de 16 bits.
                for (int i = 0; i < 200 && new FileInfo(fichier).Length < 4 * RenduMusique.Frequence; i++)
                    Thread.Sleep(50);

                radio.Eteindre();
                Assert.False(radio.Allumee);
                Assert.Null(radio.Titre);
                // Disposed before the file is read, so playback has stopped writing to it.
                radio.Dispose();

                byte[] pcm = File.ReadAllBytes(fichier);
                Assert.True(pcm.Length >= 4 * RenduMusique.Frequence);
                // Reinterprets the bytes as 16-bit samples; a peak above 1000 shows real sound
                // rather than silence.
                short[] echantillons = new short[pcm.Length / 2];
                Buffer.BlockCopy(pcm, 0, echantillons, 0, pcm.Length);
                Assert.True(Crete(echantillons, 0, echantillons.Length) > 1000);
            }
            finally
            {
                Environment.SetEnvironmentVariable("WINMM_FICHIER", null);
                File.Delete(fichier);
            }
        }

        [Fact]
        public void UneBibliothequeSansMusiqueLisibleMetLaRadioEnPanne()
        {
            // The only track is not YM, so nothing can be played: the radio must report EnPanne
            // and stay off.
            var radio = new RadioCpc(Bibliotheque(Encoding.ASCII.GetBytes("pas un fichier YM")));
            var panne = new ManualResetEventSlim();
            radio.Changement += (s, e) => { if (radio.EnPanne) panne.Set(); };

            radio.Allumer();

            Assert.True(panne.Wait(10000));
            Assert.False(radio.Allumee);
            radio.Dispose();
        }

        [Fact]
        public void LaRadioNeRejoueJamaisLeMemeMorceauAuRemelange()
        {
            var radio = new RadioCpc(Bibliotheque(Ym(10, Ton(100)), Ym(10, Ton(200))));
            var titres = new List<string>();
            var assez = new ManualResetEventSlim();
            // Seuls comptent les morceaux que le fil « Radio » annonce en les choisissant :
            // Allumer signale aussi, sur le fil appelant, et peut relire le premier titre.
            // 32 titres : 15 remélanges, où sans la règle deux morceaux se suivraient une fois sur deux.
            radio.Changement += (s, e) =>
            {
                if (Thread.CurrentThread.Name != "Radio") return;
                string titre = radio.Titre;
                // The handler runs on the radio thread while the test thread waits, so the list is
                // guarded.
                lock (titres)
                {
                    if (titre != null && titres.Count < 32) titres.Add(titre);
                    if (titres.Count == 32) assez.Set();
                }
            };

            radio.Allumer();
            Assert.True(assez.Wait(60000));
            radio.Dispose();

            // No track may follow itself, across every reshuffle of the two tracks.
            for (int i = 1; i < titres.Count; i++) Assert.NotEqual(titres[i - 1], titres[i]);
        }

        [Fact]
        public void LaRadioTireAuHasardSonPremierMorceau()
        {
            // Vingt radios neuves sur deux morceaux : chacun doit ouvrir au moins une fois.
            var premiers = new HashSet<string>();
            for (int essai = 0; essai < 20; essai++)
            {
                var radio = new RadioCpc(Bibliotheque(Ym(10, Ton(100)), Ym(10, Ton(200))));
                var annonce = new ManualResetEventSlim();
                string premier = null;
                radio.Changement += (s, e) =>
                {
                    // Only the first title announced by the radio thread is kept; later events of
                    // the same radio are ignored.
                    if (Thread.CurrentThread.Name != "Radio" || premier != null) return;
                    premier = radio.Titre;
                    annonce.Set();
                };

                radio.Allumer();
                Assert.True(annonce.Wait(10000));
                radio.Dispose();
                premiers.Add(premier);
            }
            // If the first pick is an even draw, all twenty openings agree only about twice in a
            // million runs.
            Assert.Equal(new[] { "morceau 0", "morceau 1" }, premiers.OrderBy(t => t));
        }

        [Fact]
        public void ArchiveLhaRendLOriginalEtRefuseCeQuElleNeSaitPasLire()
        {
            string dossier = Path.Combine(DemarrageTests.Racine(), "tests", "Donnees");
            byte[] lzh = File.ReadAllBytes(Path.Combine(dossier, "arpeges.lzh"));
            // The archive must decompress to the reference YM file byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(dossier, "arpeges.ym")), ArchiveLha.Extraire(lzh));

            // Byte 21 holds the stored name's length and the CRC follows the name; flipping one of
            // its bits must be detected.
            int crc = 22 + lzh[21];
            Assert.Throws<InvalidDataException>(() => ArchiveLha.Extraire(Modifier(lzh, crc, (byte)(lzh[crc] ^ 1))));
            // Byte 5 is the digit of the method id and byte 20 the header level; both changed
            // values must be refused.
            Assert.Throws<InvalidDataException>(() => ArchiveLha.Extraire(Modifier(lzh, 5, (byte)'6')));
            Assert.Throws<InvalidDataException>(() => ArchiveLha.Extraire(Modifier(lzh, 20, 2)));
        }

        [Fact]
        public void MusiqueYmRefuseUneAutreHorlogeDesTramesTronqueesEtLeSilence()
        {
            // A clock other than HorlogeCpc is refused, as are frames cut 100 bytes short and a
            // track that is silent throughout.
            Assert.Throws<InvalidDataException>(() => new MusiqueYm(Ym(50, Ton(100), 2000000)));
            byte[] complet = Ym(50, Ton(100));
            Assert.Throws<InvalidDataException>(() => new MusiqueYm(complet.Take(complet.Length - 100).ToArray()));
            // Register 7 at 0x3F turns off every tone and noise, so no frame produces sound.
            Assert.Throws<InvalidDataException>(() => new MusiqueYm(Ym(50, (t, r) => r == 7 ? (byte)0x3F : r == 13 ? (byte)0xFF : (byte)0)));
        }

        [Fact]
        public void UnTonConstantDonneSaFrequenceEntreDeuxFondus()
        {
            const int periode = 100;
            var rendu = new RenduMusique(new MusiqueYm(Ym(50, Ton(periode))));
            // The buffer holds two shorts per unit of Longueur, and each Lire result is added
            // until the render ends; the fill must be exact.
            var tampon = new short[rendu.Longueur * 2];
            int lu = 0;
            while (!rendu.Termine) lu += rendu.Lire(tampon, lu);
            Assert.Equal(tampon.Length, lu);

            // Voie gauche, de la 1re à la 5e seconde : deux passages par zéro par période.
            int passages = 0;
            // Left samples sit at even indexes; each step compares frame k-1 with frame k, over
            // seconds 1 to 5, away from the fades.
            for (int k = RenduMusique.Frequence + 1; k < 5 * RenduMusique.Frequence; k++)
                if ((tampon[2 * k - 2] < 0) != (tampon[2 * k] < 0)) passages++;
            // 125000 / (2 × period) is the tone frequency, 625 Hz at period 100; two crossings per
            // cycle over four seconds expect 5000, within 1 %.
            double attendu = 125000.0 / (2 * periode) * 2 * 4;
            Assert.InRange(passages, attendu * 0.99, attendu * 1.01);

            int centieme = RenduMusique.Frequence / 100;
            // The middle window spans 4 × centieme shorts, 20 ms of stereo audio, centred in the
            // buffer.
            int milieu = Crete(tampon, tampon.Length / 2 - 2 * centieme, 4 * centieme);
            Assert.True(milieu > 5000);
            // The first and last 10 ms must stay under a twentieth of the middle peak, showing a
            // fade-in and a fade-out.
            Assert.True(Crete(tampon, 0, 2 * centieme) < milieu / 20);
            Assert.True(Crete(tampon, tampon.Length - 2 * centieme, 2 * centieme) < milieu / 20);
        }

        [Theory]
        [InlineData(0x0D, 1.0)]
        [InlineData(0x09, 0.0)]
        public void LEnveloppeFinitHauteOuMuetteSelonSaForme(byte forme, double niveau)
        {
            var puce = new PuceAY();
            // Tone and noise off, voice A's amplitude taken from the envelope through bit 4 of
            // register 8, envelope period 1.
            puce.Ecrire(7, 0x3F);
            puce.Ecrire(8, 0x10);
            puce.Ecrire(11, 1);
            puce.Ecrire(PuceAY.FormeEnveloppe, forme);
            for (int i = 0; i < 1000; i++) puce.Avancer();
            // Shape 0x0D rises then holds high, 0x09 falls then holds at zero; after 1000 steps
            // only the held level remains on voice A.
            Assert.Equal(niveau, puce.Sortie[0]);
        }

        private static int Crete(short[] tampon, int debut, int nombre)
        {
            int crete = 0;
            // The int cast keeps Math.Abs from throwing on -32768.
            for (int i = debut; i < debut + nombre; i++) crete = Math.Max(crete, Math.Abs((int)tampon[i]));
            return crete;
        }

        private static byte[] Modifier(byte[] octets, int position, byte valeur)
        {
            // Works on a copy so each corrupted variant starts from the intact archive.
            byte[] copie = (byte[])octets.Clone();
            copie[position] = valeur;
            return copie;
        }

        // Voie A seule, un ton de la période donnée à plein volume.
        private static Func<int, int, byte> Ton(int periode)
        {
            // Register 0 takes the period, so it must fit in a byte; 0x3E in the mixer leaves only
            // voice A's tone on.
            return (t, r) => r == 0 ? (byte)periode : r == 7 ? (byte)0x3E : r == 8 ? (byte)15 : r == 13 ? (byte)0xFF : (byte)0;
        }

        // Un fichier YM5! non entrelacé : 16 registres par trame, 50 trames par seconde.
        private static byte[] Ym(int trames, Func<int, int, byte> registre, int horloge = MusiqueYm.HorlogeCpc)
        {
            // ecrire writes big-endian: 50 on 4 bytes gives 00 00 00 32.
            var ym = new List<byte>(Encoding.ASCII.GetBytes("YM5!LeOnArD!"));
            Action<int, int> ecrire = (valeur, octets) =>
            {
                for (int i = octets - 1; i >= 0; i--) ym.Add((byte)(valeur >> (8 * i)));
            };
            // Header fields in order: frame count, attributes (0, not interleaved), digidrum
            // count, clock, frame rate, loop frame, extra data size.
            ecrire(trames, 4); ecrire(0, 4); ecrire(0, 2); ecrire(horloge, 4); ecrire(50, 2); ecrire(0, 4); ecrire(0, 2);
            ym.AddRange(new byte[3]); // nom, auteur et commentaire vides
            for (int t = 0; t < trames; t++)
                for (int r = 0; r < 16; r++) ym.Add(registre(t, r));
            ym.AddRange(Encoding.ASCII.GetBytes("End!"));
            return ym.ToArray();
        }

        // Le format de musiques.pak : signature, index compressé, morceaux bout à bout.
        private static BibliothequeMusiques Bibliotheque(params byte[][] morceaux)
        {
            var index = new MemoryStream();
            // The writer must be closed before the index is read so the deflate stream flushes its
            // last bytes; ToArray still works on the closed MemoryStream.
            using (var ecriture = new BinaryWriter(new DeflateStream(index, CompressionMode.Compress), Encoding.UTF8))
            {
                ecriture.Write(morceaux.Length);
                for (int i = 0; i < morceaux.Length; i++)
                {
                    // Names are length-prefixed UTF-8 strings, giving the "morceau 0" and "morceau
                    // 1" titles other tests expect.
                    ecriture.Write("morceau " + i);
                    ecriture.Write(morceaux[i].Length);
                }
            }
            var pak = new MemoryStream();
            var tete = new BinaryWriter(pak);
            // A fixed signature, the compressed index length, then the index and the tracks in
            // index order.
            tete.Write(0x31504D59);
            tete.Write(index.ToArray().Length);
            tete.Write(index.ToArray());
            foreach (byte[] morceau in morceaux) tete.Write(morceau);
            // Rewound so the library reads from the start of the stream.
            pak.Position = 0;
            return new BibliothequeMusiques(pak);
        }
    }
}
