// Replaces the xFunc.Maths library: inverse(matrix). Evaluation: part 3.
using System;

namespace xFunc.Maths.Expressions.Matrices
{
    public class Inverse : UnaryExpression
    {
        public Inverse(IExpression argument) : base(argument)
        {
        }

        public override object Execute(ExpressionParameters parameters)
        {
            throw new NotImplementedException();
        }
    }
}
