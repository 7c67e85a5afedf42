/*
 * Carries the name of the parameter whose range changed; a null name throws.
 */
using System;

namespace Graph3D
{
	public class RangeChangedEventArgs : EventArgs
	{
		public RangeChangedEventArgs(string variable)
		{
			if (variable == null)
			{
				throw new ArgumentNullException();
			}
			Variable = variable;
		}

		public string Variable { get; private set; }
	}
}
