// Replaces the xFunc.Maths library: a one-letter variable or a named constant (π, e, c, ...).
using System;
using System.Collections.Generic;
using xFunc.Maths.Analyzers;

namespace xFunc.Maths.Expressions
{
    public class Variable : IExpression
    {
        // The constants the app offers (ConstantViewModel), resolved when no variable of that name has a value.
        private static readonly Dictionary<string, double> constants = new Dictionary<string, double>
        {
            ["π"] = Math.PI, ["e"] = Math.E, ["F"] = 96485.33289, ["ε"] = 8.854187817e-12, ["µ"] = 1.2566370614e-6,
            ["c"] = 299792458, ["g"] = 9.80665, ["G"] = 6.67408e-11, ["h"] = 6.62607004e-34,
            ["α"] = 2.5029078750958928, ["σ"] = 5.670367e-8, ["γ"] = 0.5772156649015329
        };

        public Variable(string name)
        {
            Name = name;
        }

        public IExpression Parent { get; set; }

        public string Name { get; set; }

        public static explicit operator string(Variable variable)
        {
            return variable.Name;
        }

        public object Execute()
        {
            return Execute(new ExpressionParameters());
        }

        public virtual object Execute(ExpressionParameters parameters)
        {
            var parameter = parameters?.Variables.Find(Name);
            if (parameter != null && parameter.HasValue)
                return parameter.Value;
            if (constants.TryGetValue(Name, out double value))
                return value;
            if (parameter != null)
                return double.NaN;
            throw new KeyNotFoundException("The variable '" + Name + "' has no value.");
        }

        public IExpression Clone()
        {
            var clone = (Variable)MemberwiseClone();
            clone.Parent = null;
            return clone;
        }

        public TResult Analyze<TResult>(IAnalyzer<TResult> analyzer)
        {
            return analyzer.Analyze(this);
        }

        public override bool Equals(object obj)
        {
            return obj is Variable v && v.GetType() == GetType() && v.Name == Name;
        }

        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
