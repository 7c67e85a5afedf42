// Replaces the xFunc.Maths library: simplifies a tree (constant folding, identities); unknown nodes pass through.
using xFunc.Maths.Expressions;

namespace xFunc.Maths.Analyzers
{
    /// <summary>
    /// Works bottom-up on the given tree (callers pass a fresh parse or a clone) and returns its new root.
    /// Numbers are folded only by arithmetic, and only to finite values; functions such as sin stay
    /// symbolic, since their value depends on the angle unit.
    /// </summary>
    public class Simplifier : IAnalyzer<IExpression>
    {
        public IExpression Analyze(IExpression expression)
        {
            var result = Simplify(expression);
            if (result != null && result != expression)
                result.Parent = expression.Parent;
            return result;
        }

        private static IExpression Simplify(IExpression e)
        {
            switch (e)
            {
                case UnaryMinus u:
                    return Negate(Simplify(u.Argument));
                case UnaryExpression u:
                    u.Argument = Simplify(u.Argument);
                    return u;
                case BinaryExpression b:
                    b.Left = Simplify(b.Left);
                    b.Right = Simplify(b.Right);
                    return Binary(b);
                case DifferentParametersExpression d:
                    var args = d.Arguments;
                    for (int i = 0; i < args.Length; i++)
                    {
                        args[i] = Simplify(args[i]);
                        if (args[i] != null)
                            args[i].Parent = d;
                    }
                    return d;
                default:
                    return e;
            }
        }

        private static IExpression Negate(IExpression e)
        {
            switch (e)
            {
                case Number n: return new Number(0 - n.Value);
                case UnaryMinus u: return u.Argument;
                case Mul m when m.Left is Number n: return new Mul(new Number(-n.Value), m.Right);
                case Sub s: return Binary(new Sub(s.Right, s.Left));
                default: return new UnaryMinus(e);
            }
        }

        private static bool Is(IExpression e, double value)
        {
            return e is Number n && n.Value == value;
        }

        /// <summary>Folds like terms a·v ± b·v into (a ± b)·v, a term without a number factor counting once; else null.</summary>
        private static IExpression Like(IExpression l, IExpression r, double sign)
        {
            var (a, v) = l is Mul lm && lm.Left is Number ln ? (ln.Value, lm.Right) : (1.0, l);
            var (b, w) = r is Mul rm && rm.Left is Number rn ? (rn.Value, rm.Right) : (1.0, r);
            return v.Equals(w) ? Binary(new Mul(new Number(a + sign * b), v)) : null;
        }

        private static IExpression Binary(BinaryExpression b)
        {
            IExpression l = b.Left, r = b.Right;
            if (l is Number && r is Number && (b is Add || b is Sub || b is Mul || b is Div || b is Pow))
            {
                double value = Calc.Real(b.Execute());
                return double.IsFinite(value) ? new Number(value + 0.0) : b;
            }
            switch (b)
            {
                case Add _:
                    if (Is(l, 0)) return r;
                    if (Is(r, 0)) return l;
                    if (r is Number rn && rn.Value < 0) return Binary(new Sub(l, new Number(-rn.Value)));
                    if (r is UnaryMinus ru) return Binary(new Sub(l, ru.Argument));
                    if (l is UnaryMinus lu) return Binary(new Sub(r, lu.Argument));
                    if (Like(l, r, 1) is IExpression sum) return sum;
                    return b;
                case Sub _:
                    if (Is(r, 0)) return l;
                    if (Is(l, 0)) return Negate(r);
                    if (Like(l, r, -1) is IExpression difference) return difference;
                    if (r is Number sn && sn.Value < 0) return Binary(new Add(l, new Number(-sn.Value)));
                    if (r is UnaryMinus su) return Binary(new Add(l, su.Argument));
                    // The editor writes a - (b + c) without parentheses, so the tree is kept flat.
                    if (r is Add ra) return Binary(new Sub(Binary(new Sub(l, ra.Left)), ra.Right));
                    if (r is Sub rs) return Binary(new Add(Binary(new Sub(l, rs.Left)), rs.Right));
                    return b;
                case Mul _:
                    if (r is Number && !(l is Number)) (l, r) = (r, l);
                    if (Is(l, 0)) return l;
                    if (Is(l, 1)) return r;
                    if (Is(l, -1)) return Negate(r);
                    if (l is Number ln && r is Mul rm && rm.Left is Number m)
                        return Binary(new Mul(new Number(ln.Value * m.Value), rm.Right));
                    if (l is UnaryMinus lm) return Negate(Binary(new Mul(lm.Argument, r)));
                    if (r is UnaryMinus um) return Negate(Binary(new Mul(l, um.Argument)));
                    if (r is Div rd && Is(rd.Left, 1)) return Binary(new Div(l, rd.Right));
                    if (l is Div ld && Is(ld.Left, 1)) return Binary(new Div(r, ld.Right));
                    if (l.Equals(r)) return new Pow(l, new Number(2));
                    return l == b.Left ? b : new Mul(l, r);
                case Div _:
                    if (Is(l, 0)) return l;
                    if (Is(r, 1)) return l;
                    if (l is UnaryMinus dm) return Negate(Binary(new Div(dm.Argument, r)));
                    return b;
                case Pow _:
                    if (Is(r, 0) || Is(l, 1)) return new Number(1);
                    if (Is(r, 1)) return l;
                    return b;
                default:
                    return b;
            }
        }
    }
}
