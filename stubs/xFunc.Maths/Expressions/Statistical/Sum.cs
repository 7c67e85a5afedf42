// Replaces the xFunc.Maths library: sum(body, from, to, increment, variable).
using System;
using xFunc.Maths.Expressions.Collections;

namespace xFunc.Maths.Expressions.Statistical
{
    public class Sum : DifferentParametersExpression
    {
        public Sum(IExpression body, IExpression from, IExpression to, IExpression increment, Variable variable)
            : base(new[] { body, from, to, increment, variable }, 5)
        {
        }

        public IExpression Body => Arguments[0];

        public IExpression From => Arguments[1];

        public IExpression To => Arguments[2];

        public Variable Variable => Arguments[4] as Variable;

        public override object Execute(ExpressionParameters parameters)
        {
            return Iterate(Arguments, parameters, 0, (a, b) => a + b);
        }

        /// <summary>Copies the parameters with the given variable bound, so the caller's values stay untouched.</summary>
        internal static ExpressionParameters Bind(ExpressionParameters parameters, Parameter variable)
        {
            var bound = new ExpressionParameters(parameters?.AngleMeasurement ?? AngleMeasurement.Radian,
                parameters?.Variables.Copy(), parameters?.Functions);
            bound.Variables.Add(variable);
            return bound;
        }

        /// <summary>Folds the body over variable = from, from + increment, ... while not past to.</summary>
        internal static double Iterate(IExpression[] args, ExpressionParameters parameters, double seed, Func<double, double, double> fold)
        {
            double from = Calc.Real(args[1].Execute(parameters)), to = Calc.Real(args[2].Execute(parameters));
            double step = Calc.Real(args[3].Execute(parameters));
            if (step == 0 || double.IsNaN(step) || double.IsNaN(from) || double.IsNaN(to))
                throw new ArgumentException("The increment must be a number other than 0.");
            var variable = new Parameter(args[4].ToString(), from);
            var bound = Bind(parameters, variable);
            double result = seed, count = Math.Floor((to - from) / step + 1e-9);
            for (int i = 0; i <= count; i++)
            {
                variable.Value = from + i * step;
                result = fold(result, Calc.Real(args[0].Execute(bound)));
            }
            return result;
        }
    }
}
