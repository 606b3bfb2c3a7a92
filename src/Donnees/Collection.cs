using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;

namespace QuizAmstrad.Donnees
{
    public sealed class Probleme
    {
        // A fault found while checking the archive: it belongs to the archive
        // content, not to the game.
        public Probleme(TypeProbleme type, string detail)
        {
            Type = type;
            Detail = detail;
        }
        public TypeProbleme Type { get; private set; }
        public string Detail { get; private set; }
    }

    public sealed class Collection : IDisposable
    {
        /// <summary>
        /// Name of the embedded manifest resource. It must match the resource name the project
        /// produces for the archive.
        /// </summary>
        private const string NomRessource = "QuizAmstrad.collection.pak";
        private const string NomBase = "database.json";
        private const string DossierImages = "screenshots/";
        // The only schema handled by this version of the game. Any other number
        // means that the data and the game have diverged: better a clear error
        // than a game with wrong – but correctly-shaped – questions.
        private const int VersionGeree = 1;

        private readonly ZipArchive archive;
        private readonly Dictionary<string, ZipArchiveEntry> images;

        public static Collection OuvrirIntegree()
        {
            Stream flux = Assembly.GetExecutingAssembly().GetManifestResourceStream(NomRessource);
            // GetManifestResourceStream returns null when no resource has this name; the name is
            // put in the error so the missing resource is identified.
            if (flux == null) throw new InvalidDataException(NomRessource);
            return new Collection(flux);
        }

        public static Collection OuvrirFichier(string chemin)
        {
            // The archive takes ownership of this stream and closes it when the Collection is
            // disposed.
            return new Collection(File.OpenRead(chemin));
        }

        public Collection(Stream flux)
        {
            // Opened without leaveOpen, so disposing the archive also closes the stream passed in.
            this.archive = new ZipArchive(flux, ZipArchiveMode.Read);
            // Case-insensitive so the "image" field of a game matches an entry whatever its letter
            // case. Two entries that differ only in case keep the last one.
            this.images = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry entrée in archive.Entries)
            {
                // Backslash separators are turned into forward slashes so entries stored with
                // either separator match the prefix. A file in a subfolder keeps its subpath as
                // its key.
                string chemin = entrée.FullName.Replace('\\', '/');
                if (chemin.StartsWith(DossierImages, StringComparison.OrdinalIgnoreCase) && entrée.Name.Length > 0) // pas le dossier seul
                {
                    images[chemin.Substring(DossierImages.Length)] = entrée;
                }
            }
            // The database is checked inside the constructor, so Jeux and Problemes are always set
            // once construction succeeds.
            Verifier(LireBase());
        }

        private FichierBase LireBase()
        {
            // GetEntry matches the exact name, so the file must sit at the archive root with this
            // spelling.
            ZipArchiveEntry entrée = archive.GetEntry(NomBase);
            if (entrée == null) throw new InvalidDataException("database.json: missing");
            using (Stream flux = entrée.Open())
            {
                DataContractJsonSerializer lecteur = new DataContractJsonSerializer(typeof(FichierBase));
                FichierBase base_ = (FichierBase)lecteur.ReadObject(flux);
                // An empty object, or one without "jeux", gives a null array here instead of an
                // empty list.
                if (base_ == null || base_.Jeux == null) throw new InvalidDataException("database.json: empty");
                // A missing "version_schema" reads as 0 and is rejected like any other number.
                if (base_.VersionSchema != VersionGeree)
                {
                    throw new InvalidDataException("database.json: version " + base_.VersionSchema);
                }
                return base_;
            }
        }

