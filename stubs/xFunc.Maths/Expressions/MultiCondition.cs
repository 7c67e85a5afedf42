// Replaces the xFunc.Maths library: multicondition(condition(...), ...), a piecewise function. Evaluation: part 3.
using System;

namespace xFunc.Maths.Expressions
{
    public class MultiCondition : DifferentParametersExpression
    {
        public MultiCondition(Condition[] arguments, int countOfParams) : base(arguments, countOfParams)
        {
        }

        public override object Execute(ExpressionParameters parameters)
        {
            throw new NotImplementedException();
        }
    }
}
