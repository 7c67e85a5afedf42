// Replaces the xFunc.Maths library: condition(expression, logic), one piece of a piecewise function.
namespace xFunc.Maths.Expressions
{
    public class Condition : DifferentParametersExpression
    {
        public Condition(IExpression[] arguments, int countOfParams) : base(arguments, countOfParams)
        {
        }

        public IExpression Expression => Arguments[0];

        public IExpression ConditionLogic => Arguments[1];

        internal bool Holds(ExpressionParameters parameters)
        {
            return ConditionLogic.Execute(parameters) is true;
        }

        public override object Execute(ExpressionParameters parameters)
        {
            return Holds(parameters) ? Expression.Execute(parameters) : double.NaN;
        }
    }
}
