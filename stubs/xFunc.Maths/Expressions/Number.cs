// Replaces the xFunc.Maths library: a number literal.
using System.Globalization;
using xFunc.Maths.Analyzers;

namespace xFunc.Maths.Expressions
{
    public class Number : IExpression
    {
        public Number(double value)
        {
            Value = value;
        }

        public IExpression Parent { get; set; }

        public double Value { get; set; }

        public object Execute()
        {
            return Value;
        }

        public object Execute(ExpressionParameters parameters)
        {
            return Value;
        }

        public IExpression Clone()
        {
            return new Number(Value);
        }

        public TResult Analyze<TResult>(IAnalyzer<TResult> analyzer)
        {
            return analyzer.Analyze(this);
        }

        public override bool Equals(object obj)
        {
            return obj is Number n && n.GetType() == GetType() && n.Value.Equals(Value);
        }

        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
