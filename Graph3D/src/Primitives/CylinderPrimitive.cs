/*
 * Builds the side from tessellation quads, each made of two triangles over a top and a bottom rim
 * vertex with an outward radial normal. Two discs then close the ends with their own vertices, so
 * the caps get flat up and down normals. That gives 4·tessellation + 2 vertices in all.
 */
using Microsoft.Xna.Framework;

namespace Primitives
{
    /// <summary>
    /// A closed cylinder along Y, centred on the origin.
    /// </summary>
    public class CylinderPrimitive : GeometricPrimitive
    {
        public CylinderPrimitive(float height, float diameter, int tessellation)
        {
            float radius = diameter / 2;
            var top = new Vector3(0, height / 2, 0);

            for (int i = 0; i < tessellation; i++)
            {
                Vector3 normal = Circle(i, tessellation);
                AddVertex(normal * radius + top, normal);
                AddVertex(normal * radius - top, normal);

                // This wraps the last quad back to the first pair; with tessellation 4, i = 3
                // joins vertices 6, 7 to 0, 1.
                int next = (i + 1) % tessellation;
                AddIndex(i * 2);
                AddIndex(i * 2 + 1);
                AddIndex(next * 2);
                AddIndex(i * 2 + 1);
                AddIndex(next * 2 + 1);
                AddIndex(next * 2);
            }

            AddDisc(tessellation, height / 2, radius, Vector3.Up);
            AddDisc(tessellation, -height / 2, radius, Vector3.Down);
        }
    }
}
