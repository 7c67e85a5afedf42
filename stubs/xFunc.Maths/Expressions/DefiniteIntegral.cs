// Replaces the xFunc.Maths library: integral(body, variable, left, right), the definite integral. Evaluation: part 2.
using System;

namespace xFunc.Maths.Expressions
{
    public class DefiniteIntegral : DifferentParametersExpression
    {
        public DefiniteIntegral(IExpression left, Variable variable, IExpression right, IExpression body)
            : base(new[] { body, variable, left, right }, 4)
        {
        }

        public IExpression Body => Arguments[0];

        public Variable Variable => Arguments[1] as Variable;

        /// <summary>The lower limit.</summary>
        public IExpression Left => Arguments[2];

        /// <summary>The upper limit.</summary>
        public IExpression Right => Arguments[3];

        internal override string Name => "integral";

        public override object Execute(ExpressionParameters parameters)
        {
            throw new NotImplementedException();
        }
    }
}
