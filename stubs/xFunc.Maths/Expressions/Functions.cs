// Replaces the xFunc.Maths library: the elementary one-argument functions, unary minus, factorial and degrees.
using System;
using System.Numerics;

namespace xFunc.Maths.Expressions
{
    public class Abs : UnaryExpression
    {
        public Abs(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            var v = Argument.Execute(parameters);
            return v is Complex c ? Complex.Abs(c) : Math.Abs(Calc.Real(v));
        }
    }

    public class Exp : UnaryExpression
    {
        public Exp(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => Math.Exp(x), c => Complex.Exp(c));
        }
    }

    public class Ln : UnaryExpression
    {
        public Ln(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => Math.Log(x), c => Complex.Log(c));
        }
    }

    public class Lg : UnaryExpression
    {
        public Lg(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => Math.Log10(x), c => Complex.Log10(c));
        }
    }

    public class Lb : UnaryExpression
    {
        public Lb(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => Math.Log2(x), c => Complex.Log(c, 2));
        }
    }

    public class Sqrt : UnaryExpression
    {
        public Sqrt(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            // A real negative argument has the complex root i·√|x|; Real is NaN for a complex one.
            var v = Argument.Execute(parameters);
            double real = Calc.Real(v);
            return real < 0 ? new Complex(0, Math.Sqrt(-real)) : Calc.Unary(v, x => Math.Sqrt(x), c => Complex.Sqrt(c));
        }
    }

    public class Floor : UnaryExpression
    {
        public Floor(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => Math.Floor(x), null);
        }
    }

    public class Ceil : UnaryExpression
    {
        public Ceil(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => Math.Ceiling(x), null);
        }
    }

    /// <summary>round(x): to the nearest integer.</summary>
    public class RoundUnary : UnaryExpression
    {
        public RoundUnary(IExpression argument) : base(argument) { }

        internal override string Name => "round";

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => Math.Round(x, MidpointRounding.AwayFromZero), null);
        }
    }

    public class Sign : UnaryExpression
    {
        public Sign(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => double.IsNaN(x) ? x : Math.Sign(x), null);
        }
    }

    public class Fract : UnaryExpression
    {
        public Fract(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => x - Math.Truncate(x), null);
        }
    }

    public class UnaryMinus : UnaryExpression
    {
        public UnaryMinus(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            var v = Argument.Execute(parameters);
            if (v is double d)
                return -d;
            if (v is IExpression)
                return Matrices.MatrixArithmetic.Calculate('*', -1.0, v);
            return -Calc.ToComplex(v);
        }

        public override string ToString()
        {
            return "-" + Calc.Wrap(Argument, Calc.Precedence(Argument) < Calc.UnaryLevel);
        }
    }

    /// <summary>Postfix n!.</summary>
    public class Fact : UnaryExpression
    {
        public Fact(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Factorial(Calc.Real(Argument.Execute(parameters)));
        }

        public override string ToString()
        {
            return Calc.Wrap(Argument, Calc.Precedence(Argument) < Calc.Atom) + "!";
        }
    }

    /// <summary>Postfix x°: x degrees in the current angle unit.</summary>
    public class Deg : UnaryExpression
    {
        public Deg(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.FromRadian(Calc.Real(Argument.Execute(parameters)) * Math.PI / 180, parameters);
        }
    }
}
