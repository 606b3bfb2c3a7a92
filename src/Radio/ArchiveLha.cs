/*
 * Unpacks an LHA archive stored with the lh5 method, or returns the bytes unchanged when they do
 * not look like LHA. Extraire checks a level 0 or 1 header, skips any extended headers, then
 * decodes the data range. Decoder reads blocks: a 16-bit symbol count, then three Huffman tables
 * (code lengths, literals/lengths, positions), then the symbols. LireBits feeds bits most
 * significant first, and Huffman.Lire pulls them one at a time. The output is checked against the
 * stored CRC-16.
 */
using System;
using System.IO;

namespace QuizAmstrad.Radio
{
    /// <summary>
    /// Décompression LHA (lh5) : Lempel-Ziv à fenêtre de 8 Ko et codes de Huffman
    /// « dynamiques ».
    /// </summary>
    public sealed class ArchiveLha
    {
        /// <summary>
        /// 256 literal bytes plus 254 match lengths, from 3 to 256.
        /// </summary>
        private const int NbCodes = 510;
        private const int NbLongueurs = 19;
        private const int NbPositions = 14;
        private const int LongueurMax = 16;

        private readonly byte[] source;
        /// <summary>
        /// octet is the next source byte to load; tampon holds the bitsDisponibles loaded but
        /// unread bits.
        /// </summary>
        private int octet;
        private readonly int finSource;
        private int tampon;
        private int bitsDisponibles;

        private ArchiveLha(byte[] source, int debut, int fin)
        {
            this.source = source;
            octet = debut;
            finSource = fin;
        }

        public static byte[] Extraire(byte[] fichier)
        {
            // Files of 24 bytes or less, or without the "-lh?-" method id at bytes 2–6, are
            // returned as is.
            bool estLha = fichier.Length > 24 && fichier[2] == '-' && fichier[3] == 'l'
                && fichier[4] == 'h' && fichier[6] == '-';
            if (!estLha) return fichier;
            // Byte 20 is the header level; only levels 0 and 1 and method 5 are decoded.
            int entete = fichier[20];
            if (fichier[5] != '5' || entete > 1) throw new InvalidDataException(
                "LHA: -lh" + (char)fichier[5] + "- / level " + entete);
            // Little-endian sizes; the output size is capped at 64 MiB before it is allocated.
            int compresse = LireInt32(fichier, 7);
            int taille = LireInt32(fichier, 11);
            // Byte 21 is the name length; the stored CRC-16 follows the name, which starts at byte
            // 22.
            int finEntete = 22 + fichier[21];
            // Byte 0 is the header size, not counting the two leading bytes.
            int debut = fichier[0] + 2;
            if (taille < 0 || taille > 67108864 || compresse < 0 || finEntete + 2 > fichier.Length)
                throw new InvalidDataException("LHA: header");
            int attendu = LireInt16(fichier, finEntete);
            int fin = debut + compresse;
            if (entete == 1)
            {
                // fin was computed before this walk, so the compressed size also covers the
                // extended headers. Each extended header ends with the size of the next one, and 0
                // ends the chain.
                int suite = LireInt16(fichier, debut - 2);
                while (suite != 0) 
                {
                    debut += suite;
                    // Sizes under 3 are rejected, which also makes every step move forward.
                    if (suite < 3 || debut > fichier.Length) throw new InvalidDataException("LHA: extended header");
                    suite = LireInt16(fichier, debut - 2);
                }
            }
            if (debut > fichier.Length || debut > fin) throw new InvalidDataException("LHA: header");
            // The reader is bounded by the file length even if the size field points past it.
            var decompresse = new ArchiveLha(fichier, debut, Math.Min(fin, fichier.Length)).Decoder(taille);
            if (Crc16(decompresse) != attendu) throw new InvalidDataException("LHA: CRC");
            return decompresse;
        }

        private static int LireInt16(byte[] b, int i)
        {
            if (i < 0 || i + 2 > b.Length) throw new InvalidDataException("LHA: header");
            return b[i] | (b[i + 1] << 8);
        }

        private static int LireInt32(byte[] b, int i) { return LireInt16(b, i) | (LireInt16(b, i + 2) << 16); }

