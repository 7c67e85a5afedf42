using System;
using Microsoft.Xna.Framework;

namespace Graph3D.Helpers
{
    // Provides methods used for converting colors, etc.
    public static class ColorHelper
    {
        /// <summary>
        /// The float Color constructor takes components in 0..1.
        /// </summary>
        public static Color ToColor(this Vector3 v)
        {
            return new Color(v.X, v.Y, v.Z);
        }

        // Blends a color based on the normalized value
        public static Color BlendColor(Color[] colors, float v)
        {
            if (colors.Length == 0) throw new ArgumentOutOfRangeException();
            // The early returns keep v inside [0, 1) below, so colors[i + 1] stays in range.
            if (colors.Length == 1 || v == 0)
                return colors[0];
            if (v >= 1)
                return colors[colors.Length - 1];

            // the value that divides the data in equal parts
            // 0 - black - white - 1
            // => 1 + colors.Length - 1 values
            var unit = (double)1 / (colors.Length - 1);
            // Fully qualified to avoid this namespace's own MathHelper. Negative values are
            // clamped to 0 and land in the first segment.
            v = Microsoft.Xna.Framework.MathHelper.Clamp(v, 0, 1);

            // go through color array
            var start = 0d;
            for (int i = 0; i < colors.Length; i++)
            {
                // if normalized value is bigger than
                // start and smaller than start + blend unit,
                // start and end colors are found
                if (v >= start && v < start + unit)
                {
                    // Example: three colours with v = 0.75 gives unit 0.5 and segment 1, so the
                    // result is halfway from colors[1] to colors[2].
                    return Color.Lerp(colors[i], colors[i + 1], 
                        Helper.MapRange(v, (float)start, (float)(start + unit), 0f, 1f));
                }
                // for next iteration
                start += unit;
            }

            // normally never reached, just in case
            return Color.Black;
        }
    }
}
