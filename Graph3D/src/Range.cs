using System;
using System.Xml.Serialization;

namespace Graph3D {
	public struct Range {

		#region Static Fields
		[XmlIgnore]
		public static readonly Range DefaultPolar = new Range (0, 2, 100);
		[XmlIgnore]
		public static readonly Range DefaultCartesian = new Range (-5, 5, 100);
		#endregion

		#region Fields
		/// <summary>
		/// The inclusive lower bound of the range.
		/// </summary>
		public double From;
		/// <summary>
		/// The inclusive upper bound of the range.
		/// </summary>
		public double To;
		/// <summary>
		/// The amount of steps to increase the value each time.
		/// </summary>
		public int Steps;
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="Graph3D.Range"/> struct.
		/// </summary>
		/// <param name='from'>
		/// The inclusive lower bound of the range.
		/// </param>
		/// <param name='toInclusive'>
		/// The inclusive upper bound of the range.
		/// </param>
		/// <param name='steps'>
		/// The amount of steps to increase the value each time.
		/// </param>
		/// <exception cref='ArgumentOutOfRangeException'>
		/// 'toInclusive' is not greater than 'from'<br />
		/// -or-<br />
		/// 'steps' is not greater than zero.
		/// </exception>
		public Range (double from, double toInclusive, int steps = 100) {
			// To must be strictly above From and steps positive, so Step is always a positive,
			// finite value for a constructed range.
			if (toInclusive <= from)
				throw new ArgumentOutOfRangeException ("'toInclusive' must be greater than 'from'.");
			if (steps <= 0)
				throw new ArgumentOutOfRangeException ("'steps' must be greater than 0.");

			From = from;
			To = toInclusive;
			Steps = steps;
		}

		public Range (double from, double toInclusive, FunctionType fnType, Axis? axis = null)
			: this (from, toInclusive, ComputeStepSize ((int) Math.Floor (from), (int) Math.Ceiling (toInclusive), fnType, axis)) { }

		#endregion

		#region Properties
		[XmlIgnore]
		public double Step {
			get {
				return GetStepValue ();
			}
		}

		#endregion

		#region Methods

		public int Count () {
			// A default Range has Steps 0, which makes Step NaN, and this check then returns 0.
			if (!(Step > 0))
				return 0;
			// Same as (To-From)/Step + 1 then rounded up: From=-5, To=5, Steps=100 gives Step 0.1
			// and 101 values.
			return (int) Math.Ceiling ((To - From) * (1d / Step) + 1);
		}

		/// <summary>
		/// For each value
		/// </summary>
		/// <param name='forAction'>
		/// For action.
		/// </param>
		/// <exception cref='ArgumentNullException'>
		/// Is thrown when an argument passed to a method is invalid because it is <see langword="null" /> .
		/// </exception>
		public void ForRange (Action<double> forAction) {
			if (forAction == null)
				throw new ArgumentNullException ();

			// Accumulating Step in floating point can drift, so the last value near To may be
			// skipped.
			for (double d = From; d <= To; d += Step) {
				forAction.Invoke (d);
			}
		}


		private double GetStepValue () {
			return (To - From) / Steps;
		}

		public Range ToDegree () {
			// From and To are treated as multiples of pi, so DefaultPolar (0 to 2) becomes 0 to
			// 360 degrees.
			double from = RadToDeg (From * Math.PI);
			double to = RadToDeg (To * Math.PI);
			return new Range (from, to, Steps);
		}

		private static int ComputeStepSize (int lowerValue, int upperValue, FunctionType fnType, Axis? axis = null) {
			switch (fnType) {
			case FunctionType.FuncFX:
			case FunctionType.Implicit2D:
			case FunctionType.Contour2D:
				return 2000;

			case FunctionType.FuncFXY:
			case FunctionType.FuncUV:
				return 100;
			case FunctionType.Param2D:
				return 1000;
			case FunctionType.Polar:
				// 180 steps per unit of distance, capped at 2880; e.g. 0 to 2 gives 360 steps.
				return (int) Math.Min (Microsoft.Xna.Framework.MathHelper.Distance (lowerValue, upperValue) * 180d, 720 * 4);
			case FunctionType.Sphere:
				return (int) Math.Min (Microsoft.Xna.Framework.MathHelper.Distance (lowerValue, upperValue) * 36d, 720 * 4);
			case FunctionType.Vector2D:
				return 10;
			case FunctionType.Vector3D:
				if (axis == Axis.Z)
				{
					return 10;
				}
				return 5;
			case FunctionType.Implicit3D:
				return 1;
			default:
				throw new NotSupportedException ();
			}
		}
		#endregion

		public override int GetHashCode () {
			// Equality and hashing both use the ToString text, so two ranges are equal exactly
			// when their printed From, To and Steps match.
			return ToString ().GetHashCode ();
		}

		public override bool Equals (object obj) {
			return ToString ().Equals (obj?.ToString ());
		}

		public override string ToString () {
			return string.Format("[Range: From={0}, To={1}, Steps={2}]", From, To, Steps);
		}

		private static double Distance (double value1, double value2) {
			return Math.Abs (value1 - value2);
		}

		private static double RadToDeg (double radians) {
			return radians * (180.0 / Math.PI);
		}
	}
}
