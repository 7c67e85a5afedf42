// Replaces the xFunc.Maths library: base of the two-operand nodes.
using xFunc.Maths.Analyzers;

namespace xFunc.Maths.Expressions
{
    public abstract class BinaryExpression : IExpression
    {
        private IExpression left;
        private IExpression right;

        protected BinaryExpression(IExpression left, IExpression right)
        {
            Left = left;
            Right = right;
        }

        public IExpression Parent { get; set; }

        public IExpression Left
        {
            get { return left; }
            set { left = value; if (value != null) value.Parent = this; }
        }

        public IExpression Right
        {
            get { return right; }
            set { right = value; if (value != null) value.Parent = this; }
        }

        /// <summary>Infix operator text; null prints the node as name(left, right).</summary>
        internal virtual string Sign => null;

        internal virtual int Precedence => Calc.Atom;

        internal virtual string Name => GetType().Name.ToLowerInvariant();

        public object Execute()
        {
            return Execute(new ExpressionParameters());
        }

        public abstract object Execute(ExpressionParameters parameters);

        public IExpression Clone()
        {
            var clone = (BinaryExpression)MemberwiseClone();
            clone.Parent = null;
            clone.Left = left?.Clone();
            clone.Right = right?.Clone();
            return clone;
        }

        public TResult Analyze<TResult>(IAnalyzer<TResult> analyzer)
        {
            return analyzer.Analyze(this);
        }

        public override bool Equals(object obj)
        {
            return obj != null && obj.GetType() == GetType() && Equals(left, ((BinaryExpression)obj).left) && Equals(right, ((BinaryExpression)obj).right);
        }

        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }

        public override string ToString()
        {
            if (Sign == null)
                return Name + "(" + left + ", " + right + ")";

            // Left-associative: a right operand of the same level keeps its parentheses; Pow is the reverse.
            bool pow = this is Pow;
            int lp = Calc.Precedence(left), rp = Calc.Precedence(right);
            return Calc.Wrap(left, pow ? lp <= Precedence : lp < Precedence) + Sign + Calc.Wrap(right, pow ? rp < Precedence : rp <= Precedence);
        }
    }
}
