using System;
using Microsoft.Xna.Framework;

namespace Graph3D.Helpers
{
    // Provides some helper functionality for calculating math stuff. Obviously.
    public static class MathHelper
    {
        // Calculates the absolute distance of two values.
        public static double Distance(double value1, double value2)
        {
            return Math.Abs(value1 - value2);
        }

        // Calculates the absolute distance of two values.
        public static float Distance(float value1, float value2)
        {
            return Math.Abs(value1 - value2);
        }

        // Calculates the angle, that defines the line, of two vectors.
        public static double AngleBetween(Vector2 v1, Vector2 v2)
        {
            // This is the direction of the line from v1 to v2, measured from +X, in degrees within
            // -180..180. Example: (0,0) to (0,1) gives 90.
            return Math.Atan2(v2.Y - v1.Y, v2.X - v1.X) * (180 / Math.PI);
        }

        // Rotates a 2D vector by the specified degree.
        public static Vector2 Rotate(Vector2 v, double angle)
        {
            // Angle is in degrees. Positive angles turn +X toward +Y. Example: (1,0) by 90 gives
            // about (0,1).
            return Rotate(Vector2.Zero, v, angle);
        }

        // Rotates a 2d vector by the specified degree from the specified origin.
        public static Vector2 Rotate(Vector2 origin, Vector2 vector, double angle)
        {
            // cos and sin need the angle in radian
            var angleInRadian = Math.PI / 180 * angle;

            var cos = Math.Cos(angleInRadian);
            var sin = Math.Sin(angleInRadian);

            var v = vector - origin; // translate vector to local origin point
            // calculate rotation of x and y, more performant than creating a rota matrix and multiply it
            return origin + new Vector2((float)(cos * v.X - sin * v.Y), (float)(sin * v.X + cos * v.Y));
        }

        // compares two double values based on a precision delta.
        public static bool AreEqual(double x, double y, double delta = 0.0000000000001)
        {
            // Absolute tolerance, inclusive at exactly delta. It does not scale with the size of
            // the values.
            return Math.Abs(x - y) <= delta;
        }
    }
}
