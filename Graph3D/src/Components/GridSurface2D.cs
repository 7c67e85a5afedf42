/*
 * Builds a flat line grid in the z = 0 plane, spanning -10 to 10 on both axes, and draws it with
 * vertex colors through a BasicEffect. Initialize allocates the vertex buffer and the effect, then
 * calls CreateGrid, which fills lineData and uploads it. Draw reads lineData, which only
 * CreateGrid sets.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using System.Windows.Controls;
using Microsoft.Xna.Framework.Graphics;
using IDrawable = System.Windows.IDrawable;

namespace Graph3D.Components
{
    public sealed class GridSurface2D : UIElement, IDrawable3D, IDrawable
    {
        private VertexPositionNormalColor[] lineData;
        private DynamicVertexBuffer lineVertexBuffer;

        private BasicEffect effect;

        private float MIN_X = -10;
        private float MAX_X = 10;
        private float STEP_X = .25f;

        private float MIN_Y = -10;
        private float MAX_Y = 10;
        private float STEP_Y = .25f;

        private static readonly Vector3 LIGHTGRAY = new Color(.5f, .5f, .5f, 1.0f).ToVector3();
        private static readonly Vector3 GRAY = new Color(.7f, .7f, .7f, 1.0f).ToVector3();
        private static readonly Vector3 BLACK = new Color(0, 0, 0, 1.0f).ToVector3();
        private static readonly Vector3 NORMAL = new Vector3(0, 1, 0);

        private static RasterizerState rasterizerState = new RasterizerState() { MultiSampleAntiAlias = false, FillMode = FillMode.Solid, CullMode = CullMode.None };

        public GridSurface2D() { }

        public override void Initialize()
        {
            base.Initialize();

            // Capacity is 26568 vertices. CreateGrid's SetData must fit in it, so widening the
            // range or shrinking the steps needs a larger count here.
            this.lineVertexBuffer = new DynamicVertexBuffer(base.GraphicsDevice, typeof(VertexPositionNormalColor), 23904 + 2664, BufferUsage.WriteOnly);

            this.effect = new BasicEffect(base.GraphicsDevice);

            // Runs after the buffer exists, because CreateGrid writes straight into
            // lineVertexBuffer.
            this.CreateGrid();

        }
        private void CreateGrid()
        {
            List<VertexPositionNormalColor> lines = new List<VertexPositionNormalColor>();
            // Counts in tenths with doubles, so x goes -100, -95, ..., 100 and X = x / 10 takes
            // the 41 values -10, -9.5, ..., 10 exactly. That lets the X == 0 and X % 1 == 0 color
            // tests match: 0 gets BLACK, whole numbers get LIGHTGRAY (channels .5), and halves
            // such as 2.5 get GRAY (channels .7).
            for (double x = MIN_X * 10; x <= MAX_X * 10; x += STEP_X * 10 * 2)
            {
                float X = (float)(x / 10);
                lines.Add(new VertexPositionNormalColor(new Vector3(X, -10, 0), NORMAL, X == 0 ? BLACK : (X % 1 == 0 ? LIGHTGRAY : GRAY)));
                lines.Add(new VertexPositionNormalColor(new Vector3(X, 10, 0), NORMAL, X == 0 ? BLACK : (X % 1 == 0 ? LIGHTGRAY : GRAY)));

                // Horizontal lines use the same tenths stepping and color rule, running from x =
                // -10 to 10 at each Y.
                for (double y = MIN_Y * 10; y <= MAX_Y * 10; y += STEP_Y * 10 * 2)
                {
                    float Y = (float)(y / 10);
                    lines.Add(new VertexPositionNormalColor(new Vector3(-10, Y, 0), NORMAL, Y == 0 ? BLACK : (Y % 1 == 0 ? LIGHTGRAY : GRAY)));
                    lines.Add(new VertexPositionNormalColor(new Vector3(10, Y, 0), NORMAL, Y == 0 ? BLACK : (Y % 1 == 0 ? LIGHTGRAY : GRAY)));
                }
            }
            this.lineData = lines.ToArray();
            this.lineVertexBuffer.SetData(lineData);
        }

        public void Draw(Microsoft.Xna.Framework.GameTime gameTime, Microsoft.Xna.Framework.Matrix world, Microsoft.Xna.Framework.Matrix view, Microsoft.Xna.Framework.Matrix projection, float alpha)
        {
            // alpha only decides whether drawing happens. The lines are drawn fully opaque through
            // effect.Alpha = 1 and BlendState.Opaque, with the default depth test, so nearer
            // geometry hides them.
            if (this.IsInitialized && this.IsVisible && alpha > 0f)
            {
                this.GraphicsDevice.RasterizerState = rasterizerState;
                this.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                this.GraphicsDevice.BlendState = BlendState.Opaque;

                this.effect.World = world;
                this.effect.View = view;
                this.effect.Projection = projection;
                this.effect.LightingEnabled = false;
                this.effect.TextureEnabled = false;
                this.effect.VertexColorEnabled = true;
                this.effect.Alpha = 1;

                this.effect.GraphicsDevice.SetVertexBuffer(this.lineVertexBuffer);
                foreach (EffectPass pass in this.effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    // Each LineList primitive consumes two consecutive vertices, so the count is
                    // half the vertex array length.
                    int primitiveCount = this.lineData.Length / 2;
                    this.effect.GraphicsDevice.DrawPrimitives(PrimitiveType.LineList, 0, primitiveCount);
                }
            }
        }

        public override void Dispose()
        {
            // The null checks cover disposal before Initialize has created the resources.
            if (this.lineVertexBuffer != null) this.lineVertexBuffer.Dispose();
            if (this.effect != null) this.effect.Dispose();
        }

    }
}
