// Replaces the xFunc.Maths library: numeric roots of an equation (or expression) in one variable over an interval.
using System;
using xFunc.Maths.Expressions;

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

        public Point[] Solve(double from, double to, int n)
        {
            throw new NotImplementedException();
        }
    }
}
