// Replaces the xFunc.Maths library: an analysis over an expression tree (simplifier, differentiator).
using xFunc.Maths.Expressions;

namespace xFunc.Maths.Analyzers
{
    public interface IAnalyzer<TResult>
    {
        TResult Analyze(IExpression expression);
    }
}
