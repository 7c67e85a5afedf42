/*
 * Holds label strings for one result-table row, with inputs shown to two decimals; the one-input
 * constructor puts the result in FormattedY and leaves FormattedZ unset.
 */
using xFunc.Maths.Expressions;

namespace Graph3D
{
	public class ResultTableViewCell
	{
		public ResultTableViewCell ()
		{

		}

		public ResultTableViewCell (double x, double y, string result)
		{
			FormattedX = "x=" + x.ToString ("0.00");
			FormattedY = "y=" + y.ToString ("0.00");
			FormattedZ = "z=f(x,y)" + result;
		}

		public ResultTableViewCell (double x, string result)
		{
			FormattedX = "x=" + x.ToString ("0.00");
			FormattedY = "y=f(x)" + result;
		}

		public string FormattedX { get; set; }
		public string FormattedY { get; set; }
		public string FormattedZ { get; set; }

	}
}
