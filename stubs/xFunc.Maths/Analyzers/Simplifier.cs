// Replaces the xFunc.Maths library: simplifies a tree (constant folding, identities). Part 2.
using System;
using xFunc.Maths.Expressions;

namespace xFunc.Maths.Analyzers
{
    public class Simplifier : IAnalyzer<IExpression>
    {
        public IExpression Analyze(IExpression expression)
        {
            throw new NotImplementedException();
        }
    }
}
