/*
 * Reads a pack made of an int32 signature, the length of a Deflate-compressed index, that index,
 * then the files stored back to back. The constructor reads each entry's name and size and derives
 * each file's offset by summing the sizes. It rejects the pack if the total does not end exactly
 * at the stream end. Lire then seeks and reads one file; both it and Dispose lock the stream, so
 * concurrent calls on one instance do not mix Position and Read. The stream must support Length
 * and Position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace QuizAmstrad.Radio
{
    /// <summary>
    /// musiques.pak : un index compressé suivi des fichiers .ym mis bout à bout.
    /// </summary>
    public sealed class BibliothequeMusiques : IDisposable
    {
        private const string NomRessource = "QuizAmstrad.musiques.pak";
        private const int Signature = 0x31504D59;
        private readonly Stream flux;
        private readonly List<string> noms = new List<string>();
        private readonly List<long> debuts = new List<long>();
        private readonly List<int> tailles = new List<int>();

        public static BibliothequeMusiques OuvrirIntegree()
        {
            var flux = Assembly.GetExecutingAssembly().GetManifestResourceStream(NomRessource);
            if (flux == null) throw new InvalidDataException(NomRessource);
            return new BibliothequeMusiques(flux);
        }

        public BibliothequeMusiques(Stream flux)
        {
            this.flux = flux;
            var tete = new BinaryReader(flux, Encoding.UTF8);
            if (tete.ReadInt32() != Signature) throw new InvalidDataException("musiques.pak: signature");
            byte[] indexCompresse = tete.ReadBytes(tete.ReadInt32());
            // The first file starts right after the compressed index.
            long position = flux.Position;
            using (var compressee = new DeflateStream(new MemoryStream(indexCompresse), CompressionMode.Decompress))
            using (var index = new BinaryReader(compressee, Encoding.UTF8))
            {
                int nombre = index.ReadInt32();
                for (int i = 0; i < nombre; i++)
                {
                    // BinaryReader strings carry a 7-bit-encoded length prefix and are read as
                    // UTF-8 here.
                    noms.Add(index.ReadString());
                    int taille = index.ReadInt32();
                    debuts.Add(position);
                    tailles.Add(taille);
                    position += taille;
                }
            }
            // Catches any mismatch between the index sizes and the actual data.
            if (position != flux.Length) throw new InvalidDataException("musiques.pak: size");
        }

        public int Nombre { get { return noms.Count; } }
        public string Nom(int index) { return noms[index]; }

        public byte[] Lire(int index)
        {
            lock (flux)
            {
                flux.Position = debuts[index];
                byte[] donnees = new byte[tailles[index]];
                for (int lu = 0; lu < donnees.Length;)
                {
                    // Read may return fewer bytes than asked, so the loop continues; 0 means the
                    // stream ended early.
                    int n = flux.Read(donnees, lu, donnees.Length - lu);
                    if (n == 0) throw new InvalidDataException("musiques.pak: truncated");
                    lu += n;
                }
                return donnees;
            }
        }

        public void Dispose()
        {
            lock (flux)
            {
                flux.Dispose();
            }
        }
    }
}
