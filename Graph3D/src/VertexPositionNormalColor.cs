/*
 * Defines a custom vertex format of three Vector3 fields laid out back to back. The
 * VertexDeclaration tells MonoGame where each field lies and what it means when buffers of this
 * type are created.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Graph3D
{
    /// <summary>
    /// Vertex with a position, a normal and a colour, all three as Vector3 (36 bytes).
    /// </summary>
    public struct VertexPositionNormalColor : IVertexType
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector3 Color;

        /// <summary>
        /// The offsets 0, 12 and 24 follow from 12 bytes per Vector3 and the order of the fields.
        /// Reordering or resizing the fields without changing these offsets would garble the
        /// vertices.
        /// </summary>
        public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
            new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
            new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
            new VertexElement(24, VertexElementFormat.Vector3, VertexElementUsage.Color, 0));

        public VertexPositionNormalColor(Vector3 position, Vector3 normal, Vector3 color)
        {
            Position = position;
            Normal = normal;
            Color = color;
        }

        /// <summary>
        /// MonoGame reads the layout through this interface member; it returns the shared static
        /// declaration.
        /// </summary>
        VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;
    }
}
