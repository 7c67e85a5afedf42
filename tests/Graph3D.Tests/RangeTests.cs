/*
 * Checks Range point counts and step counts for each function type, an empty default Range, and
 * the degree conversion of the polar default.
 */
using Graph3D;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Graph3D.Tests {
	public class RangeTests {
		[Fact]
		public void RangeCountsAndStepsByFunctionType () {
			Assert.Equal (101, Range.DefaultCartesian.Count ());
			Assert.Equal (0, default (Range).Count ());
			Assert.Equal (360, new Range (0, 2, FunctionType.Polar).Steps);
			// The same span gives 10 steps on the Z axis but 5 without an axis.
			Assert.Equal (10, new Range (-5, 5, FunctionType.Vector3D, Axis.Z).Steps);
			Assert.Equal (5, new Range (-5, 5, FunctionType.Vector3D).Steps);
			var deg = Range.DefaultPolar.ToDegree ();
			Assert.Equal (360, deg.To, 6);
		}
	}
}
