// Replaces the xFunc.Maths library: transpose(matrix).
using System;
using System.Linq;

namespace xFunc.Maths.Expressions.Matrices
{
    public class Transpose : UnaryExpression
    {
        public Transpose(IExpression argument) : base(argument)
        {
        }

        public override object Execute(ExpressionParameters parameters)
        {
            var a = MatrixArithmetic.Values(Argument.Execute(parameters) as Matrix ?? throw new InvalidOperationException("The argument must be a matrix."));
            return MatrixArithmetic.ToMatrix(Enumerable.Range(0, a.Length == 0 ? 0 : a[0].Length).Select(j => a.Select(row => row[j]).ToArray()).ToArray());
        }
    }
}
