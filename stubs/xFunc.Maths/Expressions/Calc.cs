// Replaces the xFunc.Maths library: shared helpers of evaluation (real/complex values, angle units) and printing.
using System;
using System.Numerics;
using xFunc.Maths.Expressions.LogicalAndBitwise;

namespace xFunc.Maths.Expressions
{
    internal static class Calc
    {
        // Printing levels, lowest binds loosest.
        internal const int OrLevel = 1, AndLevel = 2, CompareLevel = 3, AddLevel = 4, MulLevel = 5, UnaryLevel = 6, PowLevel = 7, Atom = 9;

        internal static int Precedence(IExpression e)
        {
            if (e is BinaryExpression b)
                return b.Precedence;
            if (e is UnaryMinus || e is Not || (e is Number n && n.Value < 0))
                return UnaryLevel;
            return Atom;
        }

        internal static string Wrap(IExpression e, bool wrap)
        {
            return wrap ? "(" + e + ")" : e?.ToString();
        }

        internal static double Real(object value)
        {
            switch (value)
            {
                case double d: return d;
                case Complex c: return c.Imaginary == 0 ? c.Real : double.NaN;
                case bool b: return b ? 1 : 0;
                case IConvertible n when !(value is string): return n.ToDouble(null);
                default: throw new InvalidOperationException("The value is not a number.");
            }
        }

        internal static Complex ToComplex(object value)
        {
            return value is Complex c ? c : new Complex(Real(value), 0);
        }

        /// <summary>Applies a real function, or the complex one when the value is complex.</summary>
        internal static object Unary(object value, Func<double, double> real, Func<Complex, Complex> complex)
        {
            if (value is Complex c && c.Imaginary != 0)
                return complex != null ? (object)complex(c) : double.NaN;
            return real(Real(value));
        }

        internal static double ToRadian(double x, ExpressionParameters parameters)
        {
            switch (parameters?.AngleMeasurement ?? AngleMeasurement.Radian)
            {
                case AngleMeasurement.Deg: return x * Math.PI / 180;
                case AngleMeasurement.Gra: return x * Math.PI / 200;
                default: return x;
            }
        }

        internal static double FromRadian(double x, ExpressionParameters parameters)
        {
            switch (parameters?.AngleMeasurement ?? AngleMeasurement.Radian)
            {
                case AngleMeasurement.Deg: return x * 180 / Math.PI;
                case AngleMeasurement.Gra: return x * 200 / Math.PI;
                default: return x;
            }
        }

        internal static object Trig(object value, ExpressionParameters parameters, Func<double, double> real, Func<Complex, Complex> complex)
        {
            return value is Complex c && c.Imaginary != 0 ? (object)complex(c) : real(ToRadian(Real(value), parameters));
        }

        internal static object Arc(object value, ExpressionParameters parameters, Func<double, double> real, Func<Complex, Complex> complex)
        {
            return value is Complex c && c.Imaginary != 0 ? (object)complex(c) : FromRadian(real(Real(value)), parameters);
        }

        /// <summary>Logic on two booleans, or bitwise on integral numbers (returned as double).</summary>
        internal static object Logic(object left, object right, Func<bool, bool, bool> logic, Func<long, long, long> bitwise)
        {
            if (left is bool a && right is bool b)
                return logic(a, b);
            return (double)bitwise((long)Real(left), (long)Real(right));
        }

        internal static double Factorial(double n)
        {
            if (n < 0 || n != Math.Floor(n))
                return double.NaN;
            double result = 1;
            for (int i = 2; i <= n && !double.IsInfinity(result); i++)
                result *= i;
            return result;
        }

        internal static double Gcd(double a, double b)
        {
            a = Math.Abs(Math.Round(a));
            b = Math.Abs(Math.Round(b));
            while (b != 0)
            {
                double t = a % b;
                a = b;
                b = t;
            }
            return a;
        }
    }
}
