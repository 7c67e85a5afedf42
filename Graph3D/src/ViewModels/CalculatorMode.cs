/*
 * Lists the plain calculator mode followed by the various plotting modes.
 */
namespace Graph3D.ViewModels
{
    public enum CalculatorMode
    {
        Calculator,
        Cart2D, Cart3D,
        Polar,
        Sphere,
        Param2D,
        Param3D,
        Vector2D, Vector3D,
        Implicit2D, Implicit3D,
        Contour2D
    }
}
