// Replaces the xFunc.Maths library: inverse(matrix).
using System;
using System.Linq;

namespace xFunc.Maths.Expressions.Matrices
{
    public class Inverse : UnaryExpression
    {
        public Inverse(IExpression argument) : base(argument)
        {
        }

        public override object Execute(ExpressionParameters parameters)
        {
            var a = MatrixArithmetic.Square(Argument.Execute(parameters));
            var b = Enumerable.Range(0, a.Length).Select(i => Enumerable.Range(0, a.Length).Select(j => i == j ? 1.0 : 0).ToArray()).ToArray();
            if (MatrixArithmetic.Eliminate(a, b) == 0)
                throw new InvalidOperationException("The matrix is singular.");
            return MatrixArithmetic.ToMatrix(b);
        }
    }
}
