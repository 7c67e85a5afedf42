/*
 * Draws a colored quadrilateral from four corners as the triangles (X1, X2, Y1) and (Y1, X2, Y2),
 * which share the X2–Y1 edge. Initialize uploads the six vertices and creates the effect, so it
 * must run before Draw or Dispose. The public Draw derives an opacity and, if enabled, fades it by
 * the game's X rotation according to the side Reference lies on. It then passes the configured
 * effect to the protected Draw, which sets device states and issues the triangles.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Graph3D.Components
{
    public class Plane : DrawableGameComponent, IDisposable
    {
        private BasicEffect basicEffect;
        private VertexBuffer vertexBuffer;

        public Plane(Game game, Vector3 x1, Vector3 x2, Vector3 y1, Vector3 y2, Color color) : base(game)
        {
            this.Color = color;
            this.X1 = x1;
            this.X2 = x2;
            this.Y1 = y1;
            this.Y2 = y2;
        }

        public Vector3 X1 { get; private set; }

        public Vector3 X2 { get; private set; }

        public Vector3 Y1 { get; private set; }

        public Vector3 Y2 { get; private set; }

        public Color Color { get; private set; }

        public bool AlphaBlending { get; set; }

        public Vector3 Reference { get; set; }

        public override void Initialize()
        {
            this.vertexBuffer = new VertexBuffer(base.Game.GraphicsDevice, typeof(VertexPositionColor), 6, BufferUsage.None);
            this.vertexBuffer.SetData(new VertexPositionColor[]
            {
                    new VertexPositionColor(this.X1, Color),
                    new VertexPositionColor(this.X2, Color),
                    new VertexPositionColor(this.Y1, Color),
                    new VertexPositionColor(this.Y1, Color),
                    new VertexPositionColor(this.X2, Color),
                    new VertexPositionColor(this.Y2, Color),
            });

            this.basicEffect = new BasicEffect(base.Game.GraphicsDevice);

            this.basicEffect.EnableDefaultLighting();
            base.Initialize();
        }


        /// <summary>
        /// Folds any angle into [0, 360). For example, 725 gives 5, while -30 % 360 stays -30 in
        /// C#, so 360 is added to give 330.
        /// </summary>
        private float NormalizeDegrees(float degrees)
        {
            float remainder = degrees % 360f;
            if (remainder >= 0f)
            {
                return remainder;
            }
            return remainder + 360f;
        }

        public void Draw(Microsoft.Xna.Framework.GameTime gameTime, Matrix world, Matrix view, Matrix projection, float alpha)
        {
            // Because it divides by 256, a fully opaque color (A = 255) with alpha 1 gives about
            // 0.996.
            float opacity = this.Color.A / 256f * alpha;
            if (this.AlphaBlending)
            {
                float degrees = this.NormalizeDegrees(MathHelper.ToDegrees(Graph3DGame.Current.CurrentRotationX));
                // Only the first nonzero Reference component counts, X before Z, and a Reference
                // with both at zero keeps the opacity. For X < 0, angles from 190 to 350 degrees
                // are hidden. The spans 350–359.99 and 190–180 go to MapRange with their zero end
                // first, and angles below 180 keep full opacity.
                if (this.Reference.X < 0)
                {
                    if (degrees >= 350 && degrees <= 359.99f)
                    {
                        opacity = Helper.MapRange(degrees, 350, 359.99f, 0, opacity);
                    }
                    else if (degrees < 350 && degrees > 190)
                    {
                        opacity = 0;
                    }
                    else if (degrees >= 180 && degrees <= 190)
                    {
                        opacity = Helper.MapRange(degrees, 190, 180, 0, opacity);
                    }
                }
                else if (this.Reference.X > 0)
                {
                    if (degrees >= 0 && degrees <= 10)
                    {
                        opacity = Helper.MapRange(degrees, 0, 10, opacity, 0);
                    }
                    else if (degrees >= 170 && degrees <= 180)
                    {
                        opacity = Helper.MapRange(degrees, 170, 180, 0, opacity);
                    }
                    else if (degrees > 10 && degrees < 170)
                    {
                        opacity = 0;
                    }
                }
                else if (this.Reference.Z < 0)
                {
                    if (degrees >= 260 && degrees <= 270)
                    {
                        opacity = Helper.MapRange(degrees, 260, 270, 0, opacity);
                    }
                    else if (degrees < 260 && degrees > 100)
                    {
                        opacity = 0;
                    }
                    else if (degrees >= 90 && degrees <= 100)
                    {
                        opacity = Helper.MapRange(degrees, 90, 100, opacity, 0);
                    }
                }
                else if (this.Reference.Z > 0)
                {
                    if (degrees >= 80 && degrees <= 280)
                    {
                        if (degrees >= 80 && degrees <= 90)
                        {
                            opacity = Helper.MapRange(degrees, 80, 90, 0, opacity);
                        }
                        else if (degrees >= 270 && degrees <= 280)
                        {
                            opacity = Helper.MapRange(degrees, 270, 280, opacity, 0);
                        }
                    }
                    else
                    {
                        opacity = 0;
                    }
                }
            }
            this.basicEffect.World = world;
            this.basicEffect.View = view;
            this.basicEffect.Projection = projection;
            this.basicEffect.VertexColorEnabled = true;
            this.basicEffect.LightingEnabled = false;
            this.basicEffect.PreferPerPixelLighting = false;
            this.basicEffect.Alpha = opacity;

            this.Draw(this.basicEffect);
        }

        protected void Draw(Effect effect)
        {
            // With culling off both faces show, and with no depth test the plane draws over
            // earlier geometry. Alpha blending applies the effect's Alpha.
            base.Game.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            base.Game.GraphicsDevice.DepthStencilState = DepthStencilState.None;
            base.Game.GraphicsDevice.BlendState = BlendState.AlphaBlend;
            base.Game.GraphicsDevice.SetVertexBuffer(this.vertexBuffer);

            foreach (var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Two TriangleList primitives consume all six vertices.
                base.Game.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, 2);
            }
        }

        /// <summary>
        /// Hides the base Dispose and expects Initialize to have run, since both resources are
        /// disposed without null checks.
        /// </summary>
        public void Dispose()
        {
            this.basicEffect.Dispose();
            this.vertexBuffer.Dispose();
            base.Dispose();
        }
    }
}
