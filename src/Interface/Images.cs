using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuizAmstrad.Donnees;

namespace QuizAmstrad.Interface
{
    internal static class Images
    {
        // Decodes the whole image into memory; an unreadable image gives null.
        public static BitmapSource Charger(Collection collection, Jeu jeu)
        {
            // Any read or decode failure gives null, except running out of memory, which is
            // rethrown.
            try
            {
                byte[] octets = collection.LireImage(jeu);
                using (MemoryStream flux = new MemoryStream(octets))
                {
                    BitmapSource image = BitmapFrame.Create(flux,
                        BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                        BitmapCacheOption.OnLoad);
                    // Unify the formats (indexed, greyscale, RGB...) and make the image thread-safe.
                    image = new FormatConvertedBitmap(image, PixelFormats.Bgr32, null, 0);
                    image.Freeze();
                    return image;
                }
            }
            catch (Exception erreur)
            {
                if (erreur is OutOfMemoryException) throw;
                return null;
            }
        }

        // Agrandissement pixel-perfect : chaque pixel de la source devient un bloc.
        public static BitmapSource Agrandir(BitmapSource image, int facteur)
        {
            // A factor of 1 or less returns the same instance, unchanged.
            if (facteur <= 1) return image;
            int w = image.PixelWidth;
            int h = image.PixelHeight;
            int w2 = w * facteur;
            int[] source = new int[w * h];
            // Each pixel is copied as one int, a stride of w*4 bytes. This relies on a 32-bit
            // format, such as the Bgr32 that Charger produces.
            image.CopyPixels(source, w * 4, 0);
            int[] dest = new int[w2 * h * facteur];

            int ligne;    // current source row
            int index;    // start in the destination of the current source row
            int colonne;  // current destination column
            int copie;    // current duplicate of the row
            for (ligne = 0; ligne < h; ligne++)
            {
                // Each source row fills facteur destination rows. With w = 2 and facteur 3, w2 = 6
                // and row 1 starts at 1*3*6 = 18.
                index = ligne * facteur * w2;
                for (colonne = 0; colonne < w2; colonne++)
                {
                    // Integer division maps facteur destination columns to one source column:
                    // columns 0, 1 and 2 read source column 0.
                    dest[index + colonne] = source[ligne * w + colonne / facteur];
                }
                for (copie = 1; copie < facteur; copie++)
                {
                    // The row just built is duplicated into the next facteur-1 rows instead of
                    // being recomputed.
                    Array.Copy(dest, index, dest, index + copie * w2, w2);
                }
            }
            // At 96 dpi one pixel is one device-independent unit at 100% scaling.
            BitmapSource resultat = BitmapSource.Create(w2, h * facteur, 96, 96,
                PixelFormats.Bgr32, null, dest, w2 * 4);
            resultat.Freeze();
            return resultat;
        }
    }
}
