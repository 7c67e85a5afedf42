// Replaces the xFunc.Maths library: symbolic differentiation. Part 2.
using System;
using xFunc.Maths.Expressions;

namespace xFunc.Maths.Analyzers
{
    public class Differentiator : IAnalyzer<IExpression>
    {
        public Differentiator()
        {
        }

        public Differentiator(ExpressionParameters parameters, Variable variable)
        {
            Parameters = parameters;
            Variable = variable;
        }

        public ExpressionParameters Parameters { get; set; }

        public Variable Variable { get; set; }

        public DerivationStep RootStep { get; }

        public IExpression Analyze(IExpression expression)
        {
            throw new NotImplementedException();
        }
    }
}
