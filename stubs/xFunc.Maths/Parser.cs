// Replaces the xFunc.Maths library: turns the app's formula text into an expression tree.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using xFunc.Maths.Analyzers;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.ComplexNumbers;
using xFunc.Maths.Expressions.Hyperbolic;
using xFunc.Maths.Expressions.LogicalAndBitwise;
using xFunc.Maths.Expressions.Matrices;
using xFunc.Maths.Expressions.Programming;
using xFunc.Maths.Expressions.Statistical;
using xFunc.Maths.Expressions.Trigonometric;
using And = xFunc.Maths.Expressions.LogicalAndBitwise.And;
using Or = xFunc.Maths.Expressions.LogicalAndBitwise.Or;

namespace xFunc.Maths
{
    public class Parser
    {
        private static readonly Dictionary<string, Func<IExpression[], IExpression>> functions = CreateFunctions();

        /// <summary>Throws FormatException on text that is not a formula.</summary>
        public IExpression Parse(string function)
        {
            if (string.IsNullOrWhiteSpace(function))
                throw new FormatException("The formula is empty.");
            return new Reader(function).ParseAll();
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

        private static Dictionary<string, Func<IExpression[], IExpression>> CreateFunctions()
        {
            var f = new Dictionary<string, Func<IExpression[], IExpression>>();
            void One(Func<IExpression, IExpression> make, params string[] names)
            {
                foreach (var name in names)
                    f[name] = a => a.Length == 1 ? make(a[0]) : throw Error(name + " takes one argument");
            }
            void Two(Func<IExpression, IExpression, IExpression> make, string name)
            {
                f[name] = a => a.Length == 2 ? make(a[0], a[1]) : throw Error(name + " takes two arguments");
            }

            One(a => new Sin(a), "sin"); One(a => new Cos(a), "cos"); One(a => new Tan(a), "tan");
            One(a => new Cot(a), "cot"); One(a => new Sec(a), "sec"); One(a => new Csc(a), "csc");
            One(a => new Arcsin(a), "arcsin", "asin"); One(a => new Arccos(a), "arccos", "acos");
            One(a => new Arctan(a), "arctan", "atan"); One(a => new Arccot(a), "arccot", "acot");
            One(a => new Arcsec(a), "arcsec", "asec"); One(a => new Arccsc(a), "arccsc", "acsc");
            One(a => new Sinh(a), "sinh"); One(a => new Cosh(a), "cosh"); One(a => new Tanh(a), "tanh");
            One(a => new Coth(a), "coth"); One(a => new Sech(a), "sech"); One(a => new Csch(a), "csch");
            One(a => new Arsinh(a), "arsinh"); One(a => new Arcosh(a), "arcosh"); One(a => new Artanh(a), "artanh");
            One(a => new Arcoth(a), "arcoth"); One(a => new Arsech(a), "arsech"); One(a => new Arcsch(a), "arcsch");
            One(a => new Exp(a), "exp"); One(a => new Ln(a), "ln"); One(a => new Lg(a), "lg"); One(a => new Lb(a), "lb");
            One(a => new Sqrt(a), "sqrt"); One(a => new Abs(a), "abs"); One(a => new Floor(a), "floor");
            One(a => new Ceil(a), "ceil"); One(a => new Sign(a), "sign"); One(a => new Fract(a), "fract");
            One(a => new Deg(a), "deg"); One(a => new Re(a), "re"); One(a => new Im(a), "im"); One(a => new Phase(a), "arg", "phase");
            One(a => new Determinant(a), "det"); One(a => new Inverse(a), "inverse"); One(a => new Transpose(a), "transpose");
            Two((a, b) => new Log(a, b), "log"); Two((a, b) => new Root(a, b), "root"); Two((a, b) => new Mod(a, b), "mod");
            Two((a, b) => new nPr(a, b), "nPr"); Two((a, b) => new nCr(a, b), "nCr");
            Two((a, b) => new Solve(new[] { a, b }, 2), "solve");
            Two((a, b) => new Condition(new[] { a, b }, 2), "condition");
            Two((a, b) => new Derivative(new Differentiator(), new Simplifier(), a, Var(b)), "derivative");
            f["round"] = a => a.Length == 1 ? new RoundUnary(a[0]) : a.Length == 2 ? new Round(a, 2) : throw Error("round takes one or two arguments");
            f["gcd"] = a => a.Length >= 2 ? new GCD(a[0], a[1]) { Arguments = a } : throw Error("gcd takes two or more arguments");
            f["lcm"] = a => a.Length >= 2 ? new LCM(a[0], a[1]) { Arguments = a } : throw Error("lcm takes two or more arguments");
            f["min"] = a => a.Length >= 1 ? new Min(a, a.Length) : throw Error("min takes arguments");
            f["max"] = a => a.Length >= 1 ? new Max(a, a.Length) : throw Error("max takes arguments");
            f["avg"] = a => a.Length >= 1 ? new Avg(a, a.Length) : throw Error("avg takes arguments");
            f["rand"] = a => a.Length == 0 ? new Rand() : throw Error("rand takes no arguments");
            f["ans"] = a => a.Length == 0 ? new UserFunction("ans", 0) : throw Error("ans takes no arguments");
            f["sum"] = a => Series(a, (b, from, to, inc, v) => new Sum(b, from, to, inc, v));
            f["product"] = a => Series(a, (b, from, to, inc, v) => new Product(b, from, to, inc, v));
            f["integral"] = a => a.Length == 4 ? new DefiniteIntegral(a[2], Var(a[1]), a[3], a[0]) : throw Error("integral takes four arguments");
            f["nderivative"] = a => a.Length == 3 ? new NDerivative(a[0], a[1], Var(a[2])) : throw Error("nderivative takes three arguments");
            f["multicondition"] = a => a.Length >= 1 && a.All(c => c is Condition)
                ? new MultiCondition(a.Cast<Condition>().ToArray(), a.Length)
                : throw Error("multicondition takes conditions");
            return f;
        }

        /// <summary>sum/product(body, from, to[, increment], variable); the increment defaults to 1.</summary>
        private static IExpression Series(IExpression[] a, Func<IExpression, IExpression, IExpression, IExpression, Variable, IExpression> make)
        {
            if (a.Length == 4)
                return make(a[0], a[1], a[2], new Number(1), Var(a[3]));
            if (a.Length == 5)
                return make(a[0], a[1], a[2], a[3], Var(a[4]));
            throw Error("sum and product take four or five arguments");
        }

        private static Variable Var(IExpression e)
        {
            return e is Variable v && !(e is ComplexNumber) ? v : throw Error("a variable is expected");
        }

        private static FormatException Error(string message)
        {
            return new FormatException(message);
        }

        /// <summary>Recursive descent over the text; one per Parse call, so parsing is thread-safe.</summary>
        private class Reader
        {
            private readonly string text;
            private int pos;

            public Reader(string text)
            {
                this.text = text;
            }

            public IExpression ParseAll()
            {
                var e = ParseOr();
                if (Peek() != '\0')
                    throw Error("Unexpected '" + text[pos] + "' at " + pos);
                return e;
            }

            private char Peek()
            {
                while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                    pos++;
                return pos < text.Length ? text[pos] : '\0';
            }

            private bool Take(string token)
            {
                Peek();
                if (string.CompareOrdinal(text, pos, token, 0, token.Length) != 0)
                    return false;
                pos += token.Length;
                return true;
            }

            private void Expect(char c)
            {
                if (Peek() != c)
                    throw Error("'" + c + "' expected at " + pos);
                pos++;
            }

            private IExpression ParseOr()
            {
                var e = ParseAnd();
                while (true)
                {
                    if (Take("|")) e = new Or(e, ParseAnd());
                    else if (Take("⊽")) e = new NOr(e, ParseAnd());
                    else if (Take("⊕") || Take("⊻")) e = new XOr(e, ParseAnd());
                    else return e;
                }
            }

            private IExpression ParseAnd()
            {
                var e = ParseComparison();
                while (true)
                {
                    if (Take("&")) e = new And(e, ParseComparison());
                    else if (Take("⊼")) e = new NAnd(e, ParseComparison());
                    else return e;
                }
            }

            private IExpression ParseComparison()
            {
                var e = ParseAdd();
                while (true)
                {
                    if (Take("==") || Take("≡") || Take("=")) e = new Equal(e, ParseAdd());
                    else if (Take("!=") || Take("≠")) e = new NotEqual(e, ParseAdd());
                    else if (Take("<=") || Take("≤")) e = new LessOrEqual(e, ParseAdd());
                    else if (Take(">=") || Take("≥")) e = new GreaterOrEqual(e, ParseAdd());
                    else if (Take("<")) e = new LessThan(e, ParseAdd());
                    else if (Take(">")) e = new GreaterThan(e, ParseAdd());
                    else return e;
                }
            }

            private IExpression ParseAdd()
            {
                var e = ParseMul();
                while (true)
                {
                    if (Take("+")) e = new Add(e, ParseMul());
                    else if (Take("-")) e = new Sub(e, ParseMul());
                    else return e;
                }
            }

            private IExpression ParseMul()
            {
                var e = ParseUnary();
                while (true)
                {
                    char c = Peek();
                    if (Take("*")) e = new Mul(e, ParseUnary());
                    else if (Take("/")) e = new Div(e, ParseUnary());
                    else if (char.IsLetterOrDigit(c) || c == '.' || c == '(' || c == '{')
                        e = new Mul(e, ParsePow());
                    else return e;
                }
            }

            private IExpression ParseUnary()
            {
                if (Take("-"))
                {
                    var operand = ParseUnary();
                    if (operand is Number n)
                    {
                        n.Value = -n.Value;
                        return n;
                    }
                    return new UnaryMinus(operand);
                }
                if (Take("+"))
                    return ParseUnary();
                if (Take("~"))
                    return new Not(ParseUnary());
                return ParsePow();
            }

            private IExpression ParsePow()
            {
                var e = ParsePostfix();
                return Take("^") ? new Pow(e, ParseUnary()) : e;
            }

            private IExpression ParsePostfix()
            {
                var e = ParsePrimary();
                while (true)
                {
                    if (Peek() == '!' && (pos + 1 >= text.Length || text[pos + 1] != '='))
                    {
                        pos++;
                        e = new Fact(e);
                    }
                    else if (Take("°"))
                        e = new Deg(e);
                    else if (Take("∠"))
                    {
                        // r∠θ = r*(cos(θ)+i*sin(θ)), θ in the current angle unit.
                        var angle = ParsePostfix();
                        e = new Mul(e, new Add(new Cos(angle), new Mul(new ComplexNumber(), new Sin(angle.Clone()))));
                    }
                    else
                        return e;
                }
            }

            private IExpression ParsePrimary()
            {
                char c = Peek();
                if (char.IsDigit(c) || c == '.')
                    return ParseNumber();
                if (c == '(')
                {
                    pos++;
                    var e = ParseOr();
                    Expect(')');
                    return e;
                }
                if (c == '{')
                    return ParseBraces();
                if (char.IsLetter(c))
                {
                    string name = FunctionAt();
                    if (name != null)
                    {
                        pos += name.Length;
                        return functions[name](ParseArguments());
                    }
                    pos++;
                    // In this stub each letter other than a function name becomes its own
                    // Variable, so "xy" reads as x*y, unlike xFunc.Maths, whose lexer reads a run
                    // of letters and digits as one variable name.
                    return c == 'i' ? new ComplexNumber() : new Variable(c.ToString());
                }
                throw Error(c == '\0' ? "Unexpected end of the formula" : "Unexpected '" + c + "' at " + pos);
            }

            private IExpression ParseNumber()
            {
                int start = pos;
                while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.'))
                    pos++;
                // Exponent as double.ToString prints it (1E-05); a lower-case e is the constant.
                if (pos + 1 < text.Length && text[pos] == 'E')
                {
                    int p = pos + 1;
                    if (text[p] == '+' || text[p] == '-')
                        p++;
                    if (p < text.Length && char.IsDigit(text[p]))
                    {
                        pos = p;
                        while (pos < text.Length && char.IsDigit(text[pos]))
                            pos++;
                    }
                }
                if (!double.TryParse(text.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    throw Error("Bad number at " + start);
                return new Number(value);
            }

            /// <summary>The longest function name at the cursor that is followed by '('.</summary>
            private string FunctionAt()
            {
                string found = null;
                foreach (var name in functions.Keys)
                {
                    if ((found == null || name.Length > found.Length) && string.CompareOrdinal(text, pos, name, 0, name.Length) == 0)
                    {
                        int p = pos + name.Length;
                        while (p < text.Length && char.IsWhiteSpace(text[p]))
                            p++;
                        if (p < text.Length && text[p] == '(')
                            found = name;
                    }
                }
                return found;
            }

            private IExpression[] ParseArguments()
            {
                Expect('(');
                var args = new List<IExpression>();
                if (Peek() != ')')
                {
                    do
                        args.Add(ParseOr());
                    while (Take(","));
                }
                Expect(')');
                return args.ToArray();
            }

            /// <summary>{a, b} is a Vector, {{a, b}, {c, d}} a Matrix of its rows.</summary>
            private IExpression ParseBraces()
            {
                Expect('{');
                var items = new List<IExpression>();
                do
                    items.Add(ParseOr());
                while (Take(","));
                Expect('}');

                if (items.All(i => i is Vector))
                {
                    int columns = ((Vector)items[0]).ParametersCount;
                    if (items.Any(i => ((Vector)i).ParametersCount != columns))
                        throw Error("The rows of a matrix must have the same size");
                    var matrix = new Matrix(items.Count, columns);
                    for (int i = 0; i < items.Count; i++)
                        matrix[i] = (Vector)items[i];
                    return matrix;
                }
                var vector = new Vector(items.Count);
                for (int i = 0; i < items.Count; i++)
                    vector[i] = items[i];
                return vector;
            }
        }
    }
}
