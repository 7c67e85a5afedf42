// Replaces the xFunc.Maths library: a matrix literal {{a, b}, {c, d}}, rows of Vectors.
using System.Linq;

namespace xFunc.Maths.Expressions.Matrices
{
    public class Matrix : DifferentParametersExpression
    {
        /// <summary>Creates the rows at once: rows Vectors of columns empty cells.</summary>
        public Matrix(int rows, int columns) : base(Enumerable.Range(0, rows).Select(i => (IExpression)new Vector(columns)).ToArray(), rows)
        {
        }

        public new Vector[] Arguments
        {
            get { return base.Arguments.Cast<Vector>().ToArray(); }
            set { base.Arguments = value; }
        }

        public Vector this[int row]
        {
            get { return (Vector)base.Arguments[row]; }
            set { base.Arguments[row] = value; value.Parent = this; }
        }

        public IExpression this[int row, int column] => this[row][column];

        /// <summary>The number of columns.</summary>
        public int SizeOfVectors => ParametersCount == 0 ? 0 : this[0].ParametersCount;

        public override object Execute(ExpressionParameters parameters)
        {
            var matrix = new Matrix(ParametersCount, SizeOfVectors);
            for (int i = 0; i < ParametersCount; i++)
                matrix[i] = (Vector)this[i].Execute(parameters);
            return matrix;
        }

        public override string ToString()
        {
            return "{" + string.Join(", ", (object[])base.Arguments) + "}";
        }
    }
}
