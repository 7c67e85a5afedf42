// Replaces the xFunc.Maths library: integral(body, variable, left, right), the definite integral by numeric quadrature.
using xFunc.Maths.Expressions.Collections;
using xFunc.Maths.Expressions.Statistical;

namespace xFunc.Maths.Expressions
{
    public class DefiniteIntegral : DifferentParametersExpression
    {
        private const int Intervals = 1000;

        public DefiniteIntegral(IExpression left, Variable variable, IExpression right, IExpression body)
            : base(new[] { body, variable, left, right }, 4)
        {
        }

        public IExpression Body => Arguments[0];

        public Variable Variable => Arguments[1] as Variable;

        /// <summary>The lower limit.</summary>
        public IExpression Left => Arguments[2];

        /// <summary>The upper limit.</summary>
        public IExpression Right => Arguments[3];

        internal override string Name => "integral";

        /// <summary>Composite Simpson rule over 1000 intervals.</summary>
        public override object Execute(ExpressionParameters parameters)
        {
            double a = Calc.Real(Left.Execute(parameters)), b = Calc.Real(Right.Execute(parameters));
            var variable = new Parameter(Arguments[1].ToString(), a);
            var bound = Sum.Bind(parameters, variable);
            double h = (b - a) / Intervals, total = 0;
            for (int i = 0; i <= Intervals; i++)
            {
                variable.Value = a + i * h;
                double weight = i == 0 || i == Intervals ? 1 : i % 2 == 1 ? 4 : 2;
                total += weight * Calc.Real(Body.Execute(bound));
            }
            return total * h / 3;
        }
    }
}
