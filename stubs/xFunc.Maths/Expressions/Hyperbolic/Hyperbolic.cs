// Replaces the xFunc.Maths library: the hyperbolic functions and their inverses.
using System;
using System.Numerics;

namespace xFunc.Maths.Expressions.Hyperbolic
{
    public class Sinh : UnaryExpression
    {
        public Sinh(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => Math.Sinh(x), c => Complex.Sinh(c));
        }
    }

    public class Cosh : UnaryExpression
    {
        public Cosh(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => Math.Cosh(x), c => Complex.Cosh(c));
        }
    }

    public class Tanh : UnaryExpression
    {
        public Tanh(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => Math.Tanh(x), c => Complex.Tanh(c));
        }
    }

    public class Coth : UnaryExpression
    {
        public Coth(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => 1 / Math.Tanh(x), c => 1 / Complex.Tanh(c));
        }
    }

    public class Sech : UnaryExpression
    {
        public Sech(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => 1 / Math.Cosh(x), c => 1 / Complex.Cosh(c));
        }
    }

    public class Csch : UnaryExpression
    {
        public Csch(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => 1 / Math.Sinh(x), c => 1 / Complex.Sinh(c));
        }
    }

    public class Arsinh : UnaryExpression
    {
        public Arsinh(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => Math.Asinh(x), null);
        }
    }

    public class Arcosh : UnaryExpression
    {
        public Arcosh(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => Math.Acosh(x), null);
        }
    }

    public class Artanh : UnaryExpression
    {
        public Artanh(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => Math.Atanh(x), null);
        }
    }

    public class Arcoth : UnaryExpression
    {
        public Arcoth(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => Math.Atanh(1 / x), null);
        }
    }

    public class Arsech : UnaryExpression
    {
        public Arsech(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => Math.Acosh(1 / x), null);
        }
    }

    public class Arcsch : UnaryExpression
    {
        public Arcsch(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Unary(Argument.Execute(parameters), x => Math.Asinh(1 / x), null);
        }
    }
}
