// Replaces the xFunc.Maths library: symbolic differentiation by one variable (sum, product, quotient, power and chain rules).
using System;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Hyperbolic;
using xFunc.Maths.Expressions.Trigonometric;

namespace xFunc.Maths.Analyzers
{
    /// <summary>
    /// Builds the derivative from the node types the editor renders (the input is left untouched);
    /// the Simplifier tidies the result. Any part free of the variable has the derivative 0.
    /// </summary>
    public class Differentiator : IAnalyzer<IExpression>
    {
        public Differentiator()
        {
        }

        public Differentiator(ExpressionParameters parameters, Variable variable)
        {
            Parameters = parameters;
            Variable = variable;
        }

        public ExpressionParameters Parameters { get; set; }

        public Variable Variable { get; set; }

        public DerivationStep RootStep { get; }

        public IExpression Analyze(IExpression expression)
        {
            if (Variable == null)
                throw new InvalidOperationException("No variable to differentiate by.");
            return D(expression);
        }

        private IExpression D(IExpression e)
        {
            if (!Parser.HasVar(e, Variable))
                return new Number(0);
            switch (e)
            {
                case Variable _:
                    return new Number(1);
                case Add a:
                    return new Add(D(a.Left), D(a.Right));
                case Sub s:
                    return new Sub(D(s.Left), D(s.Right));
                case Mul m:
                    return new Add(new Mul(D(m.Left), C(m.Right)), new Mul(C(m.Left), D(m.Right)));
                case Div d:
                    return new Div(new Sub(new Mul(D(d.Left), C(d.Right)), new Mul(C(d.Left), D(d.Right))), new Pow(C(d.Right), N(2)));
                case Pow p:
                    if (!Parser.HasVar(p.Right, Variable))
                        return new Mul(new Mul(C(p.Right), new Pow(C(p.Left), new Sub(C(p.Right), N(1)))), D(p.Left));
                    if (!Parser.HasVar(p.Left, Variable))
                        return new Mul(p.Left is Variable b && b.Name == "e" ? C(p) : new Mul(C(p), new Ln(C(p.Left))), D(p.Right));
                    // u^v = e^(v*ln(u))
                    return new Mul(C(p), D(new Mul(C(p.Right), new Ln(C(p.Left)))));
                case Root r:
                    if (Parser.HasVar(r.Right, Variable))
                        return D(new Pow(C(r.Left), new Div(N(1), C(r.Right))));
                    // (root(u, n))' = u' / (n * root(u, n)^(n - 1)), real for odd roots of negatives too
                    return new Div(D(r.Left), new Mul(C(r.Right), new Pow(C(r), new Sub(C(r.Right), N(1)))));
                case Log l:
                    if (Parser.HasVar(l.Left, Variable))
                        return D(new Div(new Ln(C(l.Right)), new Ln(C(l.Left))));
                    return new Div(D(l.Right), new Mul(C(l.Right), new Ln(C(l.Left))));
                case UnaryMinus u:
                    return new UnaryMinus(D(u.Argument));
                case UnaryExpression u:
                    return new Mul(Outer(u), D(u.Argument));
                default:
                    throw new NotSupportedException("Cannot differentiate " + e.GetType().Name + ".");
            }
        }

        /// <summary>f'(u) for f(u); the trigonometric ones carry the factor of the angle unit.</summary>
        private IExpression Outer(UnaryExpression f)
        {
            IExpression A() => f.Argument.Clone();
            IExpression Square() => new Pow(A(), N(2));
            switch (f)
            {
                case Abs _: return new Sign(A());
                case Exp _: return C(f);
                case Ln _: return new Div(N(1), A());
                case Lg _: return new Div(N(1), new Mul(A(), new Ln(N(10))));
                case Lb _: return new Div(N(1), new Mul(A(), new Ln(N(2))));
                case Sqrt _: return new Div(N(1), new Mul(N(2), C(f)));
                case Sin _: return Trig(new Cos(A()), false);
                case Cos _: return Trig(new UnaryMinus(new Sin(A())), false);
                case Tan _: return Trig(new Div(N(1), new Pow(new Cos(A()), N(2))), false);
                case Cot _: return Trig(new UnaryMinus(new Div(N(1), new Pow(new Sin(A()), N(2)))), false);
                case Sec _: return Trig(new Mul(new Sec(A()), new Tan(A())), false);
                case Csc _: return Trig(new UnaryMinus(new Mul(new Csc(A()), new Cot(A()))), false);
                case Arcsin _: return Trig(new Div(N(1), new Sqrt(new Sub(N(1), Square()))), true);
                case Arccos _: return Trig(new UnaryMinus(new Div(N(1), new Sqrt(new Sub(N(1), Square())))), true);
                case Arctan _: return Trig(new Div(N(1), new Add(N(1), Square())), true);
                case Arccot _: return Trig(new UnaryMinus(new Div(N(1), new Add(N(1), Square()))), true);
                case Arcsec _: return Trig(new Div(N(1), new Mul(new Abs(A()), new Sqrt(new Sub(Square(), N(1))))), true);
                case Arccsc _: return Trig(new UnaryMinus(new Div(N(1), new Mul(new Abs(A()), new Sqrt(new Sub(Square(), N(1)))))), true);
                case Sinh _: return new Cosh(A());
                case Cosh _: return new Sinh(A());
                case Tanh _: return new Div(N(1), new Pow(new Cosh(A()), N(2)));
                case Coth _: return new UnaryMinus(new Div(N(1), new Pow(new Sinh(A()), N(2))));
                case Sech _: return new UnaryMinus(new Mul(new Sech(A()), new Tanh(A())));
                case Csch _: return new UnaryMinus(new Mul(new Csch(A()), new Coth(A())));
                case Arsinh _: return new Div(N(1), new Sqrt(new Add(Square(), N(1))));
                case Arcosh _: return new Div(N(1), new Sqrt(new Sub(Square(), N(1))));
                case Artanh _:
                case Arcoth _: return new Div(N(1), new Sub(N(1), Square()));
                case Arsech _: return new UnaryMinus(new Div(N(1), new Mul(A(), new Sqrt(new Sub(N(1), Square())))));
                case Arcsch _: return new UnaryMinus(new Div(N(1), new Mul(new Abs(A()), new Sqrt(new Add(N(1), Square())))));
                default: throw new NotSupportedException("Cannot differentiate " + f.GetType().Name + ".");
            }
        }

        /// <summary>In degrees or gradians sin reads its argument, and arcsin gives its result, in that unit.</summary>
        private IExpression Trig(IExpression derivative, bool inverse)
        {
            var unit = Parameters?.AngleMeasurement ?? AngleMeasurement.Radian;
            if (unit == AngleMeasurement.Radian)
                return derivative;
            IExpression pi = new Variable("π"), full = N(unit == AngleMeasurement.Deg ? 180 : 200);
            return new Mul(inverse ? new Div(full, pi) : new Div(pi, full), derivative);
        }

        private static IExpression C(IExpression e)
        {
            return e.Clone();
        }

        private static IExpression N(double value)
        {
            return new Number(value);
        }
    }
}
