using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuizAmstrad.Interface
{
    // An image drawn pixel by pixel: no smoothing, grows in whole steps where
    // possible, and stays inside a cyan-bordered frame.
    public sealed class ImagePixelArt : FrameworkElement
    {
        // An image keeps whole-number growth as long as it does not end up
        // more than one fifth smaller than the best fractional fit.
        private const double RemplissageMinimal = 0.8;
        /// <summary>
        /// Measured in device pixels. The halo spans 4 pixels around the image and the cyan contour
        /// covers the inner 2 of them.
        /// </summary>
        private const int MargeCadre = 4;

        /// <summary>
        /// Frozen brushes can be shared by every instance and are cheaper to render.
        /// </summary>
        private static readonly Brush Contour = Geler(
            new SolidColorBrush(Color.FromRgb(55, 230, 255)));
        private static readonly Brush Halo = Geler(
            new SolidColorBrush(Color.FromArgb(80, 43, 123, 255)));

        private BitmapSource source;
        private BitmapSource agrandie;
        private int facteurAgrandie;

        private static Brush Geler(Brush pinceau)
        {
            pinceau.Freeze();
            return pinceau;
        }

        public BitmapSource Source
        {
            get { return source; }
            // Drops the cached enlargement, which belongs to the previous image.
            set { source = value; agrandie = null; InvalidateVisual(); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Work in device pixels, so that the growth stays whole wherever
            // the window is not at 100% scaling.
            double ppp = VisualTreeHelper.GetDpi(this).DpiScaleX;
            if (source == null)
            {
                FormattedText texte = new FormattedText(Langue.Texte("Commun.ImageIllisible"),
                    System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Consolas"), 24, Contour, ppp);
                dc.DrawText(texte, new Point(
                    (ActualWidth - texte.Width) / 2, (ActualHeight - texte.Height) / 2));
                return;
            }

            int sw = source.PixelWidth;
            int sh = source.PixelHeight;
            double aireL = Math.Floor(ActualWidth * ppp);
            double aireH = Math.Floor(ActualHeight * ppp);
            // For example, a 644×404 area and a 320×200 image give (644-8)/320 = 1.9875 and
            // (404-8)/200 = 1.98, so the factor is 1.98.
            double brut = Math.Min((aireL - MargeCadre * 2) / sw, (aireH - MargeCadre * 2) / sh);
            // Zero or less when the area is no larger than the frame: nothing is drawn.
            if (brut <= 0) return;

            double entier = Math.Floor(brut);
            // With 1.98, the whole factor 1 is below 1.98 × 0.8 = 1.584, so the fractional factor
            // is used. With 2.4, the whole factor 2 is at least 1.92 and is kept. Below 1, floor
            // gives 0 and the image shrinks fractionally.
            bool agrandissementEntier = entier >= 1 && entier >= brut * RemplissageMinimal;
            double facteur = agrandissementEntier ? entier : brut;

            BitmapSource aDessiner = source;
            if (!agrandissementEntier && brut > 1)
            {
                // With 1.98 the image is enlarged ×2 on the processor, then drawn at 1.98. It is
                // rebuilt only when that whole factor changes.
                int facteurAgrandi = (int)Math.Ceiling(brut);
                if (agrandie == null || facteurAgrandie != facteurAgrandi)
                {
                    agrandie = Images.Agrandir(source, facteurAgrandi);
                    facteurAgrandie = facteurAgrandi;
                }
                aDessiner = agrandie;
            }
            // Nearest neighbour for whole factors, high quality for fractional
            // ones: the pre-enlarged texture is scaled down on the graphics card,
            // and nearest neighbour would give the pixels uneven sizes.
            RenderOptions.SetBitmapScalingMode(this,
                agrandissementEntier ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);

            double largeur = Math.Round(sw * facteur);
            double hauteur = Math.Round(sh * facteur);
            // Floor keeps the frame on whole device pixels.
            double x = Math.Floor((aireL - largeur) / 2);
            double y = Math.Floor((aireH - hauteur) / 2);
            Func<double, Rect> rect = marge => new Rect(
                (x - marge) / ppp, (y - marge) / ppp, (largeur + marge * 2) / ppp, (hauteur + marge * 2) / ppp);
            // Drawing order matters: each shape covers the centre of the previous one, which
            // leaves a halo ring, then a contour ring, then the image.
            dc.DrawRectangle(Halo, null, rect(MargeCadre));
            dc.DrawRectangle(Contour, null, rect(2));
            dc.DrawImage(aDessiner, rect(0));
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo info)
        {
            base.OnRenderSizeChanged(info);
            // The drawing depends on ActualWidth and ActualHeight, so it is redone on every size
            // change.
            InvalidateVisual();
        }

        protected override void OnDpiChanged(DpiScale ancien, DpiScale nouveau)
        {
            base.OnDpiChanged(ancien, nouveau);
            // A new DPI changes ppp and therefore the whole layout in device pixels.
            InvalidateVisual();
        }
    }
}
