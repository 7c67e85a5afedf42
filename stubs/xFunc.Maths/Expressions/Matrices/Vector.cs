// Replaces the xFunc.Maths library: a vector literal {a, b, ...}.
using System;

namespace xFunc.Maths.Expressions.Matrices
{
    public class Vector : DifferentParametersExpression
    {
        public Vector(int size) : base(new IExpression[size], size)
        {
        }

        public IExpression this[int index]
        {
            get { return Arguments[index]; }
            set { Arguments[index] = value; if (value != null) value.Parent = this; }
        }

        public override object Execute(ExpressionParameters parameters)
        {
            return MatrixArithmetic.ToVector(Array.ConvertAll(Arguments, cell => Calc.Real(cell.Execute(parameters))));
        }

        public override string ToString()
        {
            return "{" + string.Join(", ", (object[])Arguments) + "}";
        }
    }
}
