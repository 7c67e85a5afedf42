// Replaces the xFunc.Maths library: the angle unit (the app's DEG/RAD/GRA spinner relies on this order).
namespace xFunc.Maths.Expressions
{
    public enum AngleMeasurement
    {
        Deg = 0,
        Rad = 1,
        Radian = 1,
        Gra = 2,
        Gradian = 2
    }
}
