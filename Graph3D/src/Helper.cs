namespace Graph3D
{
    /// <summary>
    /// Represents a class containing some helper functions.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Maps a point from one range to another.
        /// </summary>
        /// <param name="value">A value to map.</param>
        /// <param name="leftMin">The first range minimum value.</param>
        /// <param name="leftMax">The first range maximum value.</param>
        /// <param name="rightMin">The second range minimum value.</param>
        /// <param name="rightMax">The second range maximum value.</param>
        /// <returns>A number in a range [rightMin, rightMax].</returns>
        public static float MapRange(float value, float leftMin, float leftMax, float rightMin, float rightMax)
        {
            // Example: 5 in [0, 10] mapped to [100, 200] gives 5 / 10 * 100 + 100 = 150. Nothing
            // is clamped, so a value outside the first range lands outside the second. When
            // leftMin equals leftMax, float division yields infinity or NaN rather than throwing.
            return (value - leftMin) / (leftMax - leftMin) * (rightMax - rightMin) + rightMin;
        }

        /// <summary>
        /// Maps a point from one range to another.
        /// </summary>
        /// <param name="value">A value to map.</param>
        /// <param name="leftMin">The first range minimum value.</param>
        /// <param name="leftMax">The first range maximum value.</param>
        /// <param name="rightMin">The second range minimum value.</param>
        /// <param name="rightMax">The second range maximum value.</param>
        /// <returns>A number in a range [rightMin, rightMax].</returns>
        public static double MapRange(double value, double leftMin, double leftMax, double rightMin, double rightMax)
        {
            // This behaves like the float overload. If rightMin is greater than rightMax, the
            // mapping is inverted, for example turning a y-up range into screen coordinates.
            return (value - leftMin) / (leftMax - leftMin) * (rightMax - rightMin) + rightMin;
        }

        /// <summary>
        /// Swaps the two specified values.
        /// </summary>
        /// <param name="v1">A reference which value will be changed.</param>
        /// <param name="v2">A reference which value will be changed.</param>
        public static void Swap(ref double v1, ref double v2)
        {
            double temp = v1;
            v1 = v2;
            v2 = temp;
        }
    }
}
