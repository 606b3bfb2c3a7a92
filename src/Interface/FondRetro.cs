using System;
using System.Windows;
using System.Windows.Media;

namespace QuizAmstrad.Interface
{
    // A night-blue sky with a few coarse pixels for stars, and a grid for the
    // ground. Drawn with code rather than with bitmaps.
    public sealed class FondRetro : FrameworkElement
    {
        private bool grille = true;

        public bool Grille
        {
            get { return grille; }
            set { grille = value; InvalidateVisual(); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth;
            double height = ActualHeight;
            // Zero before the first layout; nothing to draw yet.
            if (width <= 0 || height <= 0) return;

            // Vertical gradient, darkest at the top.
            LinearGradientBrush ciel = new LinearGradientBrush(
                Color.FromRgb(2, 3, 12), Color.FromRgb(9, 21, 66), 90);
            dc.DrawRectangle(ciel, null, new Rect(0, 0, width, height));

            // Fixed seed: the stars are the same at every redraw.
            Random random = new Random(6128);
            // Same seed and draw order give the same stars; positions scale with the size.
            for (int i = 0; i < 90; i++)
            {
                // Floor keeps each star on a whole pixel, as a sharp square.
                double x = Math.Floor(random.NextDouble() * width);
                double y = Math.Floor(random.NextDouble() * height);
                byte alpha = (byte)random.Next(40, 130);
                int taille = random.Next(1, 3); // 1 ou 2 px
                dc.DrawRectangle(
                    new SolidColorBrush(Color.FromArgb(alpha, 143, 216, 255)),
                    null, new Rect(x, y, taille, taille));
            }

            if (grille) DessinerGrille(dc, width, height);
        }

        // The Tron grid: lines flow towards the viewer and converge
        // towards the horizon.
        private static void DessinerGrille(DrawingContext dc, double w, double h)
        {
            double horizontale = h * 0.8;

            LinearGradientBrush sol = new LinearGradientBrush(
                Color.FromArgb(96, 18, 92, 255), Color.FromArgb(16, 18, 92, 255), 90);
            dc.DrawRectangle(sol, null, new Rect(0, horizontale, w, h - horizontale));

            Pen trait = new Pen(new SolidColorBrush(Color.FromArgb(88, 47, 168, 255)), 1);
            // Fan lines end far past both edges; the clip keeps them inside the ground band.
            dc.PushClip(new RectangleGeometry(new Rect(0, horizontale, w, h - horizontale)));
            for (int i = -16; i <= 16; i++)
            {
                // Top ends are w/24 apart, bottom ends w/5: for w = 1200, i = 1 runs from x 650 to
                // 840.
                dc.DrawLine(trait, new Point(w / 2 + i * w / 24, horizontale),
                    new Point(w / 2 + i * w / 5, h));
            }
            for (int k = 0; k < 9; k++)
            {
                // Squared so rows bunch at the horizon: h = 600 gives y 480, 481.9, then 510 at k
                // = 4, then 600.
                double y = horizontale + (h - horizontale) * Math.Pow(k / 8.0, 2);
                dc.DrawLine(trait, new Point(0, y), new Point(w, y));
            }
            dc.Pop();
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(160, 55, 230, 255)),
                null, new Rect(0, horizontale, w, 2));
        }
    }
}
