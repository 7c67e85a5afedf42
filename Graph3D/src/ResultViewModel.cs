/*
 * Turns an expression into result-table text. One constructor wraps an expression with shared x, y
 * and t parameters that GetResult sets before each evaluation. The other stores preformatted rows
 * of solve results, which GetFormattedValue(int) reads back. Row counts and the mapping from row
 * to input walk the configured ranges in unit steps, using the same loops as the lookups so
 * indexes line up.
 */
using Graph3D.ViewModels;

using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using xFunc.Maths;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Collections;
using xFunc.Maths.Extensions;

namespace Graph3D
{
	public class ResultViewModel : ViewModelBase
	{
		public static readonly char AlmostEqual = '≈';

		private IExpression exp;
		private ExpressionParameters parameters;
		private Parameter parameterX;
		private Parameter parameterY;
		private Parameter parameterT;
		private List<string> rowValues;

		/// <summary>
		/// Empty constructor for Deserialization
		/// </summary>
		public ResultViewModel ()
		{

		}

		/// <summary>
		/// Adds x, y and t once at zero; GetResult only changes their values, so it depends on this
		/// constructor having run.
		/// </summary>
		public ResultViewModel (IExpression exp, AngleMeasurement measurement)
		{
			if (exp == null)
			{
				throw new ArgumentNullException();
			}
			this.exp = exp;
			this.parameters = new ExpressionParameters();
			parameters.AngleMeasurement = measurement;
			parameterX = new Parameter ("x", 0d);
			parameterY = new Parameter ("y", 0d);
			parameterT = new Parameter ("t", 0d);
			parameters.Variables.Add (parameterX);
			parameters.Variables.Add (parameterY);
			parameters.Variables.Add (parameterT);
		}

		/// <summary>
		/// Each row is the upper-cased name, a one-based index and the formatted value, e.g.
		/// results {2, 0.5} give "X1=2" and "X2≈0.5"; exp stays null here.
		/// </summary>
		public ResultViewModel(double[] results, string variable = "X")
		{
			if (variable == null)
			{
				throw new ArgumentNullException ("variable");
			}

			this.rowValues = new List<string>();
			int count = 1;
			foreach (double result in results)
			{
				this.rowValues.Add (variable.ToUpper() + count.ToString() + GetFormattedValue(result));
				count++;
			}
			IsSolveExpression = true;
		}


		public bool IsSolveExpression { get; set; }

		#region Properties
		public string RangeText
		{
			get
			{
				var expression = ViewModelLocator.SharedLocator.Function.ExpressionF;
				IExpression parsed = null;
				try
				{
					// A parse failure leaves parsed null, which falls through to the x/y range text
					// below.
					parsed = new Processor().Parse(expression.ToString());
				}
				catch
				{
				}
				// A Solve expression shows a fixed -100 to 100 span for its variable, and uses x
				// when it has none.
				var solveExp = parsed as Solve;
				if (solveExp != null)
				{
					return GetRangeString(solveExp.Variable?.ToString() ?? "x", -100, 100);
				}
				var rangeString = GetRangeString("x", 
					0 - ViewModelLocator.SharedLocator.Range.RangeXValue, 
					ViewModelLocator.SharedLocator.Range.RangeXValue);
				// Checks the stored exp, not the text just parsed; e.g. RangeXValue 5 and
				// RangeYValue 3 give "-5≤x≤5; -3≤y≤3".
				if (HasMultipleInputParameters())
				{
					rangeString += "; " + GetRangeString("y", 
						0 - ViewModelLocator.SharedLocator.Range.RangeYValue, 
						ViewModelLocator.SharedLocator.Range.RangeYValue);
				}
				return rangeString;
			}
		}
		#endregion

		private string GetRangeString(string variable, int from, int to)
		{
			return from.ToString() + "≤" + variable + "≤" + to.ToString();
		}


		#region Functions
		/// <summary>
		/// A result that is itself an expression is executed once more; any exception leaves result
		/// null, which formats as "=n.A.". Passing false gives finite doubles '='.
		/// </summary>
		public string GetResult(double x, double y)
		{
			parameterX.Value = x;
			parameterY.Value = y;
			parameterT.Value = 0d;

			object result = null;
			try
			{
				result = exp.Execute (parameters);
				var expression = result as IExpression;
				if (expression != null)
				{
					result = expression.Execute(parameters);
				}
			}
			catch
			{
			}
			return GetFormattedValue (result, false);
		}

		/// <summary>
		/// Only x is set, so y keeps whatever the last two-argument call assigned.
		/// </summary>
		public string GetResult(double x)
		{
			parameterX.Value = x;
			parameterT.Value = 0d;

			object result = null;
			try
			{
				result = exp.Execute(parameters);
				var expression = result as IExpression;
				if (expression != null)
				{
					result = expression.Execute(parameters);
				}
			}
			catch
			{
			}
			return GetFormattedValue(result, false);
		}

