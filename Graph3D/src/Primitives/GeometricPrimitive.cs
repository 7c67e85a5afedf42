/*
 * A subclass constructor fills the vertex and index lists through AddVertex, AddIndex and AddDisc.
 * Initialize must then run once to copy the lists into GPU buffers and create a lit BasicEffect.
 * Draw needs Initialize first, because the effect and buffers only exist after it. Each Draw sets
 * its own depth, blend and rasterizer states before drawing.
 */
using System.Collections.Generic;
using Graph3D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Primitives
{
    /// <summary>
    /// A lit solid built from vertices and triangle indices in the constructor; Initialize uploads it.
    /// </summary>
    public abstract class GeometricPrimitive
    {
        private readonly List<VertexPositionNormalColor> vertices = new List<VertexPositionNormalColor>();
        private readonly List<ushort> indices = new List<ushort>();
        private VertexBuffer vertexBuffer;
        private IndexBuffer indexBuffer;
        private BasicEffect effect;

        /// <summary>
        /// This is the index the next added vertex will get, which lets AddDisc address the
        /// vertices it is about to add.
        /// </summary>
        protected int CurrentVertex => vertices.Count;

        protected void AddVertex(Vector3 position, Vector3 normal)
        {
            // Every vertex is white; the visible colour comes from DiffuseColor, set in Draw.
            vertices.Add(new VertexPositionNormalColor(position, normal, Vector3.One));
        }

        protected void AddIndex(int index)
        {
            // Indices are stored as 16 bits to match the SixteenBits index buffer, so they must
            // stay below 65536.
            indices.Add((ushort)index);
        }

        /// <summary>
        /// Point i of a circle of n points in the XZ plane.
        /// </summary>
        protected static Vector3 Circle(int i, int n)
        {
            // For example, n = 4 and i = 1 give an angle of π/2, so the point is (0, 0, 1).
            float angle = i * MathHelper.TwoPi / n;
            return new Vector3((float)System.Math.Cos(angle), 0, (float)System.Math.Sin(angle));
        }

        /// <summary>
        /// A disc of the given radius at height y, facing along normal.
        /// </summary>
        protected void AddDisc(int tessellation, float y, float radius, Vector3 normal)
        {
            // A centre vertex is added first, then one rim vertex per step. Triangle i joins the
            // centre, rim i and rim i + 1, wrapping to the first rim vertex; with n = 3 and centre
            // 10 the triangles are (10,11,12), (10,12,13) and (10,13,11).
            int center = CurrentVertex;
            AddVertex(new Vector3(0, y, 0), normal);
            for (int i = 0; i < tessellation; i++)
            {
                AddVertex(Circle(i, tessellation) * radius + new Vector3(0, y, 0), normal);
                AddIndex(center);
                AddIndex(center + 1 + i);
                AddIndex(center + 1 + (i + 1) % tessellation);
            }
        }

        public void Initialize(GraphicsDevice graphicsDevice)
        {
            // The buffers are sized from the lists as they are at this call; anything added later
            // is not uploaded.
            vertexBuffer = new VertexBuffer(graphicsDevice, typeof(VertexPositionNormalColor), vertices.Count, BufferUsage.None);
            vertexBuffer.SetData(vertices.ToArray());
            indexBuffer = new IndexBuffer(graphicsDevice, IndexElementSize.SixteenBits, indices.Count, BufferUsage.None);
            indexBuffer.SetData(indices.ToArray());
            effect = new BasicEffect(graphicsDevice);
            // Default lighting shades by the vertex normals, so the normals built in the
            // constructors decide the shading.
            effect.EnableDefaultLighting();
        }

        /// <summary>
        /// Draws in the colour's RGB; its alpha below 255 blends.
        /// </summary>
        public void Draw(Matrix world, Matrix view, Matrix projection, Color color)
        {
            effect.World = world;
            effect.View = view;
            effect.Projection = projection;
            effect.DiffuseColor = color.ToVector3();
            // For example, A = 128 gives an alpha of 128 / 255 ≈ 0.502.
            effect.Alpha = color.A / 255f;

            GraphicsDevice device = effect.GraphicsDevice;
            device.DepthStencilState = DepthStencilState.Default;
            // Blending is turned on only for a translucent colour; a colour with A = 255 draws
            // opaque.
            device.BlendState = color.A < 255 ? BlendState.AlphaBlend : BlendState.Opaque;
            // Culling is off, so both sides of each triangle show whatever the winding order.
            device.RasterizerState = RasterizerState.CullNone;
            device.SetVertexBuffer(vertexBuffer);
            device.Indices = indexBuffer;

            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Every three indices make one triangle, so the primitive count is indices.Count /
                // 3.
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, indices.Count / 3);
            }
        }
    }
}