        // Keep only the games with a unique id and an image present in the
        // archive. Faults are collected rather than ending up in a question
        // with a wrong answer.
        private void Verifier(FichierBase contenu)
        {
            List<Jeu> valides = new List<Jeu>(contenu.Jeux.Length);
            List<Probleme> problèmes = new List<Probleme>();
            HashSet<string> identifiants = new HashSet<string>();
            HashSet<string> imagesVues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Jeu jeu in contenu.Jeux)
            {
                // Ids are compared case-sensitively, unlike images. The first game with a given id
                // is kept and later ones are dropped; a null entry is reported as "?".
                if (jeu == null || string.IsNullOrEmpty(jeu.Id) || !identifiants.Add(jeu.Id))
                {
                    problèmes.Add(new Probleme(TypeProbleme.Identifiant, jeu == null ? "?" : jeu.Id));
                    continue;
                }
                if (string.IsNullOrEmpty(jeu.Image) || !this.images.ContainsKey(jeu.Image))
                {
                    problèmes.Add(new Probleme(TypeProbleme.ImageManquante, jeu.Id));
                    continue;
                }
                // A shared image is only reported: the game is still kept, since no continue
                // follows.
                if (!imagesVues.Add(jeu.Image))
                {
                    problèmes.Add(new Probleme(TypeProbleme.ImagePartagee, jeu.Image));
                }
                valides.Add(jeu);
            }
            // Images of rejected games were never added to imagesVues, so they are also reported
            // here as having no entry.
            problèmes.AddRange(this.images.Keys.Where(nom => !imagesVues.Contains(nom))
                .Select(nom => new Probleme(TypeProbleme.ImageSansFiche, nom)));
            Jeux = valides.AsReadOnly();
            Problemes = problèmes.AsReadOnly();
        }

        public IList<Jeu> Jeux { get; private set; }
        public IList<Probleme> Problemes { get; private set; }

        // Lecture à la demande de l'image : pas de cache ici.
        public byte[] LireImage(Jeu jeu)
        {
            // Throws KeyNotFoundException for an image that is not in the archive. Games in Jeux
            // always have one. Each call decompresses the entry again.
            using (Stream flux = images[jeu.Image].Open())
            using (MemoryStream tampon = new MemoryStream())
            {
                flux.CopyTo(tampon);
                return tampon.ToArray();
            }
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }

    [System.Runtime.Serialization.DataContract]
    public sealed class Jeu
    {
        [System.Runtime.Serialization.DataMember(Name = "id")]
        public string Id { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "image")]
        public string Image { get; set; }

        // Placeholder for a title or publisher still to be checked: such a
        // value is never considered reliable.
        public const string AVerifier = "À vérifier";

        [System.Runtime.Serialization.DataMember(Name = "titre")]
        public string Titre { get; set; }

        // Nullable: the year may be unknown.
        [System.Runtime.Serialization.DataMember(Name = "annee")]
        public int? Annee { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "editeur")]
        public string Editeur { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "largeur")]
        public int Largeur { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "hauteur")]
        public int Hauteur { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "statut")]
        public string Statut { get; set; }

        // Names of the fields still to be checked ("titre", "editeur"...).
        [System.Runtime.Serialization.DataMember(Name = "champs_a_verifier")]
        public string[] ChampsAVerifier { get; set; }

        // SHA-256 of the image pixels.
        [System.Runtime.Serialization.DataMember(Name = "sha256_pixels")]
        public string EmpreintePixels { get; set; }

        // A value is reliable when present, not the placeholder and not listed
        // among the fields still to be checked.
        public bool TitreFiable { get { return EstFiable(Titre, "titre"); } }

        public bool EditeurFiable { get { return EstFiable(Editeur, "editeur"); } }

        private bool EstFiable(string valeur, string champ)
        {
            return !string.IsNullOrWhiteSpace(valeur)
                && valeur != AVerifier
                && (ChampsAVerifier == null || Array.IndexOf(ChampsAVerifier, champ) < 0);
        }
    }

    [System.Runtime.Serialization.DataContract]
    internal sealed class FichierBase
    {
        [System.Runtime.Serialization.DataMember(Name = "version_schema")]
        public int VersionSchema { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "jeux")]
        public Jeu[] Jeux { get; set; }
    }
}
