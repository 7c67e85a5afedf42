// Replaces the xFunc.Maths library: + - * / when an operand is a Matrix or Vector (called by Add, Sub, Mul, Div, UnaryMinus). Part 3.
using System;

namespace xFunc.Maths.Expressions.Matrices
{
    internal static class MatrixArithmetic
    {
        /// <summary>op is '+', '-', '*' or '/'; left and right are evaluated values (double, Complex, Matrix or Vector).</summary>
        internal static object Calculate(char op, object left, object right)
        {
            throw new NotImplementedException();
        }
    }
}
