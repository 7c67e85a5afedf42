/*
 * Names the three coordinate axes, in the order X, Y, Z.
 */
namespace Graph3D
{
    public enum Axis
    {
        X, Y, Z
    }
}
