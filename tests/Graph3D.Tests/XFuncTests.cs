/*
 * Checks the xFunc parsing and evaluation the graphs rely on, the keypad editor's TextExpression,
 * a built-in sample function and the saving of settings. Parsed formulas must print back to text
 * that parses to the same tree, and values come back as a boxed double, bool or Complex. Angle
 * units change how trigonometry reads its arguments. Params binds every variable the formulas use
 * to 0.5, Eval parses and runs one formula with those values, and RoundTrip checks printing both
 * ways. The settings test points XDG_DATA_HOME at a temporary folder and restores it afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using Graph3D;
using xFunc.Maths;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Collections;
using xFunc.Maths.Expressions.Programming;
using xFunc.Maths.Extensions;
using Xunit;

namespace Graph3D.Tests {
	public class XFuncTests {
		// The literal formulas of the first commit (samples, settings, graphs).
		static readonly string[] literals = {
			"cos(u)*sin(v)*3", "sin(u)*sin(v)*3", "u+v", "x-z*t", "y", "-z", "(x+y)*t", "sin(x+y)-cos(x*y)+1==0",
			"cos(x)+sin(y)", "-cos(x)+sin(x*y)", "x+y^2*z^2==10", "x^2+y^2==z^2", "x^2+y^2==z", "3*cos(u+5t)",
			"3*sin(u+5t)", "2u", "u*v^(-1)", "sin(2*π*x)*e^(-0.5*x)", "sin(2*π*x)*e^(-0.5*x*cos(y))",
			"sin(x)*cos(y-t)", "cos(x)+x^2-5==sin(x)", "(x/2)^2-(y/2)^2", "1.5^(4-x^2)*sin(y+t)", "sin(x*t)+cos(y)",
			"x+y", "sin(abs(x*t)+abs(y))", "-cos(x^2*(1-t)+y^2*(1-t))+t", "sin(sqrt((x*t)^2+y^2))",
			"tanh(sin(x)/cos(y))", "floor(cos(x^2)*ceil(y))", "cos(x+floor(sin(y)))", "round(cos(abs(x+y)))",
			"1", "2", "3", "2+3*cos(2*θ)", "4*cos(5*θ+t*5)", "3*cos(5*θ-t*3)*t", "sin(2*θ*t)",
			"e^(sin(θ*t))-2*cos(4*θ)+sin(θ/12)^5", "cos(x+t*10)", "sin(x+t*10)*x", "sin(x^2+t*10)",
			"multicondition(condition(cos(x^2),x<0),condition(e^(-x),x>=0))==cos(x)",
		};

		/// <summary>
		/// Every name the literal formulas use is set to 0.5, so none of them fails for a missing
		/// variable; the unit decides how trigonometric functions read angles.
		/// </summary>
		static ExpressionParameters Params (AngleMeasurement unit = AngleMeasurement.Radian) {
			var p = new ExpressionParameters (unit);
			foreach (var name in new[] { "x", "y", "z", "t", "u", "v", "θ" })
				p.Variables[name] = 0.5;
			return p;
		}

		/// <summary>
		/// The result is an object: a double for numbers, a bool for comparisons or a Complex, as
		/// the tests below show.
		/// </summary>
		static object Eval (string text, AngleMeasurement unit = AngleMeasurement.Radian) => new Parser ().Parse (text).Execute (Params (unit));

		static IExpression RoundTrip (string text) {
			var tree = new Parser ().Parse (text);
			var printed = tree.ToString ();
			// Processor parses the printed text as a second way in, so both parsers must accept
			// what ToString writes.
			var again = new Processor ().Parse (printed);
			Assert.True (tree.Equals (again), text + " printed as " + printed);
			// Printing the reparsed tree must give the same text again, so printing is stable
			// after one pass.
			Assert.Equal (printed, again.ToString ());
			// A freshly parsed root has no parent node.
			Assert.Null (tree.Parent);
			return tree;
		}

		[Fact]
		public void LiteralFormulasParsePrintReparseAndEvaluate () {
			var old = CultureInfo.CurrentCulture;
			// de-DE writes decimals with a comma, so formulas with 0.5 or 1.5 catch any parsing or
			// printing tied to the current culture; the finally block restores the old culture.
			CultureInfo.CurrentCulture = new CultureInfo ("de-DE");
			try {
				foreach (var text in literals) {
					var tree = RoundTrip (text);
					// Loaded into the editor (Open, Paste), the text parses again, to the same value.
					var edited = new Parser ().Parse (new TextExpression (new Parser ().Parse (text)).ToString ());
					if (tree.Contains<MultiCondition> ())
						continue; // piecewise evaluation belongs to the condition nodes (issue part 3)
					var value = tree.Execute (Params ());
					// Formulas with == evaluate to bool and the others to double; anything else
					// fails with the text and value in the message.
					Assert.True (value is double || value is bool, text + " gave " + value);
					if (value is double d)
						Assert.Equal (d, (double)edited.Execute (Params ()), 9);
					else
						Assert.Equal (value, edited.Execute (Params ()));
				}
			} finally {
				CultureInfo.CurrentCulture = old;
			}
			var theta = new ExpressionParameters ();
			theta.Variables.Add (new Parameter ("θ", 0));
			// With θ at 0 the formula gives 2 + 3·cos 0 = 5.
			Assert.Equal (5.0, (double)new Parser ().Parse ("2+3*cos(2*θ)").Execute (theta), 12);
			Assert.Equal (Math.E, (double)Eval ("e"), 12);
		}

		[Fact]
		public void OperatorsAndFunctionsRoundTripAndPrintAsTheGraphsSplitThem () {
			foreach (var text in new[] { "2x", "xy", "2sin(x)", "2(x+1)", "(x+1)(x-1)", "x--3", "-x^2", "(-2)^2", "2^-x", "5!", "x°",
				"x<y", "x≤y", "x<=y", "x≥y", "x!=y", "x≠y", "x≡y", "x&y|~z", "x⊕y", "x⊻y", "x⊼y", "x⊽y", "1E-05", "2e",
				"{1, 2}", "{{1, 2}, {3, 4}}", "det({{1, 2}, {3, 4}})", "transpose({{1, 2}})", "inverse({{1, 2}, {3, 4}})",
				"3+4i", "2∠45°", "re(i)", "im(i)", "arg(i)", "asin(x)+arccot(x)+arsinh(x)+arcsch(x)+sech(x)",
				"sum(k^2, 1, 10, 1, k)", "product(k, 1, 5, k)", "integral(x^2, x, 0, 1)", "derivative(x^2, x)",
				"nderivative(x^3, 2, x)", "solve(x^2-4, x)", "root(x, 3)", "log(2, x)", "ans()", "rand()", "round(x, 2)",
				"mod(7, 3)", "nPr(5, 2)", "nCr(5, 2)", "gcd(12, 18, 8)", "lcm(4, 6)", "min(3, 1, 2)", "max(x, y)",
				"sign(x)+fract(x)+lb(x)+lg(x)+ln(x)+exp(x)+sqrt(x)+abs(x)+floor(x)+ceil(x)+round(x)" })
				RoundTrip (text);
			// Equality prints as ≡ and >= as ≥; a single = also parses to Equal.
			Assert.Equal ("x^2+y^2≡z^2", new Parser ().Parse ("x^2+y^2==z^2").ToString ());
			Assert.Equal ("x≥0", new Parser ().Parse ("x>=0").ToString ());
			Assert.IsType<Equal> (new Parser ().Parse ("x=y"));
			// HasVar finds u inside the implicit product 2u within sin, and reports v as absent.
			Assert.True (Parser.HasVar (new Parser ().Parse ("sin(2u)+1"), new Variable ("u")));
			Assert.False (Parser.HasVar (new Parser ().Parse ("sin(2u)+1"), new Variable ("v")));
		}

		[Fact]
		public void EvaluationGivesBoxedDoublesNaNOutsideTheDomainBoolsAndComplex () {
			var expected = new (string, double)[] {
				("root(-8, 3)", -2), ("5!", 120), ("mod(7, 3)", 1), ("nPr(5, 2)", 20), ("nCr(5, 2)", 10), ("gcd(12, 18, 8)", 2),
				("lcm(4, 6)", 12), ("min(3, 1, 2)", 1), ("max(3, 1, 2)", 3), ("log(2, 8)", 3), ("lb(8)", 3), ("lg(1000)", 3),
				("fract(2.5)", 0.5), ("sign(-3)", -1), ("floor(-1.5)", -2), ("ceil(1.2)", 2), ("round(2.5)", 3), ("round(2.567, 2)", 2.57),
				("5&3", 1), ("5|3", 7), ("5⊕3", 6), ("~0", -1), ("2x", 1), ("1E-05*1E5", 1), ("re(3+4i)", 3), ("im(3+4i)", 4),
				("abs(3+4i)", 5), ("cosh(0)+sinh(0)+tanh(0)", 1), ("arsinh(0)+exp(0)", 1), ("2^-1", 0.5), ("G*10^11", 6.67408),
			};
			// Each result must be a boxed double and match to 9 places; with x at 0.5, 2x gives 1.
			foreach (var (text, value) in expected) {
				var result = Eval (text);
				Assert.IsType<double> (result);
				Assert.Equal (value, (double)result, 9);
			}
			// Outside the real domain the square root gives a Complex, while ln(-1) gives NaN.
			Assert.Equal (new Complex (0, 1), Eval ("sqrt(-1)"));
			Assert.True (double.IsNaN ((double)Eval ("ln(-1)")));
			Assert.Equal (true, Eval ("1<2&2≤2&x≠1"));
			Assert.Equal (false, Eval ("x==1"));
			Assert.Equal (new Complex (-1, 0), Eval ("i^2"));
			Assert.Equal (new Complex (3, 4), Eval ("3+4i"));
			var r = (double)Eval ("rand()");
			Assert.InRange (r, 0, 1);
			// Without parameters the unknown q throws KeyNotFoundException.
			Assert.Throws<System.Collections.Generic.KeyNotFoundException> (() => new Parser ().Parse ("q+1").Execute ());

			var functions = new FunctionCollection ();
			// ans is defined as a user function of no arguments equal to 40+2, so 2*ans() gives
			// 84.
			functions.Add (new UserFunction ("ans", 0), new Parser ().Parse ("40+2"));
			var ans = new ExpressionParameters (AngleMeasurement.Radian, new ParameterCollection (), functions);
			Assert.Equal (84.0, new Parser ().Parse ("2*ans()").Execute (ans));

			// Cart2D intersections: cos(x)+x^2-5 == sin(x) has two roots in [-10, 10].
			var points = new EquationSolver (new Parser ().Parse ("cos(x)+x^2-5==sin(x)"), "x", AngleMeasurement.Radian).Solve (-10, 10, 5);
			// Each point found must lie on the right side's curve, so its y equals sin(x) to 6
			// places.
			Assert.Equal (2, points.Length);
			foreach (var p in points)
				Assert.Equal (Math.Sin (p.X), p.Y, 6);
			// Near the pole of tan between 1.5 and 1.6, any point returned must have y within 1 of
			// 100000, so the jump across the pole is not taken as a root.
			Assert.Empty (new EquationSolver (new Parser ().Parse ("tan(x)==100000"), "x", AngleMeasurement.Radian).Solve (1.5, 1.6, 5)
				.Where (p => Math.Abs (p.Y - 100000) > 1));
		}

		[Fact]
		public void AngleUnitsApplyToTrigonometryDegreesAndPolarComplex () {
			Assert.Equal (1, (double)Eval ("sin(π/2)"), 12);
			Assert.Equal (90, (double)Eval ("arcsin(1)", AngleMeasurement.Deg), 12);
			// In gradians arctan(1) is 50, doubled to 100.
			Assert.Equal (100, (double)Eval ("arctan(1)*2", AngleMeasurement.Gra), 12);
			// The degree sign converts on its own: sin(90°) is 1 in radians and in gradians alike.
			Assert.Equal (1, (double)Eval ("sin(90°)"), 12);
			Assert.Equal (1, (double)Eval ("sin(90°)", AngleMeasurement.Gra), 12);
			Assert.Equal (90, (double)Eval ("arg(i)", AngleMeasurement.Deg), 12);
			// In degrees 2∠90 is the complex number 2i, with real part 0 and imaginary part 2.
			var polar = (Complex)Eval ("2∠90", AngleMeasurement.Deg);
			Assert.Equal (0, polar.Real, 12);
			Assert.Equal (2, polar.Imaginary, 12);
			// sinh takes no angle, so the unit leaves its value unchanged.
			Assert.Equal (Math.Sinh (1), (double)Eval ("sinh(1)", AngleMeasurement.Deg), 12);
		}

		[Fact]
		public void InvalidInputThrows () {
			// Empty text, unbalanced brackets, wrong argument counts and ragged matrices must all
			// throw during parsing.
			foreach (var text in new[] { "", " ", "2+", "sin(", "(x", "x)", "sin()", "1..2", "@", "x**2", "sum(x, 1, 2)",
				"multicondition(x)", "integral(x, 2, 0, 1)", "{{1, 2}, {3}}", "round(1, 2, 3)", "log(8)" })
				Assert.ThrowsAny<Exception> (() => new Parser ().Parse (text));
		}

		[Fact]
		public void KeypadBuiltTextExpressionPrintsTextThatParses () {
			var text = new TextExpression ();
			// Focus makes this expression take the key presses; InsertSin then moves focus into
			// the sine's argument, which GetFocusedExpression returns for the x.
			text.Focus ();
			text.Insert ('2');
			text.InsertSin ();
			((TextExpression)InputExtensions.GetFocusedExpression ()).Insert ('x');
			// After Focus(false) the plus lands after the sine, as the printed text shows.
			text.Focus (false);
			text.Insert ('+');
			text.InsertDiv ();
			// The Div just inserted is the last inner expression, and its two sides are filled
			// directly.
			var div = (Div)text.InnerExpressions.Values.Last ();
			((TextExpression)div.Left).Insert ('1');
			((TextExpression)div.Right).Insert ('4');
			var printed = text.ToString ();
			Assert.Equal ("2sin(x)+1/4", printed);
			var tree = new Parser ().Parse (printed);
			// With x at 0.5 the value is 2·sin 0.5 + 0.25.
			Assert.Equal (2 * Math.Sin (0.5) + 0.25, (double)tree.Execute (Params ()), 12);
			// Loading a tree back into the editor (GetText) gives text that parses to the same tree.
			Assert.True (new Parser ().Parse (new TextExpression (tree).ToString ()).Equals (new Parser ().Parse (printed)));
		}

		[Fact]
		public void SampleFunctionEvaluatesThroughItsOwnCode () {
			var feather = Function.Feather;
			Assert.Equal (3f, feather.Z (1.5f, 0), 5);
			Assert.Equal (3f, feather.X (0, 0), 4);
			// After SetTime(0.1) the expected values equal 3·cos(u + 5t) at u = 0 and 3·sin(u +
			// 5t) at u = 1, since 5t is 0.5.
			feather.SetTime (0.1);
			Assert.Equal (3 * Math.Cos (0.5), feather.X (0, 0), 4);
			Assert.Equal (3 * Math.Sin (1.5), feather.Y (1, 0), 4);
		}

		[Fact]
		public void SettingsSaveAndLoadRoundTrip () {
			var old = Environment.GetEnvironmentVariable ("XDG_DATA_HOME");
			var dir = Path.Combine (Path.GetTempPath (), "graph3d-settings-" + Guid.NewGuid ());
			// Settings are expected to save under this fresh folder, so the test neither reads nor
			// overwrites real settings.
			Environment.SetEnvironmentVariable ("XDG_DATA_HOME", dir);
			try {
				var settings = Settings.Default;
				settings.AngleMeasurement = AngleMeasurement.Gra;
				settings.LastFunctionF = Function.IntersectionExample;
				settings.LastFunctionG = Function.ImplicitCurve;
				settings.Save ();
				var loaded = Settings.Load ();
				// Gra was set and Gradian is read back, so both names stand for the same unit.
				Assert.Equal (AngleMeasurement.Gradian, loaded.AngleMeasurement);
				Assert.Equal (settings.LastFunctionF, loaded.LastFunctionF.Copy ());
				Assert.Equal (settings.LastFunctionG, loaded.LastFunctionG.Copy ());
				Assert.Equal (settings.StoreItems.Count, loaded.StoreItems.Count);
			} finally {
				// The variable is restored and the folder deleted even when an assertion fails.
				Environment.SetEnvironmentVariable ("XDG_DATA_HOME", old);
				if (Directory.Exists (dir))
					Directory.Delete (dir, true);
			}
		}
	}
}
