using System.Windows;
using System.Windows.Media;

namespace QuizAmstrad.Interface
{
    /// <summary>
    /// Calcul de l'échelle contrainte de l'interface.
    /// </summary>
    /// <remarks>
    /// <para>
    /// L'interface est conçue une fois pour toutes sur une surface de travail de 1280 × 880. Elle
    /// occupe ensuite un rectangle proportionnel centré, jamais déformé : une fenêtre plus large
    /// que ce format laisse donc des bandes noires des deux côtés, une fenêtre plus haute en
    /// laisse en haut et en bas.
    /// </para>
    /// <para>
    /// C'est intentionnel : l'apparence CPC de cette interface repose sur de grands blocs de pixels
    /// dessinés à une échelle forte. Remplir une grande fenêtre en ajustant seulement la largeur
    /// agrandirait trop ces blocs, étirerait les réponses jusqu'à des cases démesurément longues
    /// et pousserait les figures carrées hors de l'écran.
    /// </para>
    /// </remarks>
    internal static class Echelle
    {
        /// <summary>Dimensions de conception de l'interface.</summary>
        private const double LargeurReference = 1280;
        private const double HauteurReference = 880;

        /// <summary>Transformation appliquée au contenu intérieur de la fenêtre.</summary>
        public static ScaleTransform Calculer(double largeur, double hauteur)
        {
            // Aux proportions prévues l'échelle est 1 ; une fenêtre trop petite réduit
            // l'interface jusqu'à 0,6, au-delà elle l'agrandit jusqu'à quatre fois.
            double facteur = System.Math.Min(largeur / LargeurReference, hauteur / HauteurReference);
            // The smaller ratio wins, so the interface always fits both dimensions. For 1920 ×
            // 1080, min(1.5, 1.227) gives 1.227. For 640 × 480, min(0.5, 0.545) gives 0.5, which
            // is raised to 0.6, so the interface overflows such a window.
            facteur = System.Math.Max(0.6, System.Math.Min(4.0, facteur));
            var transformation = new ScaleTransform(facteur, facteur);
            // Freezing makes the transform immutable, so one instance can be shared by every panel
            // it is assigned to.
            transformation.Freeze();
            return transformation;
        }
    }
}
