// Replaces the xFunc.Maths library: the facade the project uses to parse, simplify and differentiate.
using xFunc.Maths.Analyzers;
using xFunc.Maths.Expressions;

namespace xFunc.Maths
{
    public class Processor
    {
        public IExpression Parse(string function)
        {
            return new Parser().Parse(function);
        }

        public IExpression Simplify(IExpression expression)
        {
            return new Simplifier().Analyze(expression);
        }

        public IExpression Differentiate(IExpression expression, Variable variable)
        {
            return new Differentiator(new ExpressionParameters(), variable).Analyze(expression);
        }
    }
}
