// Replaces the xFunc.Maths library: a point found by EquationSolver.
namespace xFunc.Maths
{
    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }
}
