// Replaces the xFunc.Maths library: solve(expression, variable), the real roots in -100...100 as double[].
using System;
using System.Collections.Generic;
using xFunc.Maths.Expressions.Collections;
using xFunc.Maths.Expressions.Programming;
using xFunc.Maths.Expressions.Statistical;

namespace xFunc.Maths.Expressions
{
    public class Solve : DifferentParametersExpression
    {
        private const double From = -100, To = 100;
        private const int Steps = 20000;

        public Solve(IExpression[] arguments, int countOfParams) : base(arguments, countOfParams)
        {
        }

        public IExpression Argument => Arguments[0];

        /// <summary>Typed IExpression: the editor keeps a TextExpression here.</summary>
        public IExpression Variable => Arguments[1];

        /// <summary>
        /// Samples the range; a sign change is narrowed by bisection (poles, where the value does not
        /// vanish, are dropped), a local minimum of |f| is narrowed by ternary search and kept if f is 0 there.
        /// An equation is solved as left - right = 0. The roots come back distinct and sorted.
        /// </summary>
        public override object Execute(ExpressionParameters parameters)
        {
            var equal = Argument as Equal;
            IExpression left = equal?.Left ?? Argument, right = equal?.Right;
            var variable = new Parameter(Variable.ToString(), 0);
            var bound = Sum.Bind(parameters, variable);
            double F(double x)
            {
                variable.Value = x;
                return Calc.Real(left.Execute(bound)) - (right == null ? 0 : Calc.Real(right.Execute(bound)));
            }
            bool IsRoot(double x) => Math.Abs(F(x)) <= 1e-9;

            var roots = new List<double>();
            double h = (To - From) / Steps;
            double x0 = From, f0 = F(x0), x1 = From + h, f1 = F(x1);
            for (int i = 1; i <= Steps; i++)
            {
                if (f0 == 0)
                    roots.Add(x0);
                else if (f0 * f1 < 0)
                {
                    double a = x0, b = x1, fa = f0;
                    for (int k = 0; k < 100 && a < b; k++)
                    {
                        double m = (a + b) / 2, fm = F(m);
                        if (fm == 0 || m == a || m == b) { a = b = m; break; }
                        if (fa * fm < 0) b = m; else { a = m; fa = fm; }
                    }
                    if (IsRoot(a))
                        roots.Add(a);
                }
                double x2 = From + (i + 1) * h, f2 = i < Steps ? F(x2) : double.NaN;
                if (Math.Abs(f1) < Math.Abs(f0) && Math.Abs(f1) < Math.Abs(f2) && f0 * f1 > 0 && f1 * f2 > 0)
                {
                    double a = x0, b = x2;
                    for (int k = 0; k < 100; k++)
                    {
                        double m1 = a + (b - a) / 3, m2 = b - (b - a) / 3;
                        if (Math.Abs(F(m1)) < Math.Abs(F(m2))) b = m2; else a = m1;
                    }
                    // |f| is flat at a double root, so the search is only good to about 1e-8.
                    if (IsRoot((a + b) / 2))
                        roots.Add(Math.Round((a + b) / 2, 7));
                }
                x0 = x1; f0 = f1; x1 = x2; f1 = f2;
            }
            if (f0 == 0)
                roots.Add(x0);

            roots.Sort();
            var distinct = new List<double>();
            foreach (double root in roots)
                if (distinct.Count == 0 || root - distinct[distinct.Count - 1] > 1e-6)
                    distinct.Add(Math.Round(root, 10));
            return distinct.ToArray();
        }
    }
}
