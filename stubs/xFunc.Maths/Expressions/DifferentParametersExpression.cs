// Replaces the xFunc.Maths library: base of the nodes with a list of arguments.
using xFunc.Maths.Analyzers;

namespace xFunc.Maths.Expressions
{
    public abstract class DifferentParametersExpression : IExpression
    {
        private IExpression[] arguments;

        /// <summary>
        /// countOfParams is dropped in this stub, so ParametersCount is always the length of the
        /// arguments array, whereas xFunc keeps the given count as the parameter count.
        /// </summary>
        protected DifferentParametersExpression(IExpression[] arguments, int countOfParams)
        {
            Arguments = arguments;
        }

        public IExpression Parent { get; set; }

        /// <summary>The live array (callers write into it); the setter copies and adopts the given items.</summary>
        public IExpression[] Arguments
        {
            get { return arguments; }
            set
            {
                arguments = new IExpression[value?.Length ?? 0];
                for (int i = 0; i < arguments.Length; i++)
                {
                    arguments[i] = value[i];
                    if (value[i] != null)
                        value[i].Parent = this;
                }
            }
        }

        public int ParametersCount => arguments.Length;

        internal virtual string Name => GetType().Name.ToLowerInvariant();

        public object Execute()
        {
            return Execute(new ExpressionParameters());
        }

        public abstract object Execute(ExpressionParameters parameters);

        public IExpression Clone()
        {
            var clone = (DifferentParametersExpression)MemberwiseClone();
            clone.Parent = null;
            var args = new IExpression[arguments.Length];
            for (int i = 0; i < args.Length; i++)
                args[i] = arguments[i]?.Clone();
            clone.Arguments = args;
            return clone;
        }

        public TResult Analyze<TResult>(IAnalyzer<TResult> analyzer)
        {
            return analyzer.Analyze(this);
        }

        public override bool Equals(object obj)
        {
            var other = obj as DifferentParametersExpression;
            if (other == null || other.GetType() != GetType() || other.arguments.Length != arguments.Length)
                return false;
            for (int i = 0; i < arguments.Length; i++)
                if (!Equals(arguments[i], other.arguments[i]))
                    return false;
            return true;
        }

        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }

        public override string ToString()
        {
            return Name + "(" + string.Join(", ", (object[])arguments) + ")";
        }
    }
}
