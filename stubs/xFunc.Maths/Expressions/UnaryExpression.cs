// Replaces the xFunc.Maths library: base of the one-argument nodes.
using xFunc.Maths.Analyzers;

namespace xFunc.Maths.Expressions
{
    public abstract class UnaryExpression : IExpression
    {
        private IExpression argument;

        protected UnaryExpression(IExpression argument)
        {
            Argument = argument;
        }

        public IExpression Parent { get; set; }

        public IExpression Argument
        {
            get { return argument; }
            set { argument = value; if (value != null) value.Parent = this; }
        }

        internal virtual string Name => GetType().Name.ToLowerInvariant();

        public object Execute()
        {
            return Execute(new ExpressionParameters());
        }

        public abstract object Execute(ExpressionParameters parameters);

        public IExpression Clone()
        {
            var clone = (UnaryExpression)MemberwiseClone();
            clone.Parent = null;
            clone.Argument = argument?.Clone();
            return clone;
        }

        public TResult Analyze<TResult>(IAnalyzer<TResult> analyzer)
        {
            return analyzer.Analyze(this);
        }

        public override bool Equals(object obj)
        {
            return obj != null && obj.GetType() == GetType() && Equals(argument, ((UnaryExpression)obj).argument);
        }

        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }

        public override string ToString()
        {
            return Name + "(" + argument + ")";
        }
    }
}
