// Replaces the xFunc.Maths library: derivative(expression, variable); executing it gives the symbolic derivative. Evaluation: part 2.
using System;
using xFunc.Maths.Analyzers;

namespace xFunc.Maths.Expressions
{
    public class Derivative : DifferentParametersExpression
    {
        public Derivative(Differentiator differentiator, Simplifier simplifier, IExpression expression, Variable variable)
            : base(new[] { expression, variable }, 2)
        {
            Differentiator = differentiator;
            Simplifier = simplifier;
        }

        public Differentiator Differentiator { get; }

        public Simplifier Simplifier { get; }

        public IExpression Expression => Arguments[0];

        public Variable Variable => Arguments[1] as Variable;

        public override object Execute(ExpressionParameters parameters)
        {
            throw new NotImplementedException();
        }
    }
}
