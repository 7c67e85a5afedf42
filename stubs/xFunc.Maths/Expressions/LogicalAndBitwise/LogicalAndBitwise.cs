// Replaces the xFunc.Maths library: logical and bitwise operators (bool on bool, bitwise on integral numbers).
namespace xFunc.Maths.Expressions.LogicalAndBitwise
{
    public class And : BinaryExpression
    {
        public And(IExpression left, IExpression right) : base(left, right) { }

        internal override string Sign => "&";

        internal override int Precedence => Calc.AndLevel;

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Logic(Left.Execute(parameters), Right.Execute(parameters), (a, b) => a && b, (a, b) => a & b);
        }
    }

    public class Or : BinaryExpression
    {
        public Or(IExpression left, IExpression right) : base(left, right) { }

        internal override string Sign => "|";

        internal override int Precedence => Calc.OrLevel;

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Logic(Left.Execute(parameters), Right.Execute(parameters), (a, b) => a || b, (a, b) => a | b);
        }
    }

    public class XOr : BinaryExpression
    {
        public XOr(IExpression left, IExpression right) : base(left, right) { }

        internal override string Sign => "⊕";

        internal override int Precedence => Calc.OrLevel;

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Logic(Left.Execute(parameters), Right.Execute(parameters), (a, b) => a ^ b, (a, b) => a ^ b);
        }
    }

    public class NAnd : BinaryExpression
    {
        public NAnd(IExpression left, IExpression right) : base(left, right) { }

        internal override string Sign => "⊼";

        internal override int Precedence => Calc.AndLevel;

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Logic(Left.Execute(parameters), Right.Execute(parameters), (a, b) => !(a && b), (a, b) => ~(a & b));
        }
    }

    public class NOr : BinaryExpression
    {
        public NOr(IExpression left, IExpression right) : base(left, right) { }

        internal override string Sign => "⊽";

        internal override int Precedence => Calc.OrLevel;

        public override object Execute(ExpressionParameters parameters)
        {
            return Calc.Logic(Left.Execute(parameters), Right.Execute(parameters), (a, b) => !(a || b), (a, b) => ~(a | b));
        }
    }

    public class Not : UnaryExpression
    {
        public Not(IExpression argument) : base(argument) { }

        public override object Execute(ExpressionParameters parameters)
        {
            var v = Argument.Execute(parameters);
            return v is bool b ? !b : (object)(double)~(long)Calc.Real(v);
        }

        public override string ToString()
        {
            return "~" + Calc.Wrap(Argument, Calc.Precedence(Argument) < Calc.UnaryLevel);
        }
    }
}
