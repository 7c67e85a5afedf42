// Replaces the xFunc.Maths library: condition(expression, logic), one piece of a piecewise function. Evaluation: part 3.
using System;

namespace xFunc.Maths.Expressions
{
    public class Condition : DifferentParametersExpression
    {
        public Condition(IExpression[] arguments, int countOfParams) : base(arguments, countOfParams)
        {
        }

        public IExpression Expression => Arguments[0];

        public IExpression ConditionLogic => Arguments[1];

        public override object Execute(ExpressionParameters parameters)
        {
            throw new NotImplementedException();
        }
    }
}
