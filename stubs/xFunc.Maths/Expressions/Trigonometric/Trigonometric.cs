// Replaces the xFunc.Maths library: the trigonometric functions (argument, or result, in the angle unit of the parameters).
using System;
using System.Numerics;

namespace xFunc.Maths.Expressions.Trigonometric
{
    public class Sin : UnaryExpression
    {
        public Sin(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Trig(Argument.Execute(parameters), parameters, x => Math.Sin(x), c => Complex.Sin(c));
        }
    }

    public class Cos : UnaryExpression
    {
        public Cos(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Trig(Argument.Execute(parameters), parameters, x => Math.Cos(x), c => Complex.Cos(c));
        }
    }

    public class Tan : UnaryExpression
    {
        public Tan(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Trig(Argument.Execute(parameters), parameters, x => Math.Tan(x), c => Complex.Tan(c));
        }
    }

    public class Cot : UnaryExpression
    {
        public Cot(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Trig(Argument.Execute(parameters), parameters, x => 1 / Math.Tan(x), c => 1 / Complex.Tan(c));
        }
    }

    public class Sec : UnaryExpression
    {
        public Sec(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Trig(Argument.Execute(parameters), parameters, x => 1 / Math.Cos(x), c => 1 / Complex.Cos(c));
        }
    }

    public class Csc : UnaryExpression
    {
        public Csc(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Trig(Argument.Execute(parameters), parameters, x => 1 / Math.Sin(x), c => 1 / Complex.Sin(c));
        }
    }

    public class Arcsin : UnaryExpression
    {
        public Arcsin(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Arc(Argument.Execute(parameters), parameters, x => Math.Asin(x), c => Complex.Asin(c));
        }
    }

    public class Arccos : UnaryExpression
    {
        public Arccos(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Arc(Argument.Execute(parameters), parameters, x => Math.Acos(x), c => Complex.Acos(c));
        }
    }

    public class Arctan : UnaryExpression
    {
        public Arctan(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Arc(Argument.Execute(parameters), parameters, x => Math.Atan(x), c => Complex.Atan(c));
        }
    }

    public class Arccot : UnaryExpression
    {
        public Arccot(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Arc(Argument.Execute(parameters), parameters, x => Math.Atan(1 / x), c => Complex.Atan(1 / c));
        }
    }

    public class Arcsec : UnaryExpression
    {
        public Arcsec(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Arc(Argument.Execute(parameters), parameters, x => Math.Acos(1 / x), c => Complex.Acos(1 / c));
        }
    }

    public class Arccsc : UnaryExpression
    {
        public Arccsc(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Arc(Argument.Execute(parameters), parameters, x => Math.Asin(1 / x), c => Complex.Asin(1 / c));
        }
    }
}
