/*
 * Plots a 2D vector field as arrows. Create walks a grid, evaluates the x and y expressions at
 * each mapped point to get a direction, and keeps each point whose scaled tip has no NaN. A second
 * pass colours each arrow by its length, relative to the shortest and longest found, and writes
 * one shaft line and two head triangles per point. Draw uploads both vertex arrays each frame,
 * draws the shafts once per FX_BLUR offset, then draws the heads once. Initialize must run before
 * Create, and Draw stays idle until a Create has finished.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using xFunc.Maths;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Collections;
using Vector2 = Microsoft.Xna.Framework.Vector2;
using Vector3 = Microsoft.Xna.Framework.Vector3;

namespace Graph3D.Graphs
{
    public class Vector2DGraph : BaseGraph
    {
        private static readonly RasterizerState rasterizerState = new RasterizerState { MultiSampleAntiAlias = true, FillMode = FillMode.Solid, CullMode = CullMode.None };
        private static readonly Vector3 NORMAL = new Vector3(0, 1, 0);
        private static readonly Vector3[] FX_BLUR = new Vector3[] {
            Vector3.Zero,
            // Blur vertical
            new Vector3(0, -0.0005f, 0),
            new Vector3(0, -0.001f, 0),
            new Vector3(0, -0.0015f, 0),
            new Vector3(0, -0.002f, 0),
            new Vector3(0, -0.0025f, 0),
            // Blur horizontal
            new Vector3(-0.0005f, 0, 0),
            new Vector3(-0.001f, 0, 0),
            new Vector3(-0.0015f, 0, 0),
            new Vector3(-0.002f, 0, 0),
            new Vector3(-0.0025f, 0, 0),
            new Vector3(+0.0005f, 0, 0),
            new Vector3(+0.001f, 0, 0),
            new Vector3(+0.0015f, 0, 0),
            new Vector3(0.002f, 0, 0),
            new Vector3(0.0025f, 0, 0),
        };

        public bool MultiColor { get; set; } = true;
        public bool FixedArrowSize { get; set; } = true;

        /// <summary>
        /// Create blends between these by arrow length, from LowColor for the shortest to HighColor
        /// for the longest.
        /// </summary>
        public Color LowColor { get; set; } = Color.Green;
        public Color HighColor { get; set; } = Color.Red;

        /// <summary>
        /// Arrow-head vertex count from the last build, six per point. DrawArrows divides it by
        /// three to get the triangle count.
        /// </summary>
        private int verticesLength;
        /// <summary>
        /// Set only at the end of Create, so Draw skips frames until a build has completed.
        /// </summary>
        private bool created;

        private Parameter parameterX;
        private Parameter parameterY;
        private Parameter parameterTime;

        private IExpression expX;
        private IExpression expY;

        /// <summary>
        /// Each point uses two slots here and six in arrowVertices, so the 65500 slots of
        /// arrowVertices cap a build at 10916 valid points.
        /// </summary>
        private VertexPositionNormalColor[] linesVertices;
        private VertexPositionNormalColor[] arrowVertices;

        private int lineIndex;
        private DynamicVertexBuffer vertexLineBuffer;

        private int arrowIndex;
        private DynamicVertexBuffer vertexArrowBuffer;

        /// <summary>
        /// Number of shafts from the last build, one line per point.
        /// </summary>
        private int lineLength;
        private Vector2 lastSurfacePoint = Vector2.Zero;
        private Vector3 lineColor = new Vector3(1, 0, 0);

        private BasicEffect effect;

        public Vector2DGraph(Game game, IExpression expX, IExpression expY, AngleMeasurement measurement) : base(game, measurement)
        {
            this.expX = expX;
            this.expY = expY;

            Scale = 1;
            IsLoaded = false;

            var parameterX = new Parameter("x", 0);
            var parameterY = new Parameter("y", 0);
            var parameterTime = new Parameter("t", 0);

            this.AddParameter(parameterX);
            this.AddParameter(parameterY);
            this.AddParameter(parameterTime);

            Ranges["x"] = new Range(-10, 10, 100);
            Ranges["y"] = new Range(-10, 10, 100);
            this.parameterX = parameterX;
            this.parameterY = parameterY;
            this.parameterTime = parameterTime;
        }

        public double Scale { get; set; }

        public override void Initialize()
        {
            base.Initialize();

            // Each buffer matches its array length because Refresh uploads whole arrays.
            linesVertices = new VertexPositionNormalColor[65500];
            vertexLineBuffer = new DynamicVertexBuffer(Game.GraphicsDevice, typeof(VertexPositionNormalColor), 65500, BufferUsage.WriteOnly);
            arrowVertices = new VertexPositionNormalColor[65500];
            vertexArrowBuffer = new DynamicVertexBuffer(Game.GraphicsDevice, typeof(VertexPositionNormalColor), 65500, BufferUsage.WriteOnly);
            effect = new BasicEffect(Game.GraphicsDevice);
            this.effect.EnableDefaultLighting();
        }

        /// <summary>
        /// Only a double or a Complex result is used, the Complex through its real part. Any other
        /// result type leaves that component NaN, and any exception gives NaN for both, so Create
        /// drops the point.
        /// </summary>
        protected Vector2 CalculateVector(double x, double y, double t)
        {
            try
            {
                parameterX.Value = x;
                parameterY.Value = y;
                parameterTime.Value = t;

                var resultX = expX.Execute(Parameters);
                var resultY = expY.Execute(Parameters);

                float rX = float.NaN;
                float rY = float.NaN;

                if (resultX is double doubleX)
                    rX = (float)doubleX;
                else if (resultX is Complex complexX)
                    rX = (float)complexX.Real;

                if (resultY is double doubleY)
                    rY = (float)doubleY;
                else if (resultY is Complex complexY)
                    rY = (float)complexY.Real;

                return new Vector2(rX, rY);
            }
            catch { }

            return new Vector2(float.NaN, float.NaN);
        }

        private static bool AreEqual(double x, double y, double epsilon = 1e-13) => Math.Abs(x - y) <= epsilon;

        public override void Reset()
        {
            lineIndex = 0;
            arrowIndex = 0;

            // The arrays are null before Initialize, so these checks let Reset run earlier without
            // failing.
            if (IsInvalid && linesVertices != null)
            {
                var vertex = new VertexPositionNormalColor();
                vertex.Color = (Color.Transparent * 0f).ToVector3();

                for (int i = 0; i < linesVertices.Length; i++)
                {
                    linesVertices[i] = vertex;
                }
            }

            if (IsInvalid && arrowVertices != null)
            {
                var vertex = new VertexPositionNormalColor();
                vertex.Color = (Color.Transparent * 0f).ToVector3();

                for (int i = 0; i < arrowVertices.Length; i++)
                {
                    arrowVertices[i] = vertex;
                }
            }
        }

        private void AddLine(Vector2 p1, Vector2 p2, Color color)
        {
            linesVertices[lineIndex++] = new VertexPositionNormalColor(new Vector3(p1.X, p1.Y, 0), NORMAL, color.ToVector3());
            linesVertices[lineIndex++] = new VertexPositionNormalColor(new Vector3(p2.X, p2.Y, 0), NORMAL, color.ToVector3());
        }

        /// <summary>
        /// Moves point so origin is at zero, rotates it about the z axis, then moves it back.
        /// </summary>
        Vector2 RotateAboutOrigin(Vector2 point, Vector2 origin, float rotation)
        {
            return Vector2.Transform(point - origin, Matrix.CreateRotationZ(rotation)) + origin;
        }

        /// <summary>
        /// Builds the head as two triangles sharing the edge from arrowHead to a pivot at
        /// startPosition + result * 0.17. With Create's scale of 0.2 and an unclipped tip, the
        /// pivot lies 85% along the shaft. Example: start (0,0) and result (1,0) give tip (0.2,0)
        /// and pivot (0.17,0). Rotating the tip by ±120° about the pivot gives about (0.155,
        /// ±0.026), a head 0.03 long.
        /// </summary>
        private void AddArrow(Vector2 startPosition, Vector2 result, Vector2 arrowHead, Color color)
        {
            // 80% of the way from black to the shaft colour, so heads are darker than the line
            // they end.
            Vector3 c = Color.Lerp(Color.Black, color, 0.8f).ToVector3();

            var lengthP = 0.17f;


            var p1 = new Vector2(arrowHead.X, arrowHead.Y);
            var p2 = RotateAboutOrigin(arrowHead, startPosition + result * lengthP, MathHelper.ToRadians(-120)) ;
            var p3 = startPosition + result * lengthP;

            arrowVertices[arrowIndex++] = new VertexPositionNormalColor(new Vector3(p1.X, p1.Y, 0), NORMAL, c);
            arrowVertices[arrowIndex++] = new VertexPositionNormalColor(new Vector3(p2.X, p2.Y, 0), NORMAL, c);
            arrowVertices[arrowIndex++] = new VertexPositionNormalColor(new Vector3(p3.X, p3.Y, 0), NORMAL, c);

            p1 = new Vector2(arrowHead.X, arrowHead.Y);
            p2 = RotateAboutOrigin(arrowHead, startPosition + result * lengthP, MathHelper.ToRadians(120));
            p3 = startPosition + result * lengthP;

            arrowVertices[arrowIndex++] = new VertexPositionNormalColor(new Vector3(p1.X, p1.Y, 0), NORMAL, c);
            arrowVertices[arrowIndex++] = new VertexPositionNormalColor(new Vector3(p2.X, p2.Y, 0), NORMAL, c);
            arrowVertices[arrowIndex++] = new VertexPositionNormalColor(new Vector3(p3.X, p3.Y, 0), NORMAL, c);
        }

        protected override void Create(CancellationToken token)
        {
            // Checked before Reset, so a cancellation here leaves the previous vertices untouched.
            token.ThrowIfCancellationRequested();

            Reset();

            var index = 0;
            Vector2 v, v0, v1;
            // Tip length factor: a direction of (1,0) puts the tip 0.2 units from its point.
            var scale = 0.2f;

            var rx = Ranges["x"].Value;
            var ry = Ranges["y"].Value;

            // Starting min at MaxValue and max at MinValue lets the first valid magnitude set
            // both.
            fMin = MaxValue;
            fMax = MinValue;

            List<Tuple<Vector2, Vector2, Vector2>> arrows = new List<Tuple<Vector2, Vector2, Vector2>>();

            // The loops cover twice the stored range; for x with Range(-10, 10, ...), the grid
            // runs from -20 to 20 before MapRange.
            for (double y = ry.From * 2; y <= ry.To * 2; y += ry.Step)
            {
                for (double x = rx.From * 2; x <= rx.To * 2; x += rx.Step)
                {
                    token.ThrowIfCancellationRequested();

                    v0 = new Vector2((float)x, (float)y); // Original point
                    v0 = MapRange(v0);                    // IN 3D SPACE

                    v = CalculateVector(v0.X, v0.Y, Time); // Direction vector

                    // The tip is clipped by CutOff, and mag is measured to the clipped tip, so
                    // colour follows the drawn length.
                    v1 = CutOff(v0 + v * scale, -10, 10);  // Up to 3D space

                    var mag = (v1 - v0).Length();

                    // Points with a NaN tip are skipped and count toward neither index nor fMin
                    // and fMax.
                    if (!(float.IsNaN(v1.X) || float.IsNaN(v1.Y)))
                    {
                        if (fMin > mag)
                            fMin = mag;

                        if (fMax < mag)
                            fMax = mag;


                        arrows.Add(new Tuple<Vector2, Vector2, Vector2>(v0, v, v1));
                        index++;
                    }
                }
            }

            // Colours need fMin and fMax over all points, so they are picked only after the first
            // loop finishes.
            foreach (var arrow in arrows)
            {
                var sub = arrow.Item3 - arrow.Item1; // direction vector
                var mag = sub.Length(); // magnitude

                // Helper.MapRange places mag within fMin..fMax on 0..1, and Lerp turns that into a
                // colour between LowColor and HighColor.
                var r = Helper.MapRange(mag, (float)fMin, (float)fMax, 0f, 1f);
                var color = Color.Lerp(LowColor, HighColor, r);

                AddLine(arrow.Item1, arrow.Item3, color);
                AddArrow(arrow.Item1, arrow.Item2, arrow.Item3, color);
            }

            // Counts come from the number of valid points. For 100 points, verticesLength is 100*6
            // = 600 and lineLength is 100.
            verticesLength = index * 6;
            lineLength = index;

            created = true;
        }

        protected void Refresh()
        {
            vertexLineBuffer.SetData(linesVertices);
            // Whole arrays are uploaded, but only the counts from the last build are drawn.
            vertexArrowBuffer.SetData(arrowVertices);
        }

        public override void Draw(GameTime gameTime, Matrix world, Matrix view, Matrix projection, float alpha)
        {
            if (!created)
                return;


            Game.GraphicsDevice.RasterizerState = rasterizerState;
            // Depth testing stays on here, unlike Param2DGraph.
            Game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            Game.GraphicsDevice.BlendState = BlendState.AlphaBlend;

            effect.World = world;
            effect.View = view;
            effect.Projection = projection;

            effect.LightingEnabled = false;
            effect.TextureEnabled = false;
            effect.VertexColorEnabled = true;

            effect.Alpha = alpha;

            Refresh();

            DrawGraph(effect);
            DrawArrows(effect);
        }

        protected void DrawGraph(BasicEffect effect)
        {
            if (lineLength > 0)
            {
                // Lines use WireAlpha, and arrows use twice that in DrawArrows. Both override the
                // alpha passed to Draw.
                effect.Alpha = WireAlpha;

                var view = effect.View;
                foreach (var offset in FX_BLUR)
                {
                    effect.Alpha = WireAlpha;
                    // Each copy is offset from the view Draw set, as in Param2DGraph.
                    effect.View = view * Matrix.CreateTranslation(offset);

                    effect.GraphicsDevice.SetVertexBuffer(vertexLineBuffer);

                    foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        effect.GraphicsDevice.DrawPrimitives(PrimitiveType.LineList, 0, lineLength);
                    }
                }
                // Restoring the view makes DrawArrows draw the heads once, unshifted.
                effect.View = view;
            }
        }

        private void DrawArrows(BasicEffect effect)
        {
            // verticesLength is a multiple of six, so any value above two means at least one
            // arrow.
            if (verticesLength > 2)
            {
                effect.GraphicsDevice.SetVertexBuffer(vertexArrowBuffer);
                effect.Alpha = WireAlpha * 2f;

                // Only the technique's first pass is applied for the heads.
                if (effect.CurrentTechnique.Passes.Count > 0)
                {
                    var pass = effect.CurrentTechnique.Passes[0];
                    pass.Apply();

                    // Three vertices per triangle, so two triangles per arrow.
                    var count = verticesLength / 3;
                    effect.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, count);
                }
            }
        }
    }
}
