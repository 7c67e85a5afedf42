/*
 * Holds a point in graph coordinates together with its mapped 2D drawing position, and tests it
 * against a ray or a touch.
 */
using Microsoft.Xna.Framework;

namespace Graph3D.Graphs
{
    public class IntersectionPoint
    {
        private const float radius = 5f;

        public IntersectionPoint(Vector2 mappedLocation, double x, double y)
        {
            this.XValue = x;
            this.YValue = y;
            this.MappedLocation = mappedLocation;
        }

        public double XValue { get; set; }
        public double YValue { get; set; }


        public Vector2 MappedLocation { get; set; }
        public bool IsSelected { get; set; } = false;


        /// <summary>
        /// Builds a sphere of the given radius at the mapped location, with z set to 0. It returns
        /// the distance along the ray to that sphere, or null if the ray misses it.
        /// </summary>
        public float? Intersects(Ray ray, float radius)
        {
            var boundingSphere = new BoundingSphere(new Vector3(MappedLocation.X, MappedLocation.Y, 0), radius);
            return ray.Intersects(boundingSphere);
        }

        /// <summary>
        /// Compares squared distances, so no square root is needed. A point on the rim counts as
        /// inside: center (0,0), touch (3,4) and radius 5 give 25 &lt;= 25.
        /// </summary>
        private bool IsPointInside(Vector2 centerPoint, Vector2 touchPoint, float radius)
        {
            return (touchPoint.X - centerPoint.X) * (touchPoint.X - centerPoint.X) + (touchPoint.Y - centerPoint.Y) *
                   (touchPoint.Y - centerPoint.Y) <= radius * radius;
        }
    }
}
