/*
 * Collects vertices (position, normal, colour) and 16-bit triangle indices in lists, copies them
 * into GPU buffers, and draws them as a triangle list. Callers add vertices with AddVertex, read
 * CurrentVertex to learn the index the next vertex will get, and add indices in groups of three.
 * InitializePrimitive must run before either Draw overload, because both use the buffers and the
 * BasicEffect it creates. The matrix overload of Draw sets up the BasicEffect and blend state,
 * then hands off to Draw(Effect). Dispose frees the GPU objects; the finalizer path frees nothing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Graph3D.Primitives
{
    public class MarchingCubesPrimitive : IDisposable
    {
        private VertexBuffer vertexBuffer;
        private IndexBuffer indexBuffer;
        private BasicEffect basicEffect;
        private List<VertexPositionNormalColor> vertices = new List<VertexPositionNormalColor>();
        private List<ushort> indices = new List<ushort>();

        public bool IsDrawable { get; set; }

        public int VertexCount
        {
            get
            {
                return vertices.Count;
            }
        }
        
        public void AddVertex(Vector3 position, Vector3 normal, Vector3 color)
        {
            vertices.Add(new VertexPositionNormalColor(position, normal, color));
        }

        /// <summary>
        /// An index above 65535 is clamped to ushort.MaxValue, so 70000 is stored as 65535. A
        /// negative index makes the checked cast throw OverflowException.
        /// </summary>
        public void AddIndex(int index)
        {
            if (index > ushort.MaxValue)
                index = ushort.MaxValue;
            indices.Add(checked((ushort)index));
        }

        /// <summary>
        /// Returns the same count as VertexCount, which is the index the next AddVertex call will
        /// occupy. For example, after three vertices the next one is index 3.
        /// </summary>
        public int CurrentVertex
        {
            get
            {
                return vertices.Count;
            }
        }

        /// <summary>
        /// Snapshots the lists as they are now into buffers sized to their counts. Vertices or
        /// indices added later are not uploaded until this runs again.
        /// </summary>
        public void InitializePrimitive(GraphicsDevice graphicsDevice)
        {
            // A later upload replaces the buffers and the effect of the previous one.
            vertexBuffer?.Dispose();
            indexBuffer?.Dispose();
            basicEffect?.Dispose();

            // Create a buffer to hold the vertices
            vertexBuffer = new VertexBuffer(graphicsDevice, typeof(VertexPositionNormalColor), vertices.Count, BufferUsage.None);
            vertexBuffer.SetData(vertices.ToArray());

            // Create a buffer to hold indices
            indexBuffer = new IndexBuffer(graphicsDevice, IndexElementSize.SixteenBits, indices.Count, BufferUsage.None);
            indexBuffer.SetData(indices.ToArray());

            // Create a BasicEffect, which will be used to render the primitive.
            basicEffect = new BasicEffect(graphicsDevice);
        }

        ~MarchingCubesPrimitive()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only a true disposing argument frees the buffers and the effect, so the finalizer call
        /// does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (vertexBuffer != null)
                    vertexBuffer.Dispose();

                if (indexBuffer != null)
                    indexBuffer.Dispose();

                if (basicEffect != null)
                    basicEffect.Dispose();
            }
        }

        /// <summary>
        /// Culling is turned off, so triangles show whichever way they face. Each pass draws
        /// indices.Count / 3 triangles: 9 indices give 3 triangles, and 10 indices also give 3,
        /// because a leftover index is ignored.
        /// </summary>
        public void Draw(Effect effect)
        {
            GraphicsDevice graphicsDevice = effect.GraphicsDevice;

            // Draw the object
            graphicsDevice.SetVertexBuffer(vertexBuffer);
            graphicsDevice.Indices = indexBuffer;
            graphicsDevice.RasterizerState = RasterizerState.CullNone;

            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                int primitiveCount = indices.Count / 3;
                graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, primitiveCount);
            }
        }

        /// <summary>
        /// Only the alpha of color is used; the RGB shading comes from the vertex colours. For
        /// example, A = 128 gives Alpha ≈ 0.502 with AlphaBlend, and A = 255 gives Alpha 1 with
        /// Opaque blending.
        /// </summary>
        public void Draw(Matrix world, Matrix view, Matrix projection, Color color)
        {
            // Set BasicEffect parameters.
            basicEffect.World = world;
            basicEffect.View = view;
            basicEffect.Projection = projection;
            basicEffect.Alpha = color.A / 255.0f;
            basicEffect.VertexColorEnabled = true;

            GraphicsDevice graphicsDevice = basicEffect.GraphicsDevice;

            graphicsDevice.DepthStencilState = DepthStencilState.Default;
            
            if (color.A < 255)
            {
                graphicsDevice.BlendState = BlendState.AlphaBlend;
            }
            else
            {
                graphicsDevice.BlendState = BlendState.Opaque;
            }

            Draw(basicEffect);
        }
    }
}