        /// <summary>
        /// CRC-16 with the reflected polynomial 0xA001 and start value 0, processed bit by bit; an
        /// empty array gives 0.
        /// </summary>
        private static int Crc16(byte[] donnees)
        {
            int crc = 0;
            foreach (byte o in donnees)
            {
                crc ^= o;
                for (int b = 0; b < 8; b++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        private byte[] Decoder(int taille)
        {
            var sortie = new byte[taille];
            int position = 0, blocRestant = 0;
            Huffman codes = null, positions = null;
            while (position < taille) 
            {
                if (blocRestant == 0)
                {
                    // A block announces how many symbols it holds; zero is rejected.
                    blocRestant = LireBits(16);
                    if (blocRestant == 0) throw new InvalidDataException("LHA: empty block");
                    // 3 is the skip point: after the third code length, 2 bits give how many
                    // following lengths stay zero.
                    var longueurs = LireTable(NbLongueurs, 5, 3);
                    codes = LireTableCodes(longueurs);
                    // -1 never matches an index, so the position table has no skip.
                    positions = LireTable(NbPositions, 4, -1);
                }
                blocRestant--;
                int code = codes.Lire(this);
                if (code < 256) 
                {
                    sortie[position++] = (byte)code;
                    continue;
                }
                // Symbol 256 gives length 3, and symbol 509 gives 256.
                int longueur = code - 256 + 3;
                int bits = positions.Lire(this);
                // 0 bits gives distance 1. For 5 bits it is 16 plus 4 extra bits (0–15), plus 1,
                // so 17 to 32.
                int distance = (bits == 0 ? 0 : (1 << (bits - 1)) + LireBits(bits - 1)) + 1;
                // The copy stops at taille, so a match running past the end is cut.
                while (longueur-- > 0 && position < taille)
                {
                    // Bytes before the start of the output read as spaces.
                    sortie[position] = position >= distance ? sortie[position - distance] : (byte)0x20;
                    position++;
                }
            }
            return sortie;
        }

        /// <summary>
        /// tampon is masked after each read, so it never holds more than bitsDisponibles bits, and
        /// 16-bit reads fit in an int.
        /// </summary>
        private int LireBits(int nombre)
        {
            while (bitsDisponibles < nombre)
            {
                // Up to a few zero bytes are supplied past the end, so the last codes can be
                // completed; any further read throws.
                if (octet > finSource + 4)
                    throw new InvalidDataException("LHA: truncated");
                tampon = (tampon << 8) | (octet < finSource ? source[octet] : 0);
                octet++;
                bitsDisponibles += 8;
            }
            bitsDisponibles -= nombre;
            int valeur = (tampon >> bitsDisponibles) & ((1 << nombre) - 1);
            tampon &= (1 << bitsDisponibles) - 1;
            return valeur;
        }

        private Huffman LireTable(int maximum, int bits, int positionSaut)
        {
            int nombre = LireBits(bits);
            // A zero count means a single symbol follows; that table then decodes it without
            // reading any bits.
            if (nombre == 0) return new Huffman(LireBits(bits));
            if (nombre > maximum) throw new InvalidDataException("LHA: table");
            var longueurs = new int[maximum];
            for (int i = 0; i < nombre;)
            {
                int longueur = LireBits(3);
                // Length 7 is extended in unary: each 1 bit adds one, and a 0 ends it. For
                // example, 1110 gives 10.
                if (longueur == 7) while (LireBits(1) == 1) longueur++;
                longueurs[i++] = longueur;
                if (i == positionSaut) i += LireBits(2);
            }
            return new Huffman(longueurs);
        }

        /// <summary>
        /// The literal/length table is coded with the length table. Symbol 0 is one zero, 1 gives 3
        /// to 18 zeros, 2 gives 20 to 531 zeros, and 3 to 18 give lengths 1 to 16.
        /// </summary>
        private Huffman LireTableCodes(Huffman description)
        {
            int nombre = LireBits(9);
            if (nombre == 0) return new Huffman(LireBits(9));
            if (nombre > NbCodes) throw new InvalidDataException("LHA: table");
            var longueurs = new int[NbCodes];
            int i = 0;
            for (; i < nombre;)
            {
                int code = description.Lire(this);
                if (code == 0) i++;
                else if (code == 1) i += LireBits(4) + 3;
                else if (code == 2) i += LireBits(9) + 20;
                else longueurs[i++] = code - 2;
            }
            // A run of zeros can overshoot the table end; that is caught here.
            if (i > NbCodes) throw new InvalidDataException("LHA: table");
            return new Huffman(longueurs);
        }

        /// <summary>
        /// Décodage canonique. Un code de longueur nulle est un code absent, jamais un zéro
        /// littéral.
        /// </summary>
        private sealed class Huffman
        {
            /// <summary>
            /// Symbols sorted by code length, then by value; compte holds how many codes each
            /// length has.
            /// </summary>
            private readonly int[] symboles;
            private readonly int[] compte = new int[17];
            private readonly int unique = -1;

            public Huffman(int symbole) { unique = symbole; }

            public Huffman(int[] longueurs)
            {
                foreach (int l in longueurs)
                {
                    if (l > LongueurMax) throw new InvalidDataException("LHA: code length");
                    compte[l]++;
                }
                // Absent symbols (length 0) are dropped from the counts so they get no code.
                compte[0] = 0;
                var premier = new int[18];
                // premier[l] becomes the index where length-l symbols start, and is then used as a
                // fill cursor.
                for (int l = 1; l <= LongueurMax; l++) premier[l + 1] = premier[l] + compte[l];
                symboles = new int[longueurs.Length];
                for (int symbole = 0; symbole < longueurs.Length; symbole++)
                {
                    if (longueurs[symbole] > 0) symboles[premier[longueurs[symbole]]++] = symbole;
                }
            }

            /// <summary>
            /// Lengths A=1, B=2, C=2 give codes 0, 10 and 11. Bit 1 misses length 1; then index=1,
            /// premier=2, code=2|b; 0 picks B and 1 picks C.
            /// </summary>
            public int Lire(ArchiveLha bits)
            {
                if (unique >= 0) return unique;
                int code = 0, premier = 0, index = 0;
                for (int longueur = 1; longueur <= LongueurMax; longueur++)
                {
                    code |= bits.LireBits(1);
                    if (code - premier < compte[longueur]) return symboles[index + code - premier];
                    index += compte[longueur];
                    premier = (premier + compte[longueur]) << 1;
                    code <<= 1;
                }
                throw new InvalidDataException("LHA: code");
            }
        }
    }
}
