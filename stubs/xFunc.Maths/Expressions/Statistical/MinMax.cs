// Replaces the xFunc.Maths library: min, max and average of any number of arguments.
using System.Linq;

namespace xFunc.Maths.Expressions.Statistical
{
    public class Min : DifferentParametersExpression
    {
        public Min(IExpression[] arguments, int countOfParams) : base(arguments, countOfParams) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Arguments.Min(a => Calc.Real(a.Execute(parameters)));
        }
    }

    public class Max : DifferentParametersExpression
    {
        public Max(IExpression[] arguments, int countOfParams) : base(arguments, countOfParams) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Arguments.Max(a => Calc.Real(a.Execute(parameters)));
        }
    }

    public class Avg : DifferentParametersExpression
    {
        public Avg(IExpression[] arguments, int countOfParams) : base(arguments, countOfParams) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Arguments.Average(a => Calc.Real(a.Execute(parameters)));
        }
    }
}
