// Replaces the xFunc.Maths library: turns the app's formula text into an expression tree.
using System;
using System.Linq;
using xFunc.Maths.Expressions;

namespace xFunc.Maths
{
    public class Parser
    {
        /// <summary>Throws on text that is not a formula.</summary>
        public IExpression Parse(string function)
        {
            throw new NotImplementedException();
        }

        /// <summary>True if a variable of that name occurs anywhere in the tree.</summary>
        public static bool HasVar(IExpression expression, Variable variable)
        {
            switch (expression)
            {
                case Variable v: return v.Name == variable.Name;
                case UnaryExpression u: return HasVar(u.Argument, variable);
                case BinaryExpression b: return HasVar(b.Left, variable) || HasVar(b.Right, variable);
                case DifferentParametersExpression d: return d.Arguments.Any(a => HasVar(a, variable));
                default: return false;
            }
        }
    }
}
