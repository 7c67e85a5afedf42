/*
 * Chooses whether numbers are shown as decimals or fractions.
 */
namespace Graph3D.ViewModels
{
    public enum OutputFormat
    {
        Decimal, Fraction
    }
}
