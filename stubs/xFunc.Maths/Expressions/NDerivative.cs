// Replaces the xFunc.Maths library: nderivative(expression, n, variable), the n-th symbolic derivative. Evaluation: part 2.
using System;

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

        public override object Execute(ExpressionParameters parameters)
        {
            throw new NotImplementedException();
        }
    }
}
