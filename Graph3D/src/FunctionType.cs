/*
 * Numbers the function kinds explicitly from 1 to 11, so the default value 0 matches no member.
 */
namespace Graph3D
{
    public enum FunctionType
    {
        FuncFX = 1,
        FuncFXY = 2,
        Polar = 3,
        Sphere = 4,
        Param2D = 5,
        FuncUV = 6,
        Vector2D = 7,
        Vector3D = 8,
        Implicit2D = 9,
        Implicit3D = 10,
        Contour2D = 11
    }
}
