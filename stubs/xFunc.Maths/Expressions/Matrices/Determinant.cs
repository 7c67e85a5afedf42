// Replaces the xFunc.Maths library: det(matrix), a double. Evaluation: part 3.
using System;

namespace xFunc.Maths.Expressions.Matrices
{
    public class Determinant : UnaryExpression
    {
        public Determinant(IExpression argument) : base(argument)
        {
        }

        internal override string Name => "det";

        public override object Execute(ExpressionParameters parameters)
        {
            throw new NotImplementedException();
        }
    }
}
