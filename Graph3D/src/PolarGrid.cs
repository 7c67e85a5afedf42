/*
 * Game component that draws a polar coordinate grid on the xy plane. It draws straight lines
 * through the origin every 15°, circles of radius 1 to 10 from one constant-radius PolarGraph
 * drawn at several scales, numeric axis captions and angle labels. Initialize must run before
 * Draw, because it creates the vertex buffer, the effect and the graph. Each Draw reads caption
 * alpha, axis ranges and glyph models from Graph3DGame.Current and draws every caption one glyph
 * model per character.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Graph3D.Graphs;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using xFunc.Maths;
using xFunc.Maths.Expressions;

namespace Graph3D
{
    public class PolarGrid : GameComponent
    {
        #region Constructors

        /// <summary>
        /// The device is captured here, so Initialize and Draw work with the device the game had
        /// when the component was constructed.
        /// </summary>
        public PolarGrid(Game game) : base(game)
        {
            Scale = 1f;
            GraphicsDevice = game.GraphicsDevice;
            lines = new List<VertexPositionNormalColor>();
        }

        #endregion

        #region Properties

        public float Scale { get; set; }

        public GraphicsDevice GraphicsDevice { get; private set; }

        #endregion

        #region Fields

        /// <summary>
        /// lines collects vertices on the CPU, and lineData is the array uploaded to
        /// lineVertexBuffer. Its length sets the primitive count in DrawGrid.
        /// </summary>
        private List<VertexPositionNormalColor> lines;
        private VertexPositionNormalColor[] lineData;
        private DynamicVertexBuffer lineVertexBuffer;
        private BasicEffect effect;
        private PolarGraph polarGraph;
        /// <summary>
        /// These bound the radial lines. MAX_X also gives the largest circle radius, and MIN_X the
        /// radius base for the angle labels.
        /// </summary>
        private float MIN_X = -10f;
        private float MAX_X = 10f;

        private readonly Vector3 captionColor = new Color(0.1f, 0.1f, 0.1f).ToVector3();

        #endregion

        #region Methods

        public override void Initialize()
        {
            base.Initialize();

            // The buffer must exist before CreateGrid, which uploads the line vertices into it.
            lineVertexBuffer = new DynamicVertexBuffer(GraphicsDevice, typeof(VertexPositionNormalColor), 26568, BufferUsage.WriteOnly);

            effect = new BasicEffect(GraphicsDevice);

            CreateGrid();

            // A graph of the constant 1 has radius 1, and Draw scales this single graph for every
            // circle.
            polarGraph = new PolarGraph(Game, new Parser().Parse("1"), AngleMeasurement.Radian);
            polarGraph.Initialize();

            polarGraph.Color = Color.Gray;

            polarGraph.Ranges["φ"] = new Range(0, 2, 360);
            polarGraph.Ranges["θ"] = new Range(0, 2, 360);

            // The graph is built asynchronously, and Draw skips the circles until IsLoaded is
            // true.
            polarGraph.CreateAsync();
        }

        // Draws everything
        public void Draw(GameTime gameTime, Matrix world, Matrix view, Matrix projection)
        {
            var rotationY = Graph3DGame.Current.CurrentRotationY;
            var rotationX = Graph3DGame.Current.CurrentRotationX;

            var captionAlpha = Graph3DGame.Current.CaptionAlpha;

            var rangeX = Graph3DGame.Current.RangeX;
            var rangeY = Graph3DGame.Current.RangeY;

            var models = Graph3DGame.Current.Models;

            GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            GraphicsDevice.BlendState = BlendState.AlphaBlend;
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;

            // Ten copies, scaled by r = 1 to MAX_X, are drawn at a faint alpha of 0.07.
            if (polarGraph.IsLoaded)
            {
                for (float r = 1; r <= MAX_X; r += 1)
                {
                    polarGraph.WireAlpha = 1f;
                    polarGraph.Draw(gameTime, world * Matrix.CreateScale(r), view, projection, alpha: 0.07f);
                }
            }

            DrawGrid(gameTime, world, view, projection, alpha: 1f);

            // Setting the states again makes the captions render with them, whatever the graph and
            // grid draws left on the device.
            GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            GraphicsDevice.BlendState = BlendState.AlphaBlend;
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;

            // Draw letters for axes 
            models['X'].Draw(
                 world * Matrix.CreateScale(0.0016f) *
                 Matrix.CreateTranslation(3f, -0.75f, 0),
                view, projection,
                captionColor, captionAlpha);

            var lastString = default(string);

            // Each x position from -10 to 10 gets a label from MapRange of i, with -5 and 5 as
            // source bounds and the X range. Labels below zero start one glyph width (110 units)
            // further left, and position 0 moves right by 200.
            for (int i = -10; i <= 10; i++)
            {
                var mappedValue = Helper.MapRange(i, -5, 5, (float)rangeX.From, (float)rangeX.To);

                // Non-finite values are skipped. After a label with more than two characters
                // besides '-', such as "10.0", the next position stays blank and the marker is
                // cleared, so long labels appear only at every other position.
                if (float.IsNaN(mappedValue) || float.IsInfinity(mappedValue))
                {
                    continue;
                }
                else if (lastString != null && lastString.Replace("-", string.Empty).Length > 2)
                {
                    lastString = null;
                    continue;
                }

                // Ranges ending at 5 or below get one decimal; larger ones are shown as whole
                // numbers.
                var decimalPlaces = rangeX.To <= 5 ? "0.0" : "0";

                var title = Math.Round(mappedValue, 1).ToString(decimalPlaces, CultureInfo.InvariantCulture);

                // Rounding can give neighbouring positions the same text, and repeats are skipped.
                if (title == lastString)
                {
                    continue;
                }

                var offset = mappedValue < 0 ? -110 : 0;

                if (i == 0)
                {
                    offset += 200;
                }

                // Glyphs advance 110 units before the 0.0015 scale, and the string is then moved
                // to x = i just below the axis.
                foreach (var c in title)
                {
                    models[c].Draw(
                        Matrix.CreateTranslation(offset, 0, 0) *
                        world * Matrix.CreateScale(0.0015f) *
                        Matrix.CreateTranslation(i, -0.35f, 0f),
                        view, projection,
                        captionColor * 0.8f,
                        captionAlpha);
                    offset += 110;
                }

                lastString = title;
            }

            models['Y'].Draw(
             world * Matrix.CreateScale(0.0016f) * Matrix.CreateTranslation(-0.45f, 5.3f, 0f),
             view, projection,
             captionColor,
            captionAlpha);

            lastString = default(string);

            // The y axis is labelled the same way but without the long-label skip. Position 0 is
            // skipped, so only the x-axis loop labels the origin.
            for (int i = -10; i <= 10; i++)
            {
                if (i == 0)
                {
                    continue;
                }

                var mappedValue = Helper.MapRange(i, -5, 5, (float)rangeY.From, (float)rangeY.To);

                if (float.IsNaN(mappedValue) || float.IsInfinity(mappedValue))
                {
                    continue;
                }

                var decimalPlaces = rangeY.To <= 5 ? "0.0" : "0";

                var title = Math.Round(mappedValue, 1).ToString(decimalPlaces, CultureInfo.InvariantCulture);

                if (title == lastString)
                {
                    continue;
                }

                var offset = mappedValue < 0 ? -110 : 0;

                foreach (var c in title)
                {
                    models[c].Draw(
                        Matrix.CreateTranslation(offset, 0, 0) * world * Matrix.CreateScale(0.0015f) * Matrix.CreateTranslation(0.3f, i - 0.1f, 0f),
                        view, projection,
                        captionColor * 0.8f,
                        captionAlpha);
                    offset += 110;
                }

                lastString = title;
            }

            // Labels 0 to 345 sit at radius 10.8, just outside the largest circle. Rotating
            // (MIN_X·1.08, 0) by angle + 180 puts 0° on the positive x axis and 90° on the
            // positive y axis.
            for (float angle = 0; angle < 360; angle += 15.0f)
            {
                var pos = new Vector3(MIN_X * 1.08f, 0, 0);

                pos = Vector3.Transform(pos, Matrix.CreateRotationZ(MathHelper.ToRadians(angle + 180)));

                DrawAngle(pos, world, view, projection, angle, alpha: 1.0f);
            }
        }

        // Draws a 3D angle caption
        private void DrawAngle(Vector3 position, Matrix world, Matrix view, Matrix projection, float angle, float alpha)
        {
            var captionAlpha = Graph3DGame.Current.CaptionAlpha;

            GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            GraphicsDevice.BlendState = BlendState.AlphaBlend;
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;

            if (float.IsNaN(angle) || float.IsInfinity(angle))
            {
                return;
            }

            // Only the integer part of the angle is shown. Glyphs advance 110 units each, and the
            // fixed translation shifts the label before it is moved to position.
            var title = ((int)angle).ToString();

            var models = Graph3DGame.Current.Models;

            float offset = 0f;

            foreach (var c in title)
            {
                models[c].Draw(
                    Matrix.CreateTranslation(offset, 0f, 0f) *
                    world * Matrix.CreateScale(0.002f) *
                    Matrix.CreateTranslation(-0.13f, -0.17f, 0f) *
                    Matrix.CreateTranslation(position),
                    view, projection,
                    captionColor, captionAlpha);
                offset += 110;
            }
        }

        // Creates a line with given start and end points
        private void AddLine(Vector3 p1, Vector3 p2, Color color)
        {
            // Each segment gets two vertices, matching the LineList primitive used in DrawGrid;
            // the shared up normal has no effect because lighting is disabled there.
            var lineColor = color.ToVector3();
            lines.Add(new VertexPositionNormalColor(p1, NORMAL, lineColor));
            lines.Add(new VertexPositionNormalColor(p2, NORMAL, lineColor));
        }

        // Creates the polar grid - based on xy plane
        private void CreateGrid()
        {
            // Clearing first keeps repeated calls from duplicating lines. Angles 0 to 165 give 12
            // lines through the origin (24 rays); the 0° and 90° lines are black, the rest gray.
            lines.Clear();

            for (float angle = 0; angle < 180.0f; angle += 15.0f)
            {
                var point1 = new Vector3(MIN_X, 0, 0);
                var point2 = new Vector3(MAX_X, 0, 0);

                point1 = Vector3.Transform(point1, Matrix.CreateRotationZ(MathHelper.ToRadians(angle)));
                point2 = Vector3.Transform(point2, Matrix.CreateRotationZ(MathHelper.ToRadians(angle)));

                AddLine(point1, point2, angle % 90 == 0 ? Color.Black : Color.Gray);
            }

            lineData = lines.ToArray();
            lineVertexBuffer.SetData(lineData);
        }

        // Draws the polar grid, alpha defines the transparency
        private void DrawGrid(GameTime gameTime, Matrix world, Matrix view, Matrix projection, float alpha)
        {
            // Nothing is drawn for alpha 0 or below. The effect uses vertex colors without
            // lighting or texture. The primitive count is half the vertex count: 12 for the grid
            // built in CreateGrid.
            if (alpha > 0)
            {
                GraphicsDevice.RasterizerState = RasterizerState.CullNone;
                GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                GraphicsDevice.BlendState = BlendState.AlphaBlend;

                effect.World = world;
                effect.View = view;
                effect.Projection = projection;
                effect.LightingEnabled = false;
                effect.TextureEnabled = false;
                effect.VertexColorEnabled = true;
                effect.Alpha = alpha;

                effect.GraphicsDevice.SetVertexBuffer(lineVertexBuffer);

                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    var primitiveCount = lineData.Length / 2;
                    effect.GraphicsDevice.DrawPrimitives(PrimitiveType.LineList, 0, primitiveCount);
                }
            }
        }

        #endregion

        #region Strucs & Constants

        private static readonly Vector3 NORMAL = new Vector3(0f, 1f, 0f);

        private static RasterizerState rasterizerState = new RasterizerState()
        {
            MultiSampleAntiAlias = false, FillMode = FillMode.Solid, CullMode = CullMode.None
        };

        #endregion

        #region IDisposable Support

        /// <summary>
        /// Each resource is null if Initialize never ran, hence the null checks.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (lineVertexBuffer != null)
            {
                lineVertexBuffer.Dispose();
            }

            if (effect != null)
            {
                effect.Dispose();
            }

            if (polarGraph != null)
            {
                polarGraph.Dispose();
            }
        }

        #endregion
    }

}
