/*
 * Checks that formulas entered through the keypad's editing calls produce text the xFunc parser
 * reads and evaluates correctly. Typing goes through InputExtensions' focused expression, so each
 * TextExpression is focused before anything is inserted, and nested inserts continue in whatever
 * expression is focused next. The second test evaluates a store sample's piecewise branches and
 * then reloads the sample into the editor many times to see that the text stays the same.
 */
using System;
using System.Linq;
using Graph3D;
using xFunc.Maths;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Collections;
using xFunc.Maths.Expressions.Matrices;
using xFunc.Maths.Expressions.Programming;
using xFunc.Maths.Extensions;
using Xunit;

namespace Graph3D.Tests {
	public class MatrixTests {
		// Types each cell's digits into the focused cell and moves on with the cursor key, as the keypad does.
		static void TypeCells (params string[] cells) {
			foreach (var cell in cells) {
				foreach (var c in cell)
					((TextExpression) InputExtensions.GetFocusedExpression ()).Insert (c);
				InputExtensions.CursorRight ();
			}
		}

		/// <summary>
		/// Parses the editor's text and runs it with no parameters, so the text must not use
		/// variables.
		/// </summary>
		static object Evaluate (TextExpression text) => new Parser ().Parse (text.ToString ()).Execute ();

		/// <summary>
		/// Turns a matrix result into rows of doubles; every cell must be a Number.
		/// </summary>
		static double[][] Cells (object value) =>
			((Matrix) value).Arguments.Select (row => row.Arguments.Select (c => ((Number) c).Value).ToArray ()).ToArray ();

		[Fact]
		public void MatrixEnteredOnTheKeypadEvaluates () {
			var text = new TextExpression ();
			text.Focus ();
			text.InsertMatrix (2, 2);
			TypeCells ("1", "2", "3", "4");
			Assert.Equal ("{{1, 2}, {3, 4}}", text.ToString ());
			Assert.Equal ("{{1, 2}, {3, 4}}", new Parser ().Parse (text.ToString ()).ToString ());
			Assert.Equal (new[] { new[] { 2.0, 4 }, new[] { 6.0, 8 } }, Cells (new Parser ().Parse (text + "*2").Execute ()));

			var det = new TextExpression ();
			det.Focus ();
			det.InsertDeterminant ();
			((TextExpression) InputExtensions.GetFocusedExpression ()).InsertMatrix (2, 2);
			TypeCells ("1", "2", "3", "4");
			// The determinant of {{1, 2}, {3, 4}} is 1·4 − 2·3 = −2.
			Assert.Equal (-2.0, (double) Evaluate (det), 10);

			var transpose = new TextExpression ();
			transpose.Focus ();
			transpose.InsertTranspose (2, 2);
			TypeCells ("1", "2", "3", "4");
			Assert.Equal (new[] { new[] { 1.0, 3 }, new[] { 2.0, 4 } }, Cells (Evaluate (transpose)));
		}

		[Fact]
		public void PiecewiseSampleTakesTheBranchOfEachSide () {
			var sample = Settings.Default.StoreItems.Single (i => i.Name == "Piecewise-defined").ExpressionF;
			// Loaded into the editor as FunctionViewModel.Load does, then parsed from the editor's text.
			var text = new TextExpression (sample.GetZExpression ());
			var piecewise = ((Equal) new Parser ().Parse (text.ToString ())).Left;
			var x = new Parameter ("x", 0);
			var parameters = new ExpressionParameters (AngleMeasurement.Radian);
			parameters.Variables.Add (x);
			x.Value = -1.5;
			// The two sides take different branches: the expected values are cos 2.25 at x = −1.5
			// and e^−2 at x = 2.
			Assert.Equal (Math.Cos (2.25), (double) piecewise.Execute (parameters), 10);
			x.Value = 2;
			Assert.Equal (Math.Exp (-2), (double) piecewise.Execute (parameters), 10);

			// A long session loads formulas into the editor again and again, some 24,000 parts in all.
			for (int i = 0; i < 4000; i++)
				text = new TextExpression (new Parser ().Parse (sample.ZFunction));
			// After 4000 reloads, the last editor text must parse to the same left side as the
			// first.
			Assert.Equal (((Equal) new Parser ().Parse (text.ToString ())).Left.ToString (), piecewise.ToString ());
		}
	}
}
