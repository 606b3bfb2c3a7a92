/*
 * Parses a YM5!/YM6! register dump, after passing it through ArchiveLha.Extraire, and replays it
 * frame by frame on a PuceAY. The constructor checks the big-endian header, skips the sample
 * blocks and three NUL-terminated text fields to find the register data, then trims silent frames
 * at both ends. Appliquer writes one frame's registers; Registre hides whether the data is stored
 * frame by frame or register by register.
 */
using System;
using System.IO;
using System.Text;

namespace QuizAmstrad.Radio
{
    /// <summary>
    /// Format YM5!/YM6! : une trame entière est appliquée d'un seul bloc à la puce son
    /// virtuelle.
    /// </summary>
    public sealed class MusiqueYm
    {
        public const int HorlogeCpc = 1000000;
        private const int RegistresParTrame = 16;
        /// <summary>
        /// Valeur qui laisse le registre d'enveloppe de la puce inchangé.
        /// </summary>
        private const byte PasDEcriture = 0xFF;

        private readonly byte[] donnees;
        private readonly int debutRegistres;
        private readonly bool entrelace;
        public int Trames { get; private set; }
        public int TramesParSeconde { get; private set; }
        public int DebutAudible { get; private set; }
        public int FinAudible { get; private set; }

        public MusiqueYm(byte[] fichier)
        {
            donnees = ArchiveLha.Extraire(fichier);
            string format = donnees.Length < 34 ? "" : Encoding.ASCII.GetString(donnees, 0, 12);
            if (format != "YM5!LeOnArD!" && format != "YM6!LeOnArD!") throw new InvalidDataException("YM: format");
            Trames = LireInt32(12);
            // Bit 0 of the attributes at offset 16 selects the interleaved layout.
            entrelace = (LireInt32(16) & 1) != 0;
            int echantillons = LireInt16(20);
            int horloge = LireInt32(22);
            TramesParSeconde = LireInt16(26);
            // Only a 1 MHz chip clock is accepted.
            if (horloge != HorlogeCpc) throw new InvalidDataException("YM: clock " + horloge);
            if (TramesParSeconde < 25 || TramesParSeconde > 1000) throw new InvalidDataException("YM: frame rate");
            // Offset 32 holds the size of extra header data, which is skipped.
            int position = 34 + LireInt16(32);
            // Each sample is a 4-byte length followed by its bytes.
            for (int i = 0; i < echantillons; i++)
            {
                int longueur = LireInt32(position);
                if (longueur < 0 || longueur > donnees.Length) throw new InvalidDataException("YM: sample");
                position += 4 + longueur;
            }
            // Three NUL-terminated text fields; a missing terminator is an error.
            for (int i = 0; i < 3; i++)
            {
                int fin = position < donnees.Length ? Array.IndexOf(donnees, (byte)0, position) : -1;
                if (fin < 0) throw new InvalidDataException("YM: text");
                position = fin + 1;
            }
            debutRegistres = position;
            // Needs 16 bytes per frame; the long product avoids int overflow on large frame
            // counts.
            if (Trames <= 0 || Trames * (long)RegistresParTrame > donnees.Length - position) throw new InvalidDataException("YM: truncated");
            ChercherPartieAudible();
        }

        private int LireInt16(int i) { if (i < 0 || i + 2 > donnees.Length) throw new InvalidDataException("YM: header"); return (donnees[i] << 8) | donnees[i + 1]; }
        private int LireInt32(int i) { return (LireInt16(i) << 16) | LireInt16(i + 2); }
        private byte Registre(int trame, int registre)
        {
            // With 100 frames, register 2 of frame 5 is at 205 when interleaved and at 5*16+2 = 82
            // when not.
            int i = entrelace ? registre * Trames + trame : trame * RegistresParTrame + registre;
            return donnees[debutRegistres + i];
        }

        public void Appliquer(int trame, PuceAY puce)
        {
            for (int r = 0; r < PuceAY.NombreRegistres; r++)
            {
                byte v = Registre(trame, r);
                // Every other register is written on every frame.
                if (r != PuceAY.FormeEnveloppe || v != PasDEcriture) puce.Ecrire(r, v);
            }
        }

        /// <summary>
        /// A channel sounds when its volume uses the envelope (bit 4), or when its volume is
        /// non-zero and its tone bit or noise bit (bit canal or canal+3) in register 7 is clear.
        /// </summary>
        private bool EstAudible(int trame)
        {
            int melange = Registre(trame, 7);
            for (int canal = 0; canal < 3; canal++)
            {
                int volume = Registre(trame, 8 + canal) & 0x1F;
                bool bruit = (melange >> canal & 9) != 9;
                if ((volume & 0x10) != 0 || (bruit && volume != 0)) return true;
            }
            return false;
        }

        /// <summary>
        /// A file with no audible frame at all is rejected.
        /// </summary>
        private void ChercherPartieAudible()
        {
            int debut = 0, fin = Trames;
            while (debut < fin && !EstAudible(debut)) debut++;
            while (fin > debut && !EstAudible(fin - 1)) fin--;
            if (debut == fin) throw new InvalidDataException("YM: silent");
            DebutAudible = debut;
            FinAudible = fin;
        }
    }
}
