// Replaces the xFunc.Maths library: derivative(expression, variable); executing it gives the simplified symbolic derivative.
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

        /// <summary>An IExpression, which the caller evaluates again; nothing here reads a variable's value.</summary>
        public override object Execute(ExpressionParameters parameters)
        {
            var derivative = new Differentiator(parameters, Variable).Analyze(Expression);
            return (Simplifier ?? new Simplifier()).Analyze(derivative);
        }
    }
}
