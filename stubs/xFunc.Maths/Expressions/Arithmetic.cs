// Replaces the xFunc.Maths library: the arithmetic binary nodes.
using System;
using System.Numerics;
using xFunc.Maths.Expressions.Matrices;

namespace xFunc.Maths.Expressions
{
    public class Add : BinaryExpression
    {
        public Add(IExpression left, IExpression right) : base(left, right) { }

        internal override string Sign => "+";

        internal override int Precedence => Calc.AddLevel;

        public override object Execute(ExpressionParameters parameters)
        {
            object l = Left.Execute(parameters), r = Right.Execute(parameters);
            if (l is double a && r is double b)
                return a + b;
            if (l is IExpression || r is IExpression)
                return MatrixArithmetic.Calculate('+', l, r);
            return Calc.ToComplex(l) + Calc.ToComplex(r);
        }
    }

    public class Sub : BinaryExpression
    {
        public Sub(IExpression left, IExpression right) : base(left, right) { }

        internal override string Sign => "-";

        internal override int Precedence => Calc.AddLevel;

        public override object Execute(ExpressionParameters parameters)
        {
            object l = Left.Execute(parameters), r = Right.Execute(parameters);
            if (l is double a && r is double b)
                return a - b;
            if (l is IExpression || r is IExpression)
                return MatrixArithmetic.Calculate('-', l, r);
            return Calc.ToComplex(l) - Calc.ToComplex(r);
        }
    }

    public class Mul : BinaryExpression
    {
        public Mul(IExpression left, IExpression right) : base(left, right) { }

        internal override string Sign => "*";

        internal override int Precedence => Calc.MulLevel;

        public override object Execute(ExpressionParameters parameters)
        {
            object l = Left.Execute(parameters), r = Right.Execute(parameters);
            if (l is double a && r is double b)
                return a * b;
            if (l is IExpression || r is IExpression)
                return MatrixArithmetic.Calculate('*', l, r);
            return Calc.ToComplex(l) * Calc.ToComplex(r);
        }
    }

    public class Div : BinaryExpression
    {
        public Div(IExpression left, IExpression right) : base(left, right) { }

        internal override string Sign => "/";

        internal override int Precedence => Calc.MulLevel;

        public override object Execute(ExpressionParameters parameters)
        {
            object l = Left.Execute(parameters), r = Right.Execute(parameters);
            if (l is double a && r is double b)
                return a / b;
            if (l is IExpression || r is IExpression)
                return MatrixArithmetic.Calculate('/', l, r);
            return Calc.ToComplex(l) / Calc.ToComplex(r);
        }
    }

    public class Pow : BinaryExpression
    {
        public Pow(IExpression left, IExpression right) : base(left, right) { }

        internal override string Sign => "^";

        internal override int Precedence => Calc.PowLevel;

        public override object Execute(ExpressionParameters parameters)
        {
            object l = Left.Execute(parameters), r = Right.Execute(parameters);
            if (l is Complex || r is Complex)
            {
                Complex b = Calc.ToComplex(l), e = Calc.ToComplex(r);
                if (e.Imaginary != 0 || e.Real != Math.Round(e.Real) || Math.Abs(e.Real) > 64)
                    return Complex.Pow(b, e);
                // Whole powers by multiplication, so i^2 is exactly -1.
                Complex result = Complex.One;
                for (int k = 0; k < Math.Abs(e.Real); k++)
                    result *= b;
                return e.Real < 0 ? 1 / result : result;
            }
            return Math.Pow(Calc.Real(l), Calc.Real(r));
        }
    }

    /// <summary>Left is the radicand, Right the degree.</summary>
    public class Root : BinaryExpression
    {
        public Root(IExpression left, IExpression right) : base(left, right) { }

        public override object Execute(ExpressionParameters parameters)
        {
            object l = Left.Execute(parameters);
            double n = Calc.Real(Right.Execute(parameters));
            if (l is Complex c && c.Imaginary != 0)
                return Complex.Pow(c, 1 / n);
            double a = Calc.Real(l);
            if (a < 0 && Math.Abs(n % 2) == 1)
                return -Math.Pow(-a, 1 / n);
            return Math.Pow(a, 1 / n);
        }
    }

    /// <summary>Left is the base, Right the argument.</summary>
    public class Log : BinaryExpression
    {
        public Log(IExpression left, IExpression right) : base(left, right) { }

        public override object Execute(ExpressionParameters parameters)
        {
            object b = Left.Execute(parameters), x = Right.Execute(parameters);
            if (x is Complex || b is Complex)
                return Complex.Log(Calc.ToComplex(x)) / Complex.Log(Calc.ToComplex(b));
            return Math.Log(Calc.Real(x)) / Math.Log(Calc.Real(b));
        }
    }

    public class Mod : BinaryExpression
    {
        public Mod(IExpression left, IExpression right) : base(left, right) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Real(Left.Execute(parameters)) % Calc.Real(Right.Execute(parameters));
        }
    }

    public class nPr : BinaryExpression
    {
        public nPr(IExpression left, IExpression right) : base(left, right) { }

        internal override string Name => "nPr";

        public override object Execute(ExpressionParameters parameters)
        {
            double n = Calc.Real(Left.Execute(parameters)), r = Calc.Real(Right.Execute(parameters));
            return Calc.Factorial(n) / Calc.Factorial(n - r);
        }
    }

    public class nCr : BinaryExpression
    {
        public nCr(IExpression left, IExpression right) : base(left, right) { }

        internal override string Name => "nCr";

        public override object Execute(ExpressionParameters parameters)
        {
            double n = Calc.Real(Left.Execute(parameters)), r = Calc.Real(Right.Execute(parameters));
            return Math.Round(Calc.Factorial(n) / (Calc.Factorial(r) * Calc.Factorial(n - r)));
        }
    }
}
