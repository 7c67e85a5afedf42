// Replaces the xFunc.Maths library: multicondition(condition(...), ...), a piecewise function.
namespace xFunc.Maths.Expressions
{
    public class MultiCondition : DifferentParametersExpression
    {
        public MultiCondition(Condition[] arguments, int countOfParams) : base(arguments, countOfParams)
        {
        }

        public override object Execute(ExpressionParameters parameters)
        {
            foreach (Condition condition in Arguments)
                if (condition.Holds(parameters))
                    return condition.Expression.Execute(parameters);
            return double.NaN;
        }
    }
}
