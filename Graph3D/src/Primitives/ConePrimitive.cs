using Microsoft.Xna.Framework;

namespace Primitives
{
    /// <summary>
    /// A cone with its base circle at the origin in the XZ plane and its tip at height along +Y,
    /// moved by tipOffset in X and Z; capped closes the base.
    /// </summary>
    public class ConePrimitive : GeometricPrimitive
    {
        public ConePrimitive(float height, float diameter, int tessellation, Vector2 tipOffset, bool capped)
        {
            float radius = diameter / 2;
            var tip = new Vector3(tipOffset.X, height, tipOffset.Y);

            for (int i = 0; i < tessellation; i++)
            {
                Vector3 c = Circle(i, tessellation);
                Vector3 normal = Vector3.Normalize(new Vector3(c.X * height, radius, c.Z * height));
                AddVertex(c * radius, normal);
                AddVertex(tip, normal);

                AddIndex(i * 2);
                AddIndex(i * 2 + 1);
                AddIndex((i + 1) % tessellation * 2);
            }

            if (capped)
            {
                AddDisc(tessellation, 0, radius, Vector3.Down);
            }
        }
    }
}
