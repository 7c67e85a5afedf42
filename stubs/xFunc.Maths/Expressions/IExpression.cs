// Replaces the xFunc.Maths library: the node interface every expression (and the editor's TextExpression) implements.
using xFunc.Maths.Analyzers;

namespace xFunc.Maths.Expressions
{
    public interface IExpression
    {
        IExpression Parent { get; set; }

        object Execute();

        object Execute(ExpressionParameters parameters);

        IExpression Clone();

        TResult Analyze<TResult>(IAnalyzer<TResult> analyzer);
    }
}