		/// <summary>
		/// Only a double with no fractional part counts as exact: 3.0 gives "=3" and 2.5 gives
		/// "≈2.5"; any non-double is passed as approximated.
		/// </summary>
		protected string GetFormattedValue(object value)
		{
			bool approximated;
			if (value is double && (double)value == (int)(double)(value))
			{
				approximated = false;
			}
			else
			{
				approximated = true;
			}
			return GetFormattedValue (value, approximated);
		}

		protected string GetFormattedValue(object value, bool approximated)
		{
			char approximatedChar = approximated ? ResultViewModel.AlmostEqual : '=';

			// NaN and the infinities ignore the flag and use '='; finite doubles show up to five
			// decimals in the invariant culture.
			if (value is double)
			{
				double doubleValue = (double)value;
				if (double.IsNaN (doubleValue))
				{
					return "=" + FormatHelper.NOT_DEFINED;
				}
				if (double.IsPositiveInfinity(doubleValue))
				{
					return "=∞";
				}
				if (double.IsNegativeInfinity(doubleValue))
				{
					return "=-∞";
				}
				return approximatedChar + doubleValue.ToString("0.#####", CultureInfo.InvariantCulture);
			}
			if (value is bool)
			{
				return "=" + ((bool)value).ToString();
			}
			if (value is Complex)
			{
				return approximatedChar + FormatHelper.FormatRectangular(((Complex)value), 5, 15, 5);
			}
			if (value is string)
			{
				return approximatedChar + (string)value ?? string.Empty;
			}
			return "=n.A.";
		}

		/// <summary>
		/// Walks y in the outer loop and x in the inner, both in unit steps, so rows advance x
		/// first. With RangeX 1 and RangeY 1, row 4 is (0, 0); rows past the end give (NaN, NaN).
		/// </summary>
		public Tuple<double, double> GetRow(int row)
		{
			double from = 0 - Settings.Current.RangeX;
			double to = Settings.Current.RangeX;
			double stepX = 1;

			double fromY = 0 - Settings.Current.RangeY;
			double toY = Settings.Current.RangeY;
			double stepY = 1;

			if (from > to)
			{
				Helper.Swap(ref from, ref to);
			}
			if (fromY > toY)
			{
				Helper.Swap(ref fromY, ref toY);
			}

			int count = 0;
			for (double yPos = fromY; yPos <= toY; yPos += stepY)
			{
				for (double xPos = from; xPos <= to; xPos += stepX)
				{
					if (row == count)
					{
						return new Tuple<double, double>(xPos, yPos);
					}
					count++;
				}
			}
			return new Tuple<double, double>(double.NaN, double.NaN);
		}

		/// <summary>
		/// Repeats GetRow's loops so the counts match; RangeX 2 and RangeY 1 give 5 × 3 = 15.
		/// </summary>
		public int GetRowForXYCount()
		{
			double from = 0 - Settings.Current.RangeX;
			double to = Settings.Current.RangeX;
			double stepX = 1;

			double fromY = 0 - Settings.Current.RangeY;
			double toY = Settings.Current.RangeY;
			double stepY = 1;

			if (from > to)
			{
				Helper.Swap (ref from, ref to);
			}
			if (fromY > toY)
			{
				Helper.Swap (ref fromY, ref toY);
			}

			int count = 0;
			for (double yPos = fromY; yPos <= toY; yPos += stepY)
			{
				for (double xPos = from; xPos <= to; xPos += stepX)
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// The x-only count reads Graph3DGame.Current.RangeX, while the x/y count reads
		/// Settings.Current.
		/// </summary>
		public virtual int GetRowCount ()
		{
			if (!HasMultipleInputParameters())
			{
				return GetRowForXCount ();
			}
			return GetRowForXYCount ();
		}



		/// <summary>
		/// Counts unit steps from From to To inclusive, without using Steps; From -5 and To 5 give
		/// 11.
		/// </summary>
		public int GetRowForXCount()
		{
			Range rangeX = Graph3DGame.Current.RangeX;
			int count = 0;
			for (double pos = rangeX.From; pos <= rangeX.To; pos = pos + 1)
			{
				count++;
			}
			return count;
		}

		/// <summary>
		/// Same walk as GetRowForXCount, so row i is From + i; an index past the end gives NaN.
		/// </summary>
		public double GetXForRow(int row)
		{
			Range rangeX = Graph3DGame.Current.RangeX;
			int count = 0;
			for (double pos = rangeX.From; pos <= rangeX.To; pos = pos + 1)
			{
				if (count == row)
				{
					return pos;
				}
				count++;
			}
			return double.NaN;
		}

		/// <summary>
		/// Returns empty when the instance was built without solve results or the index is past the
		/// last row.
		/// </summary>
		public string GetFormattedValue(int rowIndex)
		{
			if (rowValues == null || rowIndex >= rowValues.Count)
			{
				return string.Empty;
			}
			return rowValues [rowIndex];
		}

		public bool HasMultipleInputParameters()
		{
			return exp != null && Parser.HasVar(exp, new Variable("y"));
		}
		#endregion
	}
}
