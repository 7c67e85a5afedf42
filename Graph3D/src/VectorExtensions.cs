/*
 * NaN checks for XNA vectors: each returns true as soon as any component is NaN, and false
 * otherwise.
 */
using Microsoft.Xna.Framework;

namespace Graph3D
{
    public static class VectorExtensions
    {
        public static bool ContainsNaN(this Vector2 v)
        {
            return float.IsNaN(v.X) || float.IsNaN(v.Y);
        }

        public static bool ContainsNaN(this Vector3 v)
        {
            return float.IsNaN(v.X) || float.IsNaN(v.Y) || float.IsNaN(v.Z);
        }
    }
}
