/*
 * Draws uniformly distributed integers from a cryptographic random generator and shuffles lists
 * with them. Tirer reads four random bytes into a buffer kept on the instance, and Melanger calls
 * Tirer once for each position of the list.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace QuizAmstrad.Moteur
{
    /// <summary>
    /// Tirages et mélanges à partir d'un générateur cryptographique.
    /// </summary>
    public sealed class Melangeur
    {
        private readonly RandomNumberGenerator source = RandomNumberGenerator.Create();
        private readonly byte[] tampon = new byte[4];

        /// <summary>
        /// Tirage par rejet : aucun biais de modulo.
        /// </summary>
        public int Tirer(int maximum)
        {
            if (maximum <= 0)
            {
                throw new System.ArgumentOutOfRangeException("maximum");
            }
            uint n = (uint)maximum;
            // limite is the largest multiple of n that fits. For n = 10 it is 4294967290, so the
            // six highest values are redrawn and every remainder 0–9 stays equally likely.
            uint limite = uint.MaxValue - (uint.MaxValue % n);
            uint valeur;
            do
            {
                source.GetBytes(tampon);
                valeur = System.BitConverter.ToUInt32(tampon, 0);
            } while (valeur >= limite);
            return (int)(valeur % n);
        }

        public void Melanger<T>(IList<T> liste)
        {
            // Fisher–Yates from the end: j ranges over 0..i, so an element may stay in place.
            // Empty and one-element lists make no draws.
            for (int i = liste.Count - 1; i > 0; i--)
            {
                int j = Tirer(i + 1);
                T tmp = liste[i];
                liste[i] = liste[j];
                liste[j] = tmp;
            }
        }
    }
}
