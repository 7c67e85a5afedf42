// Replaces the xFunc.Maths library: det(matrix), a double.
using System.Linq;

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
            var a = MatrixArithmetic.Square(Argument.Execute(parameters));
            return MatrixArithmetic.Eliminate(a, a.Select(row => new double[0]).ToArray());
        }
    }
}
