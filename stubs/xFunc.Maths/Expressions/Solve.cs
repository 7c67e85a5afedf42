// Replaces the xFunc.Maths library: solve(expression, variable), the real roots as double[]. Evaluation: part 2.
using System;

namespace xFunc.Maths.Expressions
{
    public class Solve : DifferentParametersExpression
    {
        public Solve(IExpression[] arguments, int countOfParams) : base(arguments, countOfParams)
        {
        }

        public IExpression Argument => Arguments[0];

        /// <summary>Typed IExpression: the editor keeps a TextExpression here.</summary>
        public IExpression Variable => Arguments[1];

        public override object Execute(ExpressionParameters parameters)
        {
            throw new NotImplementedException();
        }
    }
}
