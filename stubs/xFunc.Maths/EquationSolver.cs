// Replaces the xFunc.Maths library: numeric roots of an equation (or expression) in one variable over an interval.
using System.Collections.Generic;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Collections;
using xFunc.Maths.Expressions.Programming;

namespace xFunc.Maths
{
    public class EquationSolver
    {
        private readonly IExpression equation;
        private readonly string variable;
        private readonly AngleMeasurement angleMeasurement;

        public EquationSolver(IExpression equation, string variableName, AngleMeasurement angleMeasurement)
        {
            this.equation = equation;
            variable = variableName;
            this.angleMeasurement = angleMeasurement;
        }

        /// <summary>
        /// The points in [from, to] where the two sides of an Equal meet (or where the expression is 0):
        /// X is the root, Y the common value. The interval is sampled in 1000 * n steps; each sign
        /// change of left - right is narrowed by bisection, and poles (a sign change through infinity) are dropped.
        /// </summary>
        public Point[] Solve(double from, double to, int n)
        {
            var equal = equation as Equal;
            IExpression left = equal?.Left ?? equation, right = equal?.Right;
            var parameter = new Parameter(variable, from);
            var parameters = new ExpressionParameters(angleMeasurement);
            parameters.Variables.Add(parameter);

            double Side(IExpression side, double x)
            {
                parameter.Value = x;
                return side == null ? 0 : Calc.Real(side.Execute(parameters));
            }
            double F(double x) => Side(left, x) - Side(right, x);

            var points = new List<Point>();
            int steps = 1000 * System.Math.Max(n, 1);
            double step = (to - from) / steps, x0 = from, f0 = F(from);
            for (int i = 1; i <= steps; i++)
            {
                double x1 = from + i * step, f1 = F(x1);
                if (f0 == 0)
                    points.Add(new Point(x0, Side(left, x0)));
                else if (f0 * f1 < 0)
                {
                    double a = x0, b = x1, fa = f0;
                    for (int k = 0; k < 60; k++)
                    {
                        double m = (a + b) / 2, fm = F(m);
                        if (fm == 0 || double.IsNaN(fm)) { a = b = m; break; }
                        if (fa * fm < 0) b = m; else { a = m; fa = fm; }
                    }
                    double root = (a + b) / 2;
                    if (System.Math.Abs(F(root)) <= 1e-6 * (1 + System.Math.Abs(Side(left, root))))
                        points.Add(new Point(root, Side(left, root)));
                }
                x0 = x1;
                f0 = f1;
            }
            return points.ToArray();
        }
    }
}
