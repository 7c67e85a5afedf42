// Replaces the xFunc.Maths library: functions with a list of arguments (round, gcd, lcm, rand, user functions).
using System;
using System.Linq;

namespace xFunc.Maths.Expressions
{
    /// <summary>round(x, digits).</summary>
    public class Round : DifferentParametersExpression
    {
        public Round(IExpression[] arguments, int countOfParams) : base(arguments, countOfParams) { }

        public override object Execute(ExpressionParameters parameters)
        {
            double x = Calc.Real(Arguments[0].Execute(parameters));
            int digits = (int)Calc.Real(Arguments[1].Execute(parameters));
            return Math.Round(x, Math.Clamp(digits, 0, 15), MidpointRounding.AwayFromZero);
        }
    }

    public class GCD : DifferentParametersExpression
    {
        public GCD(IExpression first, IExpression second) : base(new[] { first, second }, 2) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Arguments.Select(a => Calc.Real(a.Execute(parameters))).Aggregate(Calc.Gcd);
        }
    }

    public class LCM : DifferentParametersExpression
    {
        public LCM(IExpression first, IExpression second) : base(new[] { first, second }, 2) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Arguments.Select(a => Math.Abs(Math.Round(Calc.Real(a.Execute(parameters)))))
                .Aggregate((a, b) => a == 0 || b == 0 ? 0 : a / Calc.Gcd(a, b) * b);
        }
    }

    /// <summary>rand(): uniform in [0, 1).</summary>
    public class Rand : DifferentParametersExpression
    {
        public Rand() : base(new IExpression[0], 0) { }

        public override object Execute(ExpressionParameters parameters)
        {
            return Random.Shared.NextDouble();
        }
    }

    /// <summary>A call of a function registered in ExpressionParameters.Functions (such as ans()).</summary>
    public class UserFunction : DifferentParametersExpression
    {
        public UserFunction(string function, int countOfParams) : base(new IExpression[countOfParams], countOfParams)
        {
            Function = function;
        }

        public string Function { get; }

        internal override string Name => Function;

        /// <summary>
        /// This stub never evaluates the call's own arguments or binds them to anything: the body
        /// runs with the caller's parameters unchanged. xFunc instead binds each argument to the
        /// matching parameter variable of the defined function before it evaluates the body.
        /// </summary>
        public override object Execute(ExpressionParameters parameters)
        {
            var body = parameters?.Functions.Find(this);
            if (body == null)
                throw new InvalidOperationException("The function '" + Function + "' is not defined.");
            return body.Execute(parameters);
        }

        public override bool Equals(object obj)
        {
            return obj is UserFunction f && f.Function == Function && f.ParametersCount == ParametersCount;
        }

        public override int GetHashCode()
        {
            return Function.GetHashCode();
        }
    }
}
