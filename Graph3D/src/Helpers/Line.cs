/*
 * Holds one contour segment as two endpoints in float coordinates; ContourHelper sets both Z
 * values to the contour level and reads Z1 back to recover it.
 */
using Microsoft.Xna.Framework;

namespace Graph3D.Helpers
{
    public struct Line
    {
        public Line(float x1, float y1, float z1, float x2, float y2, float z2)
        {
            X1 = x1;
            Y1 = y1;
            Z1 = z1;
            X2 = x2;
            Y2 = y2;
            Z2 = z2;
        }

        public Line(Vector3 p1, Vector3 p2)
        {
            X1 = p1.X;
            Y1 = p1.Y;
            Z1 = p1.Z;
            X2 = p2.X;
            Y2 = p2.Y;
            Z2 = p2.Z;
        }

        public float X1 { get; set; }
        public float Y1 { get; set; }
        public float Z1 { get; set; }
        public float X2 { get; set; }
        public float Y2 { get; set; }
        public float Z2 { get; set; }

        /// <summary>
        /// P1 and P2 build new vectors from the stored floats on each read, so changing a returned
        /// vector leaves the Line unchanged.
        /// </summary>
        public Vector3 P1 => new Vector3(X1, Y1, Z1);
        public Vector3 P2 => new Vector3(X2, Y2, Z2);
    }
}
