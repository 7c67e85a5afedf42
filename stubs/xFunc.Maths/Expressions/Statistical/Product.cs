// Replaces the xFunc.Maths library: product(body, from, to, increment, variable).
namespace xFunc.Maths.Expressions.Statistical
{
    public class Product : DifferentParametersExpression
    {
        public Product(IExpression body, IExpression from, IExpression to, IExpression increment, Variable variable)
            : base(new[] { body, from, to, increment, variable }, 5)
        {
        }

        public IExpression Body => Arguments[0];

        public IExpression From => Arguments[1];

        public IExpression To => Arguments[2];

        public Variable Variable => Arguments[4] as Variable;

        public override object Execute(ExpressionParameters parameters)
        {
            return Sum.Iterate(Arguments, parameters, 1, (a, b) => a * b);
        }
    }
}
