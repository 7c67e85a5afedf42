// Replaces the xFunc.Maths library: the formatter type TextExpression.ToString(IFormatter) names.
namespace xFunc.Maths.Analyzers.Formatters
{
    public interface IFormatter
    {
    }
}
