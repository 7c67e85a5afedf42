/*
 * Builds and draws a translucent surface from an expression that gives a radius r in terms of θ, φ
 * and t, converted from spherical to Cartesian coordinates. Create evaluates the expression over a
 * θ×φ grid while holding a lock on the graph. It passes each point through the base CutOff, SwapYZ
 * and MapRange, records the Y extremes, and fills fixed 65536-slot arrays with colour-graded
 * triangles and sparse white wire lines. Draw takes the same lock to copy those arrays into
 * dynamic vertex buffers, then renders the surface and, unless contour mode is on, the wire.
 * Initialize must run first, because it creates the arrays, buffers and effect that Create, Reset
 * and Draw use.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;
using System.Threading;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Collections;

namespace Graph3D.Graphs
{
    public class SphereGraph : BaseGraph
    {

        /// <summary>
        /// Shared Parameter objects, also registered through AddParameter; CalculateRadius
        /// overwrites their Value before each evaluation, so the expression reads the current
        /// angles and time through this.Parameters.
        /// </summary>
        private Parameter parameterTheta;
        private Parameter parameterPhi;
        private Parameter parameterTime;

        /// <summary>
        /// Next free slot in verticesFXY and linesFXY; Create zeroes both before a build, then
        /// AddTriangle advances vertexIndex by 3 and AddLine advances lineIndex by 2.
        /// </summary>
        private int vertexIndex = 0;
        private int lineIndex = 0;

        /// <summary>
        /// Ends and middle of the GetZColor gradient: ZERO_COLOR at the centre of the Y range,
        /// MIN_COLOR toward its low end, MAX_COLOR toward its high end.
        /// </summary>
        private readonly Vector3 MIN_COLOR;
        private readonly Vector3 ZERO_COLOR;
        private readonly Vector3 MAX_COLOR;

        /// <summary>
        /// Set only by Initialize; Draw renders nothing before then, because the buffers and effect
        /// are created there.
        /// </summary>
        private bool initialized = false;

        /// <summary>
        /// Shared by every instance; CullMode.None draws triangles of either winding, so both the
        /// outer and inner sides of the surface appear.
        /// </summary>
        private static RasterizerState rasterizerState = new RasterizerState()
        {
            MultiSampleAntiAlias = true,
            FillMode = FillMode.Solid,
            CullMode = CullMode.None,
        };

        /// <summary>
        /// Default struct with zero position and zero colour; Reset writes it into every slot
        /// before a build.
        /// </summary>
        private static readonly VertexPositionNormalColor EMPTY_VERTEX = new VertexPositionNormalColor();

        /// <summary>
        /// One normal for every vertex; Draw turns lighting off, so BasicEffect does not shade with
        /// it.
        /// </summary>
        private static readonly Vector3 NORMAL = new Vector3(0f, 1f, 0f);
        /// <summary>
        /// Returned by Calculate when evaluation throws, so a failed grid point is carried on as
        /// NaN coordinates.
        /// </summary>
        private static readonly Vector3 Vector_NaN = new Vector3(float.NaN, float.NaN, float.NaN);

        /// <summary>
        /// Vertex counts that DrawSurface and DrawWire turn into primitive counts;
        /// UpdateVertexBuffer sets them from the array lengths.
        /// </summary>
        private int linesLength;
        private int verticesLength;

        private VertexPositionNormalColor[] linesFXY;
        private VertexPositionNormalColor[] verticesFXY;
        private DynamicVertexBuffer vertexFXYLineBuffer;
        private DynamicVertexBuffer vertexFXYBuffer;

        private Function function;

        private BasicEffect eff;

        /// <summary>
        /// When true, Draw skips the wire and renders only the surface.
        /// </summary>
        private bool contourEnabled = false;
        private bool coloredWire = false;

        /// <summary>
        /// Registers φ, θ and t as expression parameters and starts both angle ranges at 0 to 360
        /// degrees. The gradient's middle is fixed to a pale yellow, while min and max supply its
        /// ends.
        /// </summary>
        public SphereGraph(Game game, IExpression exp, AngleMeasurement measurement, Color min, Color max)
            : base(game, measurement)
        {
            this.Expression = exp;

            this.IsLoaded = false;
            this.IsVisible = true;
            this.Opacity = 1f;

            Parameter theta = new Parameter("θ", 0);
            Parameter phi = new Parameter("φ", 0);
            Parameter time = new Parameter("t", 0);

            this.AddParameter(phi);
            this.AddParameter(theta);
            this.AddParameter(time);

            this.parameterTheta = theta;
            this.parameterPhi = phi;
            this.parameterTime = time;

            this.Ranges["θ"] = new Range(0.0, 360.0, 36);
            this.Ranges["φ"] = new Range(0.0, 360.0, 36);

            Color color = new Color(250, 250, 160);

            this.ZERO_COLOR = color.ToVector3();
            this.MIN_COLOR = min.ToVector3();
            this.MAX_COLOR = max.ToVector3();

            this.LowColor = min.ToVector3();
            this.MidColor = color.ToVector3();
            this.HighColor = max.ToVector3();

            // These later scale the alpha passed to Draw: with alpha 1 and Opacity 1, the surface
            // draws at 0.2 and the wire at 0.6.
            this.SurfaceAlpha = 0.2f;
            this.WireAlpha = 0.6f;
        }

        public IExpression Expression { get; private set; }

        public Vector3 LowColor { get; set; }
        public Vector3 MidColor { get; set; }
        public Vector3 HighColor { get; set; }
        public float Opacity { get; set; }
        public bool IsVisible { get; set; }

        public GraphicsDevice GraphicsDevice { get { return this.Game.GraphicsDevice; } }

        public bool IsContourEnabled
        {
            get { return this.contourEnabled; }
            set
            {
                // Only a real change does anything. The mesh is rebuilt only while visible with a
                // non-empty function, and IsLoaded is cleared before CreateAsync starts.
                if (this.contourEnabled != value)
                {
                    this.contourEnabled = value;
                    if (this.IsVisible && this.function != null && !this.function.IsEmpty())
                    {
                        this.IsLoaded = false;
                        this.CreateAsync();
                    }
                }
            }
        }

        public bool ColoredWire
        {
            get { return this.coloredWire; }
            set
            {
                if (this.coloredWire != value)
                {
                    this.coloredWire = value;
                    if (this.IsVisible && this.function != null && !this.function.IsEmpty())
                    {
                        this.IsLoaded = false;
                        this.CreateAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Allocates 65536-slot CPU arrays and matching write-only dynamic buffers for both the
        /// surface and the wire, plus the effect. It then starts the first build, since Create and
        /// Reset write into these arrays.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            //XY buffers
            this.verticesFXY = new VertexPositionNormalColor[65536];
            this.vertexFXYBuffer = new DynamicVertexBuffer(this.GraphicsDevice, typeof(VertexPositionNormalColor), 65536, BufferUsage.WriteOnly);

            //line buffers
            this.linesFXY = new VertexPositionNormalColor[65536];
            this.vertexFXYLineBuffer = new DynamicVertexBuffer(this.GraphicsDevice, typeof(VertexPositionNormalColor), 65536, BufferUsage.WriteOnly);

            this.eff = new BasicEffect(this.GraphicsDevice);
            this.eff.EnableDefaultLighting();

            this.initialized = true;
            this.CreateAsync();
        }

        public override void Draw(GameTime gameTime, Matrix world, Matrix view, Matrix projection, float alpha)
        {
            if (this.initialized && this.IsVisible)
            {
                this.GraphicsDevice.RasterizerState = rasterizerState;
                // The surface draws with depth testing off and alpha blending, so every
                // translucent triangle blends in regardless of what lies in front of it.
                this.GraphicsDevice.DepthStencilState = DepthStencilState.None;
                this.GraphicsDevice.BlendState = BlendState.AlphaBlend;

                this.eff.World = world;
                this.eff.View = view;
                this.eff.Projection = projection;
                this.eff.LightingEnabled = false;
                this.eff.TextureEnabled = false;
                this.eff.VertexColorEnabled = true;
                this.eff.Alpha = alpha;

                // Create holds the same lock for the whole rebuild, so the upload never copies
                // arrays that are half cleared or half filled.
                lock (this)
                {
                    this.UpdateVertexBuffer();
                }

                this.DrawSurface(this.eff);

                if (!this.IsContourEnabled)
                {
                    // The wire is depth-tested and blended additively. eff.Alpha is reset here
                    // because DrawSurface multiplied it by the surface factor.
                    this.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                    this.GraphicsDevice.BlendState = BlendState.Additive;
                    this.eff.Alpha = alpha;

                    this.DrawWire(this.eff);
                }
            }
        }

        private void DrawSurface(BasicEffect effect)
        {
            if (this.verticesLength > 2)
            {
                effect.GraphicsDevice.SetVertexBuffer(this.vertexFXYBuffer);
                // This scales the alpha set in Draw, so the alpha argument reaches the surface.
                effect.Alpha *= this.SurfaceAlpha * this.Opacity;
                if (effect.CurrentTechnique.Passes.Count > 0)
                {
                    EffectPass pass = effect.CurrentTechnique.Passes[0];
                    pass.Apply();

                    // Three vertices per triangle in the list: 65536 uploaded slots give 21845
                    // triangles, and the last slot is left over.
                    int primitiveCount = this.verticesLength / 3;
                    this.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, primitiveCount);
                }
            }
        }

        private void DrawWire(BasicEffect effect)
        {
            if (this.linesLength > 1)
            {
                // Unlike the surface, this applies every pass of the technique; two vertices form
                // each line, so 65536 slots give 32768 segments.
                effect.Alpha *= this.WireAlpha * this.Opacity;
                effect.GraphicsDevice.SetVertexBuffer(this.vertexFXYLineBuffer);
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();

                    int primitiveCount = this.linesLength / 2;
                    effect.GraphicsDevice.DrawPrimitives(PrimitiveType.LineList, 0, primitiveCount);

                }
            }
        }

        private void OnTimeChanged(object sender, EventArgs e)
        {
            this.CreateAsync();
        }

        private Vector3 GetZColor(float z)
        {
            // Middle of the Y extremes found by Create, computed as fMin plus half of
            // Distance(fMin, fMax). Points above it blend toward MAX_COLOR, points below it toward
            // MIN_COLOR, and a point exactly on it gets ZERO_COLOR.
            double median = this.fMin + this.Distance(this.fMin, this.fMax) / 2.0;
            if (z > median)
            {
                double distance = z - median;
                double maxDistance = this.Distance(median, this.fMax);

                // A zero span from the middle to the extreme would divide by zero, so white is
                // returned instead.
                if (maxDistance == 0) return Color.White.ToVector3();

                // Equals distance / maxDistance: a point 0.25 above the middle, with 1 between the
                // middle and fMax, gives 0.25 before SmoothStep eases it.
                double amount = 1.0 / (maxDistance / distance);
                return Vector3.SmoothStep(this.ZERO_COLOR, this.MAX_COLOR, (float)amount);
            }
            else
            if (z < median)
            {
                double distance = median - z;
                double minDistance = this.Distance(median, this.fMin);

                if (minDistance == 0) return Color.White.ToVector3();

                double amount = 1.0 / (minDistance / distance);
                return Vector3.SmoothStep(this.ZERO_COLOR, this.MIN_COLOR, (float)amount);
            }
            else
            {
                return this.ZERO_COLOR;
            }
        }

        /// <summary>
        /// Rounds value toward zero onto steps of one tenth of the range. With min 0, max 10 and
        /// value 3.7, the step is 1 and the result is 3; -3.7 gives -3, because % keeps the sign of
        /// the dividend. If min equals max, the step is 0 and the result is NaN.
        /// </summary>
        private float GetContourValue(float value, float min, float max)
        {
            float contour = MathHelper.Distance(min, max) / 10.0f;
            return value - (value % contour);
        }

        /// <summary>
        /// θ is measured from the +Z axis and φ around it in the XY plane; r 2, θ π/2, φ 0 gives
        /// (2, 0, 0).
        /// </summary>
        protected Vector3 SphericalToCartesian(double r, double theta, double phi)
        {
            float x = (float)(r * Math.Sin(theta) * Math.Cos(phi));
            float y = (float)(r * Math.Sin(theta) * Math.Sin(phi));
            float z = (float)(r * Math.Cos(theta));

            return new Vector3(x, y, z);
        }

        protected double CalculateRadius(double theta, double phi, double time)
        {
            // Writes the shared parameters and then executes, so each call overwrites the values
            // left by the previous one.
            this.parameterTime.Value = time;
            this.parameterPhi.Value = phi;
            this.parameterTheta.Value = theta;

            // Unboxes the result; a result that is not a boxed double throws, and Calculate
            // catches that.
            return (double)this.Expression.Execute(this.Parameters);
        }

        protected Vector3 Calculate(double theta, double phi, double time)
        {
            Vector3 result = SphereGraph.Vector_NaN;

            // Any evaluation or conversion error only prints its message, leaving the point at
            // Vector_NaN so the build keeps going.
            try
            {
                double r = this.CalculateRadius(theta, phi, time);
                result = this.SphericalToCartesian(r, theta, phi);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return result;
        }

        private void AddLine(Vector3 p1, Vector3 p2, Color color)
        {
            this.ContainsNaN(p1, p2);

            // Color times a float scales every channel, so white with WireAlpha 0.6 becomes 153
            // per channel, about 0.6 after ToVector3. The scaled alpha channel is dropped.
            this.linesFXY[this.lineIndex++] = new VertexPositionNormalColor(p1, NORMAL, (color * this.WireAlpha).ToVector3());
            this.linesFXY[this.lineIndex++] = new VertexPositionNormalColor(p2, NORMAL, (color * this.WireAlpha).ToVector3());
        }

        private void AddTriangle(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            this.ContainsNaN(p1, p2, p3);

            // Each corner is coloured by its own Y, matching the Y extremes stored in fMin and
            // fMax, so colour blends across the triangle.
            Vector3 color1 = this.GetZColor(p1.Y);
            Vector3 color2 = this.GetZColor(p2.Y);
            Vector3 color3 = this.GetZColor(p3.Y);

            this.verticesFXY[this.vertexIndex++] = new VertexPositionNormalColor(p1, NORMAL, color1);
            this.verticesFXY[this.vertexIndex++] = new VertexPositionNormalColor(p2, NORMAL, color2);
            this.verticesFXY[this.vertexIndex++] = new VertexPositionNormalColor(p3, NORMAL, color3);
        }

        protected override void Create(CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Held while clearing, evaluating and filling the arrays, so Draw's upload waits for a
            // finished mesh. The lock is released even if cancellation throws.
            lock (this)
            {
                this.Reset();
                this.vertexIndex = 0;
                this.lineIndex = 0;
                this.fMin = double.NaN;
                this.fMax = double.NaN;

                // Ranges are kept in degrees and converted to radians point by point; the nested
                // loops must produce exactly Count() values per axis, or points overflows.
                Range rTheta = this.Ranges["θ"].Value.ToDegree();
                Range rPhi = this.Ranges["φ"].Value.ToDegree();

                double time = this.Time;

                Vector3[,] points = new Vector3[rTheta.Count(), rPhi.Count()];

                float minX = float.NaN;
                float minY = float.NaN;
                float minZ = float.NaN;
                float maxX = float.NaN;
                float maxY = float.NaN;
                float maxZ = float.NaN;

                int k = 0;
                for (double thetaDegrees = rTheta.From; thetaDegrees <= rTheta.To; thetaDegrees += rTheta.Step)
                {
                    // Cancellation is checked once per θ row and throws
                    // OperationCanceledException, abandoning the partly filled arrays.
                    token.ThrowIfCancellationRequested();

                    int j = 0;
                    for (double phiDegrees = rPhi.From; phiDegrees <= rPhi.To; phiDegrees += rPhi.Step)
                    {
                        double theta = this.DegToRad(thetaDegrees);
                        double phi = this.DegToRad(phiDegrees);

                        Vector3 point = this.Calculate(theta, phi, time);
                        // Each point goes through CutOff, SwapYZ and MapRange in that order before
                        // it is stored and measured.
                        point = this.CutOff(point);
                        point = this.SwapYZ(point);
                        point = this.MapRange(point);

                        points[k, j] = point;

                        // reference points
                        if (float.IsNaN(minX) || minX > point.X) minX = point.X;
                        if (float.IsNaN(minY) || minY > point.Y) minY = point.Y;
                        if (float.IsNaN(minZ) || minZ > point.Z) minZ = point.Z;
                        if (float.IsNaN(maxX) || maxX < point.X) maxX = point.X;
                        if (float.IsNaN(maxY) || maxY < point.Y) maxY = point.Y;
                        if (float.IsNaN(maxZ) || maxZ < point.Z) maxZ = point.Z;

                        j++;
                    }

                    k++;
                }

                this.fMin = minY;
                this.fMax = maxY;

                int rowCount = points.GetLength(0);
                int colCount = points.GetLength(1);

                // The counter is shared by every cell of the grid and is not reset per row.
                // Starting at 1, it exceeds 5 on the sixth cell and drops to 0, then the increment
                // brings it back to 1. So every sixth cell (0-based 5, 11, 17, ...) gets a segment
                // along θ, while every cell gets one along φ.
                int it = 1;
                k = 0;
                for (; k < rowCount - 1; k++)
                {
                    for (int j = 0; j < colCount - 1; j++)
                    {
                        {
                            // Each cell is split along its diagonal from [k, j] to [k+1, j+1] into
                            // two triangles, six vertices per cell. This caps the grid at 10922
                            // cells within the 65536-slot array.
                            Vector3 point1 = points[k, j];
                            Vector3 point2 = points[k + 1, j];
                            Vector3 point3 = points[k + 1, j + 1];
                            AddTriangle(point1, point2, point3);
                        }
                        {
                            Vector3 point1 = points[k, j];
                            Vector3 point2 = points[k, j + 1];
                            Vector3 point3 = points[k + 1, j + 1];
                            AddTriangle(point1, point2, point3);
                        }
                        {
                            Color color = Color.White;
                            AddLine(points[k, j], points[k, j + 1], color);
                            if (it > 5)
                            {
                                AddLine(points[k, j], points[k + 1, j], color);
                                it = 0;
                            }
                        }
                        it++;
                    }
                }
            }
        } // end-Create

        /// <summary>
        /// Scans the same grid as Create but takes |Z| of raw Calculate results, before CutOff,
        /// SwapYZ or MapRange. The result starts at 0, so it is never negative.
        /// </summary>
        public override double GetAbsoluteMaximum()
        {
            double max = 0.0;

            Range rTheta = this.Ranges["θ"].Value.ToDegree();
            Range rPhi = this.Ranges["φ"].Value.ToDegree();
            double time = this.Time;

            for (double thetaDegrees = rTheta.From; thetaDegrees <= rTheta.To; thetaDegrees += rTheta.Step)
            {
                for (double phiDegrees = rPhi.From; phiDegrees <= rPhi.To; phiDegrees += rPhi.Step)
                {
                    double theta = this.DegToRad(thetaDegrees);
                    double phi = this.DegToRad(phiDegrees);

                    Vector3 point = this.Calculate(theta, phi, time);
                    float z = Math.Abs(point.Z);

                    // A NaN point gives a NaN z, which never compares greater than max, so failed
                    // points are skipped.
                    if (z > max) max = z;
                }
            }

            return max;
        }

        private void UpdateVertexBuffer()
        {
            // Both whole arrays are uploaded, not just the filled part. Slots past vertexIndex and
            // lineIndex still hold EMPTY_VERTEX from Reset, all at the origin, so they form
            // zero-area triangles and zero-length lines.
            if (this.verticesFXY.Length > 2)
            {
                this.vertexFXYBuffer.SetData(this.verticesFXY);
                this.verticesLength = this.verticesFXY.Length;
            }
            else
            {
                this.verticesLength = 0;
            }

            if (this.linesFXY.Length > 1)
            {
                this.vertexFXYLineBuffer.SetData(this.linesFXY);
                this.linesLength = this.linesFXY.Length;
            }
            else
            {
                this.linesLength = 0;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The buffers and effect stay null until Initialize runs, hence the checks.
            if (vertexFXYBuffer != null) vertexFXYBuffer.Dispose();
            if (vertexFXYLineBuffer != null) vertexFXYLineBuffer.Dispose();
            if (eff != null) eff.Dispose();

            base.Dispose(disposing);
        }

        private void OnDrawModeChanged()
        {
            // A rebuild is started only when a non-empty function exists.
            if (this.function != null && !this.function.IsEmpty())
            {
                this.CreateAsync();
            }
        }

        public override void Reset()
        {
            // Needs the arrays from Initialize; it clears every slot so that vertices from a
            // larger earlier build do not linger past the new indices.
            for (int i = 0; i < this.verticesFXY.Length; i++) this.verticesFXY[i] = SphereGraph.EMPTY_VERTEX;
            for (int i = 0; i < this.linesFXY.Length; i++) this.linesFXY[i] = SphereGraph.EMPTY_VERTEX;
        }
    } // end-class
} // end-namespace
