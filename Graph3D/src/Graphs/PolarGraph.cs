/*
 * Plots a polar curve r(θ) as a blurred 2D line. Create, run through BaseGraph.CreateAsync, steps
 * θ across the "θ" range in degrees and evaluates the expression through Calculate. It converts
 * each radius to Cartesian, maps the point into the view range, stores it in results and tracks
 * the lowest and highest mapped Y. A second pass joins consecutive points into line-list vertices
 * through AddLineTo. Initialize must run first, since it allocates the vertex array, GPU buffer
 * and effect that Reset, Create and Draw use. Each Draw uploads the whole vertex array and draws
 * the first lineCount vertices once per FX_BLUR offset.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using xFunc.Maths.Expressions.Collections;
using xFunc.Maths;
using xFunc.Maths.Expressions;

namespace Graph3D.Graphs
{
    /// <summary>
    /// Polar Graph
    /// </summary>
    public class PolarGraph : BaseGraph
    {
        /// <summary>
        /// Gets or sets the scale.
        /// </summary>
        public double Scale { get; set; }
        /// <summary>
        /// Gets or sets the color of the graph.
        /// </summary>
        public Color Color { get; set; }

        /// <summary>
        /// SyncRoot
        /// </summary>
        private static object syncRoot = new object();

        /// <summary>
        /// Not-a-Number vector.
        /// </summary>
        private static readonly Vector2 NaN = new Vector2(float.NaN, float.NaN);
        /// <summary>
        /// Results
        /// </summary>
        private Vector2[] results = new Vector2[3000];
        /// <summary>
        /// Expression parameters.
        /// </summary>
        private ExpressionParameters parameters;
        /// <summary>
        /// Parameter Theta
        /// </summary>
        private Parameter parameterTheta;
        /// <summary>
        /// Paramater time
        /// </summary>
        private Parameter parameterTime;
        /// <summary>
        /// Expression
        /// </summary>
        private IExpression exp;

        /// <summary>
        /// Rasterizer State
        /// </summary>
        private static RasterizerState rasterizerState = new RasterizerState
        {
            MultiSampleAntiAlias = true,
            FillMode = FillMode.Solid,
            CullMode = CullMode.None
        };

        /// <summary>
        /// Line Vertices
        /// </summary>
        private VertexPositionNormalColor[] linesVertices;

        /// <summary>
        /// Vertex FX Buffer
        /// </summary>
        private DynamicVertexBuffer vertexFXBuffer;

        /// <summary>
        /// Effect used for drawing.
        /// </summary>
        private BasicEffect eff;

        /// <summary>
        /// Normal
        /// </summary>
        private static readonly Vector3 NORMAL = new Vector3(0, 1, 0);

        /// <summary>
        /// FX_BLUR
        /// </summary>
        private static readonly Vector3[] FX_BLUR =
        {
            new Vector3(0, 0.0f, 0),
            new Vector3(0, -0.0005f, 0),
            new Vector3(0, -0.001f, 0),
            new Vector3(0, -0.0015f, 0),
            new Vector3(0, -0.002f, 0),
            new Vector3(0, -0.0025f, 0),
            new Vector3(-0.0005f, 0, 0),
            new Vector3(-0.001f, 0, 0),
            new Vector3(-0.0015f, 0, 0),
            new Vector3(-0.002f, 0, 0),
            new Vector3(-0.0025f, 0, 0),
            new Vector3(0.0005f, 0, 0),
            new Vector3(0.001f, 0, 0),
            new Vector3(0.0015f, 0, 0),
            new Vector3(0.002f, 0, 0),
            new Vector3(0.0025f, 0, 0)
        };

        /// <summary>
        /// Last position
        /// </summary>
        private Vector2? lastPosition;
        /// <summary>
        /// Line Index
        /// </summary>
        private int lineIndex;
        /// <summary>
        /// Vertices the last finished build wrote.
        /// </summary>
        private int lineCount;

        /// <summary>
        /// Initializes a new instance of the class PolarGraph.
        /// </summary>
        /// <param name="game">Game</param>
        /// <param name="exp">Expression</param>
        /// <param name="measurement">Angle measurement</param>
        public PolarGraph(Game game, IExpression exp, AngleMeasurement measurement)
            : base(game, measurement)
        {
            // The expression is kept as given; only θ and t are supplied to it, through
            // parameters.
            this.exp = exp;

            this.Scale = 1.0;
            this.Color = Color.Red;
            this.IsLoaded = false;

            ExpressionParameters exParams = new ExpressionParameters();
            exParams.AngleMeasurement = measurement;
            // Theta and time are held as fields so Calculate can update their values in place
            // instead of rebuilding the parameter set for each sample.
            Parameter theta = new Parameter("θ", 0);
            Parameter time = new Parameter("t", 0);
            exParams.Variables.Add(theta);
            exParams.Variables.Add(time);
            parameterTheta = theta;
            parameterTime = time;
            parameters = exParams;

            // Sets the default θ range that Create and GetAbsoluteMaximum read through ToDegree.
            this.Ranges["θ"] = new Range(0, 360, 720);
        }

        /// <summary>
        /// Allows the component to perform any initialization it needs to before starting
        /// to run.  This is where it can query for any required services and load content.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // The array holds two vertices per segment: N points give N-1 segments and 2(N-1)
            // vertices, so the 3000-entry results array fills at most 5998.
            this.linesVertices = new VertexPositionNormalColor[6000];
            // The buffer's 10000-vertex capacity holds the whole 6000-vertex array that Refresh
            // uploads each frame.
            this.vertexFXBuffer = new DynamicVertexBuffer(Game.GraphicsDevice, typeof(VertexPositionNormalColor), 10000, BufferUsage.None);

            this.eff = new BasicEffect(Game.GraphicsDevice);
            eff.EnableDefaultLighting();
        }

        protected Vector2 Calculate(double phi, double t)
        {
            // The lock is static, so evaluations from every PolarGraph instance, such as a
            // background Create and GetAbsoluteMaximum on the game thread, never interleave their
            // writes to θ and t with Execute.
            lock (syncRoot)
            {
                try
                {
                    parameterTheta.Value = phi;
                    parameterTime.Value = t;

                    // The expression's result is the radius; phi must already be in radians for
                    // ToCarthesian.
                    return ToCarthesian((double)exp.Execute(parameters), phi);
                }
                catch
                {
                }

                // Any failed evaluation yields a point with both coordinates NaN.
                return NaN;
            }
        }

        public override void Reset()
        {
            // Clearing lastPosition makes the next AddLineTo start a fresh path rather than
            // joining the previous build's last point.
            this.lastPosition = null;
            this.lineIndex = 0;

            // NaN marks "no sample yet", so Create can seed both bounds from the first non-NaN Y.
            this.fMin = double.NaN;
            this.fMax = double.NaN;

            // IsInvalid starts true in BaseGraph and is cleared when a build finishes, so the
            // vertex array is blanked on the first build and after Invalidate; every vertex gets a
            // zero colour vector.
            if (this.IsInvalid)
            {
                VertexPositionNormalColor vertex = new VertexPositionNormalColor()
                {
                    Color = (Color.Transparent * 0f).ToVector3()
                };

                for (int i = 0; i < linesVertices.Length; i++)
                {
                    linesVertices[i] = vertex;
                }
            }
        }

        private void AddLineTo(Vector2 position, Vector3 color)
        {
            // The first point only records a position; each later point appends the previous and
            // current point as one segment, so three points give four vertices.
            if (lastPosition.HasValue)
            {
                linesVertices[lineIndex++] = new VertexPositionNormalColor(new Vector3(lastPosition.Value.X, lastPosition.Value.Y, 0), NORMAL, color);
                linesVertices[lineIndex++] = new VertexPositionNormalColor(new Vector3(position.X, position.Y, 0), NORMAL, color);
            }

            lastPosition = position;
        }

        protected override void Create(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            this.Reset();

            int index = 0;
            // Both loops below must step with the same From, To and Step, so that the second reads
            // back exactly the entries the first wrote.
            Range range = this.Ranges["θ"].Value.ToDegree();
            for (double phi = range.From; phi <= range.To; phi += range.Step)
            {
                token.ThrowIfCancellationRequested();

                // Time is read for each sample; BaseGraph.MapRange then maps the point from the
                // current X and Y ranges into -5..5 on both axes.
                Vector2 coordinate = this.Calculate(DegToRad(phi), this.Time);
                coordinate = MapRange(coordinate);

                this.results[index++] = coordinate;

                // A NaN Y is skipped both for seeding and for comparison, since NaN compares
                // false; the bounds are in mapped view coordinates, not raw radius.
                if (double.IsNaN(fMin) && !double.IsNaN(coordinate.Y))
                {
                    fMin = coordinate.Y;
                }
                else if (coordinate.Y < fMin)
                {
                    fMin = coordinate.Y;
                }

                if (double.IsNaN(fMax) && !double.IsNaN(coordinate.Y))
                {
                    fMax = coordinate.Y;
                }
                else if (coordinate.Y > fMax)
                {
                    fMax = coordinate.Y;
                }
            }

            index = 0;
            for (double phi = range.From; phi <= range.To; phi += range.Step)
            {
                // Every point is joined in order, NaN ones included.
                this.AddLineTo(results[index++], this.Color.ToVector3());
            }
            // lineCount is published only after every vertex is written; Draw reads it rather than
            // lineIndex, which Reset zeroes at the start of the next build.
            this.lineCount = this.lineIndex;
        }

        public override double GetAbsoluteMaximum()
        {
            // Uses raw Cartesian Y, not mapped Y; the result stays 0 when the range is empty or
            // every sample is NaN, since Math.Abs(NaN) > greatest is false.
            double greatest = 0d;
            Range range = this.Ranges["θ"].Value.ToDegree();
            double t = this.Time;

            for (double phi = range.From; phi <= range.To; phi += range.Step)
            {
                var value = Math.Abs(this.Calculate(DegToRad(phi), t).Y);

                if (value > greatest)
                {
                    greatest = value;
                }
            }

            return greatest;
        }

        protected void Refresh()
        {
            // Copies all 6000 vertices, including unused ones beyond lineCount, into the GPU
            // buffer every frame.
            this.vertexFXBuffer.SetData(linesVertices);
        }

        public override void Draw(GameTime gameTime, Matrix world, Matrix view, Matrix projection, float alpha)
        {
            Game.GraphicsDevice.RasterizerState = rasterizerState;
            // With no depth test the line overlays the scene; its transparency comes from alpha
            // times WireAlpha.
            Game.GraphicsDevice.DepthStencilState = DepthStencilState.None;
            Game.GraphicsDevice.BlendState = BlendState.AlphaBlend;

            eff.World = world;
            eff.View = view;
            eff.Projection = projection;
            eff.LightingEnabled = false;
            eff.TextureEnabled = false;
            eff.VertexColorEnabled = true;
            eff.Alpha = alpha * WireAlpha;

            this.Refresh();
            this.DrawGraph(eff);
        }

        protected void DrawGraph(BasicEffect effect)
        {
            // At least two vertices, one segment, are needed to draw anything.
            if (linesVertices != null && lineCount > 1)
            {
                Matrix view = effect.View;
                // Sixteen offsets, the first zero, shift the line by up to 0.0025 along view-space
                // X or downward in Y; with alpha blending the overlapping copies thicken it.
                foreach (Vector3 offset in FX_BLUR)
                {
                    // Each pass is offset from the view Draw set.
                    effect.View = view * Matrix.CreateTranslation(offset);

                    effect.GraphicsDevice.SetVertexBuffer(this.vertexFXBuffer);

                    foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                    {
                        pass.Apply();

                        // Draws the segments of the last finished build.
                        effect.GraphicsDevice.DrawPrimitives(PrimitiveType.LineList, 0, lineCount / 2);
                    }
                }
            }
        }

        internal static Vector2 ToCarthesian(double radius, double theta)
        {
            // x = r·cos θ and y = r·sin θ with θ in radians: r 2 at θ = π/2 gives (0, 2), and a
            // negative radius lands on the opposite side of the origin.
            return new Vector2(
                (float)(radius * Math.Cos(theta)),
                (float)(radius * Math.Sin(theta)));
        }
    }
}
