/*
 * Checks the expression library directly, in the same order of calls the view models use.
 * Derivatives are simplified, printed, parsed back and evaluated at a point. Sums and products are
 * calculated with empty parameter sets, and solve runs with the common variables preset to 0.
 * Expected numbers are worked out by hand from the calculus rules.
 */
using System;
using System.Linq;
using xFunc.Maths;
using xFunc.Maths.Analyzers;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Collections;
using Xunit;

namespace Graph3D.Tests {
	public class CalculusTests {
		// FunctionViewModel.Derive: parse, simplify, differentiate, simplify, back to editor text.
		static double DeriveAt (string formula, double x) {
			var simplifier = new Simplifier ();
			// Clone leaves the parsed tree untouched while the simplifier rewrites the copy.
			var exp = new Parser ().Parse (formula).Clone ().Analyze (simplifier);
			var result = new Processor ().Differentiate (exp, new Variable ("x")).Analyze (simplifier);
			string text = result.ToTextExpression ().ToString ();
			var parameters = new ExpressionParameters ();
			parameters.Variables["x"] = x;
			// Reparsing the printed text checks that the derivative's text form parses back to a
			// function that evaluates correctly once x is set.
			return (double) new Parser ().Parse (text).Execute (parameters);
		}

		// FunctionViewModel.Calculate: a fresh parse executed with empty variables and functions.
		static object Calculate (string formula) {
			return new Parser ().Parse (formula).Execute (new ExpressionParameters (AngleMeasurement.Rad, new ParameterCollection (), new FunctionCollection ()));
		}

		// FunctionViewModel.SolveAsync: the common variables are preset to 0.
		static double[] Solve (string formula) {
			var parameters = new ExpressionParameters (AngleMeasurement.Rad);
			foreach (var name in new[] { "x", "y", "z", "n", "t", "u", "v", "k", "j", "a", "b", "d", "φ", "θ" })
				parameters.Variables[name] = 0;
			return (double[]) new Processor ().Parse (formula).Execute (parameters);
		}

		[Fact]
		public void DeriveAppliesProductQuotientAndChainRules () {
			// (x² sin x)' = 2x sin x + x² cos x, which at x = 1 is 2 sin 1 + cos 1; the comparison
			// uses 10 decimal places.
			Assert.Equal (2 * Math.Sin (1) + Math.Cos (1), DeriveAt ("x^2*sin(x)", 1), 10);
			// (sin x / x)' = (x cos x - sin x)/x², which at x = 2 is (2 cos 2 - sin 2)/4.
			Assert.Equal ((2 * Math.Cos (2) - Math.Sin (2)) / 4, DeriveAt ("sin(x)/x", 2), 10);
			// (sin x²)' = 2x cos x², which at x = 1.5 is 3 cos 2.25.
			Assert.Equal (Math.Cos (2.25) * 3, DeriveAt ("sin(x^2)", 1.5), 10);
		}

		[Fact]
		public void SimplifyFoldsLikeTerms () {
			foreach (var (formula, folded) in new[] { ("x+x+x", "3x"), ("2x+3x", "5x"), ("3x-x", "2x") })
				Assert.Equal (folded, new Processor ().Simplify (new Parser ().Parse (formula)).ToTextExpression ().ToString ());
		}

		[Fact]
		public void DerivativeResultIsEvaluatedAgain () {
			// ResultViewModel.GetResult executes the symbolic result a second time.
			var exp = new Parser ().Parse ("derivative(x^3, x)");
			var parameters = new ExpressionParameters ();
			parameters.Variables.Add (new Parameter ("x", 2d));
			// The first Execute returns the derivative as an expression (3x²), not a number;
			// executing that with x = 2 gives 3·4 = 12.
			var result = (IExpression) exp.Execute (parameters);
			Assert.Equal (12d, result.Execute (parameters));

			// HasMultipleResults registers every variable without a value; the n-th derivative must still come back.
			var unbound = new ExpressionParameters (AngleMeasurement.Rad);
			unbound.Variables.Add ("x");
			unbound.Variables.Add ("y");
			var second = new Parser ().Parse ("nderivative(x^3*y, 2, x)").Execute (unbound);
			// The second derivative of x³y with respect to x is 6xy, so the result keeps its
			// variables instead of becoming a number.
			Assert.True (((IExpression) second).Contains<Variable> ());
		}

		[Fact]
		public void ProductMultipliesOverItsCounter () {
			// 1·2·3·4·5 = 120.
			Assert.Equal (120d, Calculate ("product(k, 1, 5, k)"));
		}

		[Fact]
		public void SolveFindsRealRootsOfQuadratics () {
			// x² + 6 = 5x is x² - 5x + 6 = 0, whose roots 2 and 3 must come back in that order.
			Assert.Equal (new[] { 2d, 3d }, Solve ("solve(x^2+6≡5x, x)"));
		}
	}
}
