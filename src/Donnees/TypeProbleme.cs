/*
 * Defines four problem kinds with explicit, fixed values from zero to three.
 */
namespace QuizAmstrad.Donnees
{
    public enum TypeProbleme
    {
        Identifiant = 0,
        ImageManquante = 1,
        ImagePartagee = 2,
        ImageSansFiche = 3,
    }
}
