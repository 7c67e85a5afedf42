// Replaces the xFunc.Maths library: + - * / when an operand is a Matrix or Vector (called by Add, Sub, Mul, Div, UnaryMinus),
// and the conversions between matrix nodes and arrays of numbers. Part 3.
using System;

namespace xFunc.Maths.Expressions.Matrices
{
    internal static class MatrixArithmetic
    {
        /// <summary>op is '+', '-', '*' or '/'; left and right are evaluated values (double, Complex, Matrix or Vector).</summary>
        internal static object Calculate(char op, object left, object right)
        {
            if (op == '+' || op == '-')
            {
                double sign = op == '+' ? 1 : -1;
                if (left is Matrix ma && right is Matrix mb)
                    return ToMatrix(Combine(Values(ma), Values(mb), (a, b) => a + sign * b));
                if (left is Vector va && right is Vector vb)
                    return ToVector(Combine(new[] { Values(va) }, new[] { Values(vb) }, (a, b) => a + sign * b)[0]);
                throw new InvalidOperationException("Only matrices or vectors of the same size can be added or subtracted.");
            }

            if (op == '/' && right is IExpression)
                throw new InvalidOperationException("A matrix or vector cannot be a divisor.");
            if (op == '/')
                return Calculate('*', left, 1 / Calc.Real(right));

            if (left is Matrix m && right is Matrix n)
                return ToMatrix(Multiply(Values(m), Values(n)));
            if (left is Matrix m2 && right is Vector v)
            {
                var column = Multiply(Values(m2), Array.ConvertAll(Values(v), x => new[] { x }));
                return ToVector(Array.ConvertAll(column, row => row[0]));
            }
            if (left is IExpression && right is IExpression)
                throw new InvalidOperationException("These matrix or vector sizes cannot be multiplied.");

            // Matrix or vector times a number, on either side.
            var items = left as IExpression ?? (IExpression)right;
            double k = Calc.Real(left is IExpression ? right : left);
            if (items is Vector vector)
                return ToVector(Array.ConvertAll(Values(vector), x => x * k));
            return ToMatrix(Array.ConvertAll(Values((Matrix)items), row => Array.ConvertAll(row, x => x * k)));
        }

        private static double[][] Combine(double[][] a, double[][] b, Func<double, double, double> f)
        {
            if (a.Length != b.Length || a[0].Length != b[0].Length)
                throw new InvalidOperationException("The sizes differ.");
            var result = new double[a.Length][];
            for (int i = 0; i < a.Length; i++)
            {
                result[i] = new double[a[i].Length];
                for (int j = 0; j < a[i].Length; j++)
                    result[i][j] = f(a[i][j], b[i][j]);
            }
            return result;
        }

        private static double[][] Multiply(double[][] a, double[][] b)
        {
            if (a[0].Length != b.Length)
                throw new InvalidOperationException("The columns of the left matrix must match the rows of the right one.");
            var result = new double[a.Length][];
            for (int i = 0; i < a.Length; i++)
            {
                result[i] = new double[b[0].Length];
                for (int j = 0; j < b[0].Length; j++)
                    for (int k = 0; k < b.Length; k++)
                        result[i][j] += a[i][k] * b[k][j];
            }
            return result;
        }

        /// <summary>The value of a square matrix argument, as rows of numbers.</summary>
        internal static double[][] Square(object value)
        {
            var matrix = value as Matrix;
            if (matrix == null || matrix.ParametersCount != matrix.SizeOfVectors)
                throw new InvalidOperationException("The argument must be a square matrix.");
            return Values(matrix);
        }

        /// <summary>Gauss-Jordan elimination with row pivoting: turns a into the identity, applying the same
        /// row operations to b (same row count), and returns the determinant of a.</summary>
        internal static double Eliminate(double[][] a, double[][] b)
        {
            int n = a.Length;
            double det = 1;
            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                for (int i = col + 1; i < n; i++)
                    if (Math.Abs(a[i][col]) > Math.Abs(a[pivot][col]))
                        pivot = i;
                if (a[pivot][col] == 0)
                    return 0;
                if (pivot != col)
                {
                    (a[pivot], a[col]) = (a[col], a[pivot]);
                    (b[pivot], b[col]) = (b[col], b[pivot]);
                    det = -det;
                }
                double p = a[col][col];
                det *= p;
                for (int j = 0; j < n; j++)
                    a[col][j] /= p;
                for (int j = 0; j < b[col].Length; j++)
                    b[col][j] /= p;
                for (int i = 0; i < n; i++)
                {
                    double f = a[i][col];
                    if (i == col || f == 0)
                        continue;
                    for (int j = 0; j < n; j++)
                        a[i][j] -= f * a[col][j];
                    for (int j = 0; j < b[i].Length; j++)
                        b[i][j] -= f * b[col][j];
                }
            }
            return det;
        }

        /// <summary>The cells of an evaluated matrix (Number cells) as numbers, row by row.</summary>
        internal static double[][] Values(Matrix matrix)
        {
            return Array.ConvertAll(matrix.Arguments, Values);
        }

        internal static double[] Values(Vector vector)
        {
            return Array.ConvertAll(vector.Arguments, cell => Calc.Real(cell.Execute()));
        }

        internal static Matrix ToMatrix(double[][] rows)
        {
            var matrix = new Matrix(rows.Length, rows.Length == 0 ? 0 : rows[0].Length);
            for (int i = 0; i < rows.Length; i++)
                matrix[i] = ToVector(rows[i]);
            return matrix;
        }

        internal static Vector ToVector(double[] cells)
        {
            var vector = new Vector(cells.Length);
            for (int i = 0; i < cells.Length; i++)
                vector[i] = new Number(cells[i]);
            return vector;
        }
    }
}
