// Replaces the xFunc.Maths library: nderivative(expression, n, variable), the n-th simplified symbolic derivative.
using System;
using xFunc.Maths.Analyzers;

namespace xFunc.Maths.Expressions
{
    public class NDerivative : DifferentParametersExpression
    {
        public NDerivative(IExpression expression, IExpression number, Variable variable)
            : base(new[] { expression, number, variable }, 3)
        {
        }

        public IExpression Expression => Arguments[0];

        public IExpression Number => Arguments[1];

        public Variable Variable => Arguments[2] as Variable;

        /// <summary>An IExpression, which the caller evaluates again; only n is evaluated here.</summary>
        public override object Execute(ExpressionParameters parameters)
        {
            double n = Calc.Real(Number.Execute(parameters));
            if (n < 0 || n != Math.Floor(n))
                throw new ArgumentException("The order of a derivative must be a natural number.");
            var differentiator = new Differentiator(parameters, Variable);
            var simplifier = new Simplifier();
            var result = Expression.Clone();
            for (int i = 0; i < n; i++)
                result = simplifier.Analyze(differentiator.Analyze(result));
            return result;
        }
    }
}
