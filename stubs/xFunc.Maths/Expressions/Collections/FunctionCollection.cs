// Replaces the xFunc.Maths library: user functions (such as ans) by name and argument count.
using System.Collections.Generic;

namespace xFunc.Maths.Expressions.Collections
{
    public class FunctionCollection
    {
        private readonly Dictionary<UserFunction, IExpression> functions = new Dictionary<UserFunction, IExpression>();

        public void Add(UserFunction function, IExpression body)
        {
            functions[function] = body;
        }

        internal IExpression Find(UserFunction function)
        {
            functions.TryGetValue(function, out IExpression body);
            return body;
        }
    }
}
