// Replaces the xFunc.Maths library: transpose(matrix). Evaluation: part 3.
using System;

namespace xFunc.Maths.Expressions.Matrices
{
    public class Transpose : UnaryExpression
    {
        public Transpose(IExpression argument) : base(argument)
        {
        }

        public override object Execute(ExpressionParameters parameters)
        {
            throw new NotImplementedException();
        }
    }
}
