/*
 * Chooses between Cartesian and trigonometric range modes.
 */
namespace Graph3D
{
    public enum RangeMode
    {
        Cartesian, Trigonometric
    }
}
