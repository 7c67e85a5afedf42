// Replaces the xFunc.Maths library: comparisons (giving bool) and the logical and/or.

namespace xFunc.Maths.Expressions.Programming
{
    public class Equal : BinaryExpression
    {
        public Equal(IExpression left, IExpression right) : base(left, right) { }

        internal override string Sign => "≡";

        internal override int Precedence => Calc.CompareLevel;

        public override object Execute(ExpressionParameters parameters)
        {
            object l = Left.Execute(parameters), r = Right.Execute(parameters);
            return l is bool || r is bool ? Equals(l, r) : Calc.ToComplex(l) == Calc.ToComplex(r);
        }
    }

    public class NotEqual : BinaryExpression
    {
        public NotEqual(IExpression left, IExpression right) : base(left, right) { }

        internal override string Sign => "≠";

        internal override int Precedence => Calc.CompareLevel;

        public override object Execute(ExpressionParameters parameters)
        {
            object l = Left.Execute(parameters), r = Right.Execute(parameters);
            return l is bool || r is bool ? !Equals(l, r) : Calc.ToComplex(l) != Calc.ToComplex(r);
        }
    }

    public class LessThan : BinaryExpression
    {
        public LessThan(IExpression left, IExpression right) : base(left, right) { }

        internal override string Sign => "<";

        internal override int Precedence => Calc.CompareLevel;

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Real(Left.Execute(parameters)) < Calc.Real(Right.Execute(parameters));
        }
    }

    public class LessOrEqual : BinaryExpression
    {
        public LessOrEqual(IExpression left, IExpression right) : base(left, right) { }

        internal override string Sign => "≤";

        internal override int Precedence => Calc.CompareLevel;

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Real(Left.Execute(parameters)) <= Calc.Real(Right.Execute(parameters));
        }
    }

    public class GreaterThan : BinaryExpression
    {
        public GreaterThan(IExpression left, IExpression right) : base(left, right) { }

        internal override string Sign => ">";

        internal override int Precedence => Calc.CompareLevel;

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Real(Left.Execute(parameters)) > Calc.Real(Right.Execute(parameters));
        }
    }

    public class GreaterOrEqual : BinaryExpression
    {
        public GreaterOrEqual(IExpression left, IExpression right) : base(left, right) { }

        internal override string Sign => "≥";

        internal override int Precedence => Calc.CompareLevel;

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Real(Left.Execute(parameters)) >= Calc.Real(Right.Execute(parameters));
        }
    }

    public class And : LogicalAndBitwise.And
    {
        public And(IExpression left, IExpression right) : base(left, right) { }
    }

    public class Or : LogicalAndBitwise.Or
    {
        public Or(IExpression left, IExpression right) : base(left, right) { }
    }
}
