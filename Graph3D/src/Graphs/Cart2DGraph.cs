/*
 * Plots one expression, or both sides of an equation, as 2D curves inside a 3D scene. Create
 * samples x across twice the configured range and evaluates each side. It clamps the values and
 * maps them into scene space, then appends two-triangle line quads for real and imaginary parts
 * into fixed CPU arrays. For equations it also solves for crossings, adds textured markers, and
 * fills triangles between the curves across the span of crossings. Draw uploads those arrays into
 * shared dynamic vertex buffers every frame, and TouchDown picks a crossing whose tooltip Draw
 * then renders. Initialize must run before Create or Draw, because it allocates every array and
 * buffer they index into.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Graph3D.Helpers;
using xFunc.Maths;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Collections;
using Complex = System.Numerics.Complex;
using Math = System.Math;
using Point = xFunc.Maths.Point;
using xFunc.Maths.Expressions.Programming;

namespace Graph3D.Graphs
{
    public class Cart2DGraph : BaseGraph
    {
        /// <summary>
        /// Default-valued vertex that Reset writes into every slot of intersectionVertices, so no
        /// marker from an earlier build keeps its data.
        /// </summary>
        static readonly VertexPositionColorTexture EmptyTextureVertex = new VertexPositionColorTexture();

        /// <summary>
        /// Culling is off because surface triangles get their winding from whichever curve lies on
        /// top. Those triangles must show in either order.
        /// </summary>
        static readonly RasterizerState rasterizerState = new RasterizerState()
        {
            MultiSampleAntiAlias = true,
            FillMode = FillMode.Solid,
            CullMode = CullMode.None,
        };
        /// <summary>
        /// Every surface vertex gets this normal. Draw and DrawSurface switch lighting off, so it
        /// does not shade what these draws produce.
        /// </summary>
        static readonly Vector3 NORMAL = new Vector3(0, 1, 0);

        /// <summary>
        /// Create clears this first and sets it only after a full pass. It stays false when the
        /// build returns on cancellation or throws out of the loop.
        /// </summary>
        bool created;

        /// <summary>
        /// Scratch array for the four quad corners that ContourHelper.GetLineVertices fills.
        /// AddLine and AddImaginaryLine both reuse it.
        /// </summary>
        VertexPositionNormalColor[] vertices = new VertexPositionNormalColor[4];
        /// <summary>
        /// Six vertices, two triangles, rebuilt by CreateRectangleVertices each time a tooltip
        /// background is drawn.
        /// </summary>
        VertexPositionColorTexture[] toolTipVertices = new VertexPositionColorTexture[6];
        /// <summary>
        /// Smallest and largest x of the crossings kept by UpdateIntersectionPoints. Reset sets
        /// them to Single.MaxValue and Single.MinValue, so with no crossings the surface test in
        /// Create never passes.
        /// </summary>
        double firstIntersection;
        double lastIntersection;
        /// <summary>
        /// Number of markers; each marker is two triangles, six vertices.
        /// </summary>
        int intersectionLength;
        /// <summary>
        /// Number of real surface triangles added this build.
        /// </summary>
        int surfaceLength;
        int imaginarySurfaceLength;
        Parameter parameterX, parameterT;
        IExpression exp, leftExp, rightExp;

        /// <summary>
        /// CPU copies of the geometry, sized in Initialize. Each line segment takes six vertices
        /// and each surface triangle three.
        /// </summary>
        VertexPositionNormalColor[] realLineVertices;
        VertexPositionNormalColor[] imagLineVertices;
        VertexPositionNormalColor[] realSurfaceVertices;
        VertexPositionNormalColor[] imagSurfaceVertices;
        VertexPositionColorTexture[] intersectionVertices;
        VertexPositionColorTexture[] pointVertices;
        /// <summary>
        /// Real and imaginary lines share this buffer. Each draw uploads its own array right before
        /// drawing.
        /// </summary>
        DynamicVertexBuffer vertexLineBuffer;
        /// <summary>
        /// Used for the selected ring and the tooltip rectangle, and loaded with the marker array
        /// before markers are drawn.
        /// </summary>
        DynamicVertexBuffer vertexIntersectionBuffer;
        /// <summary>
        /// Real and imaginary surfaces share this buffer the same way the lines share theirs.
        /// </summary>
        DynamicVertexBuffer vertexSurfaceBuffer;

        BasicEffect effect;

        /// <summary>
        /// Previous point for AddLineTo. Reset nulls it, so the first AddLineTo after a reset only
        /// records a point.
        /// </summary>
        Vector2? lastPosition;
        /// <summary>
        /// Next free vertex slot in each line array; every segment advances it by six.
        /// </summary>
        int realLineIndex, lineImagIndex;
        /// <summary>
        /// Triangle counts, two per segment. After three AddLine calls, realLineIndex is 18 and
        /// realLinesLength is 6.
        /// </summary>
        int realLinesLength, imaginaryLinesLength;
        int intersectionPointIndex;
        /// <summary>
        /// Next free vertex slot in each surface array, advanced by three per triangle.
        /// </summary>
        int vertexRealSurfaceIndex, vertexImagSurfaceIndex;
        Vector2 lastSurfacePoint = Vector2.Zero;

        /// <summary>
        /// Set during Create when a sampled imaginary part passes its sign test. DrawImaginaryLines
        /// draws nothing while it is false.
        /// </summary>
        bool containsComplex;

        /// <summary>
        /// Gates both the equation solver in Create and the marker pass in Draw.
        /// </summary>
        public bool IntersectionEnabled { get; set; } = true;
        /// <summary>
        /// Create reads this once per build to decide whether to add triangles. Draw also requires
        /// it before drawing surfaces.
        /// </summary>
        public bool IsSurfaceEnabled { get; set; } = true;

        /// <summary>
        /// An Equal is split into its two sides. Any other expression becomes the left side with a
        /// null right side, so Create then skips the second curve and the surface. The x and t
        /// parameters are kept as fields so evaluation can set their values directly.
        /// </summary>
        public Cart2DGraph(Game game, IExpression exp, AngleMeasurement measurement)
            : base(game, measurement)
        {
            this.exp = exp;
            if (exp is Equal)
            {
                leftExp = ((Equal)exp).Left;
                rightExp = ((Equal)exp).Right;
            }
            else
            {
                leftExp = exp;
                rightExp = null;
            }
            Scale = 1;
            Color = Color.Red;
            IsLoaded = false;
            Intersections = new List<IntersectionPoint>();

            Parameter param = new Parameter("x", 0);
            Parameter t = new Parameter("t", 0);
            AddParameter(param);
            AddParameter(t);
            // Create and GetAbsoluteMaximum read From, To and Step of this entry to drive
            // sampling.
            Ranges["x"] = new Range(-10, 10, 2000);
            Ranges["y"] = new Range(-10, 10, 100);
            parameterX = param;
            parameterT = t;
        }

        public Color Color { get; set; }
        /// <summary>
        /// Create sets this to whether more than one crossing was found. Draw needs it and
        /// IsSurfaceEnabled both true to draw surfaces.
        /// </summary>
        public bool IsSurfaceVisible { get; set; }

        public IExpression Left
        {
            get { return leftExp; }
        }

        public IExpression Right
        {
            get { return rightExp; }
        }

        /// <summary>
        /// Filled by AddIntersectionPoint, cleared by Reset and searched by TouchDown.
        /// </summary>
        public IList<IntersectionPoint> Intersections { get; private set; }

        /// <summary>
        /// When not null, Draw adds a ring over this point and a tooltip with its coordinates.
        /// </summary>
        public IntersectionPoint SelectedIntersection { get; set; }

        /// <summary>
        /// Allocates each CPU array with the same capacity as the GPU buffer it is uploaded into,
        /// so a whole-array SetData fits. IsInvalid is set before Reset so that Reset runs its
        /// blanking loops over the new arrays.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            realLineVertices = new VertexPositionNormalColor[100000];
            imagLineVertices = new VertexPositionNormalColor[100000];
            vertexLineBuffer = new DynamicVertexBuffer(Game.GraphicsDevice, typeof(VertexPositionNormalColor), 100000, BufferUsage.WriteOnly);

            realSurfaceVertices = new VertexPositionNormalColor[100000];
            imagSurfaceVertices = new VertexPositionNormalColor[100000];
            vertexSurfaceBuffer = new DynamicVertexBuffer(Game.GraphicsDevice, typeof(VertexPositionNormalColor), 100000, BufferUsage.WriteOnly);

            intersectionVertices = new VertexPositionColorTexture[5000];
            vertexIntersectionBuffer = new DynamicVertexBuffer(Game.GraphicsDevice, typeof(VertexPositionColorTexture), 5000, BufferUsage.WriteOnly);
            
            // Builds the 0.4-unit quad that DrawSelectedIntersection draws with the ring texture.
            CreateIntersectionPointVertices(ref pointVertices, 0.4f);

            effect = new BasicEffect(Game.GraphicsDevice);

            IsInvalid = true;
            Reset();
        }

        /// <summary>
        /// Returns the real part of the left side. A purely imaginary result becomes NaN rather
        /// than zero: (0, 2) gives NaN, while (3, 2) gives 3. GetAbsoluteMaximum relies on this,
        /// since NaN loses every comparison there.
        /// </summary>
        protected double Calculate(double x, double t)
        {
            Complex result = GetLeftResult(x, t);
            if (result.Real == 0 && result.Imaginary != 0)
                return double.NaN;
            return result.Real;
        }

        /// <summary>
        /// Writes x and t into the shared parameter objects, then executes the left side. A double
        /// becomes a complex value with zero imaginary part. A Complex passes only while
        /// IsComplexEnabled is set. Any other result, or any exception, yields NaN for both parts.
        /// Since the parameters are shared fields, each call overwrites the values the previous
        /// call left.
        /// </summary>
        protected Complex GetLeftResult(double x, double t)
        {
            try
            {
                parameterX.Value = x;
                parameterT.Value = t;
                object result = Left.Execute(Parameters);
                if (result is double)
                {
                    return new Complex((double)result, 0);
                }
                else if (result is Complex && IsComplexEnabled)
                {
                    return (Complex)result;
                }
            }
            catch
            {
            }
            return new Complex(double.NaN, double.NaN);
        }

        /// <summary>
        /// Same evaluation for the right side. When Right is null, the call throws inside the try,
        /// and the catch turns it into the NaN result.
        /// </summary>
        protected Complex GetRightResult(double x, double t)
        {
            try
            {
                parameterX.Value = x;
                parameterT.Value = t;
                object result = Right.Execute(Parameters);
                if (result is double)
                {
                    return new Complex((double)result, 0);
                }
                else if (result is Complex && IsComplexEnabled)
                {
                    return (Complex)result;
                }
            }
            catch
            {
            }
            return new Complex(double.NaN, double.NaN);
        }

        /// <summary>
        /// Returns the builder to its empty state before a rebuild. fMin and fMax become NaN so the
        /// first non-NaN sample seeds them. Vertex arrays are blanked only while IsInvalid is set;
        /// otherwise vertices past the new write indices keep their old contents.
        /// </summary>
        public override void Reset()
        {
            SelectedIntersection = null;
            Intersections.Clear();
            lastPosition = null;
            realLineIndex = 0;
            lineImagIndex = 0;
            firstIntersection = Single.MaxValue;
            lastIntersection = Single.MinValue;
            fMin = double.NaN;
            fMax = double.NaN;

            intersectionLength = 0;
            intersectionPointIndex = 0;
            vertexRealSurfaceIndex = 0;
            surfaceLength = 0;
            realLinesLength = 0;
            imaginaryLinesLength = 0;

            // The array is null until Initialize has run.
            if (intersectionVertices != null)
            {
                for (int i = 0; i < intersectionVertices.Length; i++)
                {
                    intersectionVertices[i] = EmptyTextureVertex;
                }
            }

            // Blank vertex with a zero color vector and default position.
            VertexPositionNormalColor emptyVertex = new VertexPositionNormalColor
            {
                Color = (Color.Transparent * 0f).ToVector3(),
            };

            if (IsInvalid)
            {
                int i;
                // Before Initialize the arrays are null, so i < null evaluates to false and each
                // loop runs zero times.
                for (i = 0; i < realLineVertices?.Length; i++)
                {
                    realLineVertices[i] = emptyVertex;
                    imagLineVertices[i] = emptyVertex;
                }

                for (i = 0; i < realSurfaceVertices?.Length; i++)
                {
                    realSurfaceVertices[i] = emptyVertex;
                }

                for (i = 0; i < imagSurfaceVertices?.Length; i++)
                {
                    imagSurfaceVertices[i] = emptyVertex;
                }
            }
        }

        /// <summary>
        /// Clamps a value into [min, max] for the surface, sending infinities to the nearer bound
        /// and keeping NaN as NaN. With min -20 and max 20: 35 gives 20, negative infinity gives
        /// -20, 5 stays 5. Each path returns a value, so the callers' .Value does not throw.
        /// </summary>
        double? CutOffSurface(double value, double min, double max)
        {
            if (double.IsNaN(value)) return double.NaN;
            if (double.IsPositiveInfinity(value)) return max;
            if (double.IsNegativeInfinity(value)) return min;
            if (double.IsInfinity(value)) return double.NaN;
            if (value > max) return max;
            if (value < min) return min;
            return value;
        }

        protected override void Create(CancellationToken token)
        {
            // Cleared first so a cancelled or failed build leaves it false.
            created = false;
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Reset and the whole rebuild run while holding the lock on this instance.
            lock (this)
            {
                Reset();

                // The solver runs before sampling because the surface test inside the loop needs
                // firstIntersection and lastIntersection.
                if (IntersectionEnabled && exp is Equal)
                {
                    UpdateIntersectionPoints();
                }

                int i = 0;
                Color colorImg = InvertColor(Color);
                containsComplex = false;

                // Snapshots time and both flags once, so every sample in a build uses the same
                // settings.
                double time = Time;
                bool complexEnabled = IsComplexEnabled;
                bool surfaceEnabled = IsSurfaceEnabled;

                Range range = Ranges["x"].Value;
                // Spans twice the configured range with twice the step. From -10 and To 10 sample
                // x from -20 to 20, with the same number of samples as the range itself. Each pass
                // draws the segment from x to the next sample x1.
                for (double x = range.From * 2; x <= range.To * 2; x += range.Step * 2, i++)
                {
                    // Throws OperationCanceledException out of the lock, leaving created false and
                    // the arrays partly filled.
                    token.ThrowIfCancellationRequested();

                    // Casting to float before evaluating makes each vertex use exactly the x that
                    // was evaluated.
                    float x0 = (float)x;
                    float x1 = (float)(x + range.Step * 2);
                    
                    Complex left0 = GetLeftResult(x0, time);
                    double y0 = left0.Real;

                    Complex left1 = GetLeftResult(x1, time);

                    // Line values are clamped with CutOff to double the y window bounds. The
                    // surface copies use CutOffSurface, which keeps NaN for undefined points.
                    double yc0 = CutOff(left0.Real, _minY * 2, _maxY * 2);
                    float yc0Surface = (float)CutOffSurface(left0.Real, _minY * 2, _maxY * 2).Value;

                    double yc1 = CutOff(left1.Real, _minY * 2, _maxY * 2);
                    float yc1Surface = (float)CutOffSurface(left1.Real, _minY * 2, _maxY * 2).Value;

                    // MapRange gets the window as its source and -5 to 5 as its target, for x and
                    // for both kinds of y values.
                    float q0 = MapRange(x0, _minX, _maxX, -5, 5);
                    float q1 = MapRange(x1, _minX, _maxX, -5, 5);
                    float w0 = (float)MapRange(yc0, _minY, _maxY, -5, 5);
                    float w1 = (float)MapRange(yc1, _minY, _maxY, -5, 5);

                    float e0 = MapRange(yc0Surface, _minY, _maxY, -5, 5);
                    float e1 = MapRange(yc1Surface, _minY, _maxY, -5, 5);

                    // Adds the real segment of the left side at every step, in the graph color.
                    AddLine(new Vector2(q0, w0), new Vector2(q1, w1), Color);

                    if (complexEnabled)
                    {
                        double imag0 = left0.Imaginary;
                        imag0 = CutOff(imag0, _minY * 2, _maxY * 2);

                        double imag1 = left1.Imaginary;
                        imag1 = CutOff(imag1, _minY * 2, _maxY * 2);

                        float w0i = (float)MapRange(imag0, _minY, _maxY, -5, 5);
                        float w1i = (float)MapRange(imag1, _minY, _maxY, -5, 5);

                        AddImaginaryLine(new Vector2(q0, w0i), new Vector2(q1, w1i), colorImg);

                        // Marks the graph as holding complex values when left0 has a positive
                        // imaginary part or left1 a negative one.
                        if (left0.Imaginary > 0 || left1.Imaginary < 0)
                            containsComplex = true;
                    }

                    // Right graph
                    if (Right != null)
                    {
                        Complex right0 = GetRightResult(x0, time);
                        Complex right1 = GetRightResult(x1, time);

                        double yc2 = CutOff(right0.Real, _minY * 2, _maxY * 2);
                        float yc2Surface = (float)CutOffSurface(right0.Real, _minY * 2, _maxY * 2).Value;

                        double yc3 = CutOff(right1.Real, _minY * 2, _maxY * 2);
                        float yc3Surface = (float)CutOffSurface(right1.Real, _minY * 2, _maxY * 2).Value;

                        float w2 = (float)MapRange(yc2, _minY, _maxY, -5, 5);
                        float w3 = (float)MapRange(yc3, _minY, _maxY, -5, 5);

                        float e2 = MapRange(yc2Surface, _minY, _maxY, -5, 5);
                        float e3 = MapRange(yc3Surface, _minY, _maxY, -5, 5);

                        AddLine(new Vector2(q0, w2), new Vector2(q1, w3), Color.Lerp(Color, Color.Black, 0.7f));

                        if (complexEnabled)
                        {
                            double imag2 = right0.Imaginary;
                            imag2 = CutOff(imag2, _minY * 2, _maxY * 2);

                            double imag3 = right1.Imaginary;
                            imag3 = CutOff(imag3, _minY * 2, _maxY * 2);

                            float w2i = (float)MapRange(imag2, _minY, _maxY, -5, 5);
                            float w3i = (float)MapRange(imag3, _minY, _maxY, -5, 5);

                            AddImaginaryLine(new Vector2(q0, w2i), new Vector2(q1, w3i), Color.Lerp(colorImg, Color.Black, 0.7f));

                            if (right0.Imaginary > 0 || right1.Imaginary < 0)
                                containsComplex = true;
                        }

                        // Add surface
                        if (surfaceEnabled && x0 >= firstIntersection && x1 <= lastIntersection)
                        {
                            // Quad corners: v0 is the left curve at x0, v1 the right curve at x0,
                            // v2 the right curve at x1, v4 the left curve at x1. The triangles
                            // v0-v1-v2 and v2-v4-v0 cover the strip.
                            Vector3 v0 = new Vector3(q0, e0, 0);
                            Vector3 v1 = new Vector3(q0, e2, 0);
                            Vector3 v2 = new Vector3(q1, e3, 0);

                            // Sign of left minus right at x0. With e0 = 2 and e2 = -1 it is
                            // positive, giving the full color. Below, equal or undefined gives the
                            // darkened color.
                            double direction = 0;
                            if (!double.IsNaN(e0) && !double.IsNaN(e2)) direction = Math.Sign(e0 - e2);

                            AddTriangle(v0, v1, v2, direction > 0 ? Color : Color.Lerp(Color, Color.Black, 0.7f));

                            Vector3 v3 = v2;
                            Vector3 v4 = new Vector3(q1, e1, 0);
                            Vector3 v5 = v0;

                            AddTriangle(v3, v4, v5, direction > 0 ? Color : Color.Lerp(Color, Color.Black, 0.7f));
                        }
                    }

                    // Tracks the extremes of the raw, unclamped left values. NaN samples fall
                    // through because every comparison with NaN is false.
                    if (double.IsNaN(fMin) && !double.IsNaN(y0))
                    {
                        fMin = y0;
                    }
                    else if (y0 < fMin)
                    {
                        fMin = y0;
                    }

                    if (double.IsNaN(fMax) && !double.IsNaN(y0))
                    {
                        fMax = y0;
                    }
                    else if (y0 > fMax)
                    {
                        fMax = y0;
                    }
                }
                // Surface drawing needs at least two crossings to bound a region.
                IsSurfaceVisible = Intersections.Count > 1;
            }
            created = true;
        }

        /// <summary>
        /// Returns the largest absolute real value of the left side over the configured range, not
        /// doubled, at the current time. NaN and purely imaginary samples are skipped. If nothing
        /// is finite and defined it returns 0.
        /// </summary>
        public override double GetAbsoluteMaximum()
        {
            double result = 0;
            var range = Ranges["x"];
            for (double x = range.Value.From; x <= range.Value.To; x += range.Value.Step)
            {
                double value = Math.Abs(Calculate(x, Time));
                if (value > result)
                {
                    result = value;
                }
            }
            return result;
        }

        /// <summary>
        /// Draws surfaces first, then lines, then markers, then the selected ring and tooltip. The
        /// surface and line draws turn off depth testing, so each later layer paints over the
        /// earlier ones. The alpha set here is replaced by SurfaceAlpha or WireAlpha inside those
        /// draws.
        /// </summary>
        public override void Draw(GameTime gameTime, Matrix world, Matrix view, Matrix projection, float alpha)
        {
            Game.GraphicsDevice.RasterizerState = rasterizerState;
            Game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            Game.GraphicsDevice.BlendState = BlendState.AlphaBlend;

            effect.World = world;
            effect.View = view;
            effect.Projection = projection;
            effect.LightingEnabled = false;
            effect.TextureEnabled = false;
            effect.VertexColorEnabled = true;
            effect.Alpha = alpha;

            if (IsSurfaceEnabled && IsSurfaceVisible)
            {
                DrawSurface(effect);
                if (IsComplexEnabled)
                    DrawImaginarySurface(effect);
            }
            DrawLines(effect);
            if (IsComplexEnabled)
                DrawImaginaryLines(effect);

            if (IntersectionEnabled)
                DrawIntersectionPoints();

            if (SelectedIntersection != null)
            {
                DrawSelectedIntersection(SelectedIntersection);
                DrawToolTip(gameTime, world, view, projection, 1, SelectedIntersection, Color.Lerp(Color, Color.Black, 0.1f));
            }
        }

        /// <summary>
        /// ContourHelper gives the four corners of a 0.03-wide quad. They are stored as two
        /// triangles, (topLeft, topRight, bottomLeft) and (topLeft, bottomRight, bottomLeft). The
        /// array holds 100000 vertices, so 16666 segments fit; the next one throws
        /// IndexOutOfRangeException.
        /// </summary>
        void AddLine(Vector2 p1, Vector2 p2, Color color)
        {
            ContourHelper.GetLineVertices(p1, p2, color, 0.03f, ref vertices);

            VertexPositionNormalColor topLeft = vertices[0];
            VertexPositionNormalColor topRight = vertices[1];
            VertexPositionNormalColor bottomLeft = vertices[2];
            VertexPositionNormalColor bottomRight = vertices[3];

            realLineVertices[realLineIndex++] = topLeft;
            realLineVertices[realLineIndex++] = topRight;
            realLineVertices[realLineIndex++] = bottomLeft;
            realLinesLength++;

            realLineVertices[realLineIndex++] = topLeft;
            realLineVertices[realLineIndex++] = bottomRight;
            realLineVertices[realLineIndex++] = bottomLeft;
            realLinesLength++;
        }

        /// <summary>
        /// Joins the given point to the previous one. The first call after Reset only stores the
        /// point.
        /// </summary>
        void AddLineTo(Vector2 position, Color color)
        {
            if (lastPosition != null)
            {
                AddLine(lastPosition.Value, position, color);
            }
            lastPosition = position;
        }

        /// <summary>
        /// Same quad layout as AddLine, written to the imaginary array and counters, and sharing
        /// the same scratch corners.
        /// </summary>
        void AddImaginaryLine(Vector2 p1, Vector2 p2, Color color)
        {
            ContourHelper.GetLineVertices(p1, p2, color, 0.03f, ref vertices);

            VertexPositionNormalColor topLeft = vertices[0];
            VertexPositionNormalColor topRight = vertices[1];
            VertexPositionNormalColor bottomLeft = vertices[2];
            VertexPositionNormalColor bottomRight = vertices[3];

            imagLineVertices[lineImagIndex++] = topLeft;
            imagLineVertices[lineImagIndex++] = topRight;
            imagLineVertices[lineImagIndex++] = bottomLeft;
            imaginaryLinesLength++;

            imagLineVertices[lineImagIndex++] = topLeft;
            imagLineVertices[lineImagIndex++] = bottomRight;
            imagLineVertices[lineImagIndex++] = bottomLeft;
            imaginaryLinesLength++;
        }

        /// <summary>
        /// Replaces the array with a square of side size, whose corner starts at (-0.1, -0.1), with
        /// texture coordinates covering the whole texture. With size 0.4 it spans (-0.1, -0.1) to
        /// (0.3, 0.3). DrawSelectedIntersection then moves it to the point.
        /// </summary>
        void CreateIntersectionPointVertices(ref VertexPositionColorTexture[] pointVertices, float size)
        {
            int i = 0;
            pointVertices = new VertexPositionColorTexture[2 * 3];
            Vector2 offset = new Vector2(-0.1f, -0.1f);
            Color color = Color.White;
            pointVertices[i++] = new VertexPositionColorTexture(new Vector3(offset.X, offset.Y, 0), color, new Vector2(0, 0));
            pointVertices[i++] = new VertexPositionColorTexture(new Vector3(offset.X + size, offset.Y, 0), color, new Vector2(1, 0));
            pointVertices[i++] = new VertexPositionColorTexture(new Vector3(offset.X, offset.Y + size, 0), color, new Vector2(0, 1));

            pointVertices[i++] = new VertexPositionColorTexture(new Vector3(offset.X + size, offset.Y, 0), color, new Vector2(1, 0));
            pointVertices[i++] = new VertexPositionColorTexture(new Vector3(offset.X + size, offset.Y + size, 0), color, new Vector2(1, 1));
            pointVertices[i++] = new VertexPositionColorTexture(new Vector3(offset.X, offset.Y + size, 0), color, new Vector2(0, 1));
        }

        /// <summary>
        /// Fills an existing array, which needs at least six slots, with a width by height
        /// rectangle in the same layout and offset.
        /// </summary>
        void CreateRectangleVertices(ref VertexPositionColorTexture[] vertices, float width, float height, Color color)
        {
            Vector2 offset = new Vector2(-0.1f, -0.1f);
            int i = 0;
            vertices[i++] = new VertexPositionColorTexture(new Vector3(offset.X, offset.Y, 0), color, new Vector2(0, 0));
            vertices[i++] = new VertexPositionColorTexture(new Vector3(offset.X + width, offset.Y, 0), color, new Vector2(1, 0));
            vertices[i++] = new VertexPositionColorTexture(new Vector3(offset.X, offset.Y + height, 0), color, new Vector2(0, 1));

            vertices[i++] = new VertexPositionColorTexture(new Vector3(offset.X + width, offset.Y, 0), color, new Vector2(1, 0));
            vertices[i++] = new VertexPositionColorTexture(new Vector3(offset.X + width, offset.Y + height, 0), color, new Vector2(1, 1));
            vertices[i++] = new VertexPositionColorTexture(new Vector3(offset.X, offset.Y + height, 0), color, new Vector2(0, 1));
        }

        /// <summary>
        /// Maps the data point into scene space and shifts it by half of 0.2, so a 0.2 square
        /// centres on it. The color is blended toward black by 0.2. The stored IntersectionPoint
        /// gets the shifted corner, not the mapped point. At 5000 vertices, 833 markers fit.
        /// </summary>
        public void AddIntersectionPoint(double x, double y)
        {
            Vector2 location = MapRange(new Vector2((float)x, (float)y));

            float size = 0.2f;
            location -= new Vector2(size / 2, size / 2);
            Color color = BlendColor(Color, Color.Black, 0.2f);

            intersectionVertices[intersectionPointIndex++] = new VertexPositionColorTexture(new Vector3(location.X, location.Y, 0), color, new Vector2(0, 0));
            intersectionVertices[intersectionPointIndex++] = new VertexPositionColorTexture(new Vector3(location.X + size, location.Y, 0), color, new Vector2(1, 0));
            intersectionVertices[intersectionPointIndex++] = new VertexPositionColorTexture(new Vector3(location.X, location.Y + size, 0), color, new Vector2(0, 1));

            VertexPositionColorTexture topRight = new VertexPositionColorTexture(new Vector3(location.X + size, location.Y, 0), color, new Vector2(1, 0));
            VertexPositionColorTexture bottomRight = new VertexPositionColorTexture(new Vector3(location.X + size, location.Y + size, 0), color, new Vector2(1, 1));
            VertexPositionColorTexture bottomLeft = new VertexPositionColorTexture(new Vector3(location.X, location.Y + size, 0), color, new Vector2(0, 1));

            intersectionVertices[intersectionPointIndex++] = topRight;
            intersectionVertices[intersectionPointIndex++] = bottomRight;
            intersectionVertices[intersectionPointIndex++] = bottomLeft;

            intersectionLength++;

            Intersections.Add(new IntersectionPoint(location, x, y));
        }

        /// <summary>
        /// Adds triangles only while the write index is below 65532. Since the index moves in steps
        /// of three, at most 21844 triangles are kept per build, and later ones are dropped without
        /// error.
        /// </summary>
        void AddTriangle(Vector3 p1, Vector3 p2, Vector3 p3, Color color)
        {
            Vector3 vector = color.ToVector3();
            if (vertexRealSurfaceIndex >= 65532)
            {
                return;
            }
            realSurfaceVertices[vertexRealSurfaceIndex++] = new VertexPositionNormalColor(p1, NORMAL, vector);
            realSurfaceVertices[vertexRealSurfaceIndex++] = new VertexPositionNormalColor(p2, NORMAL, vector);
            realSurfaceVertices[vertexRealSurfaceIndex++] = new VertexPositionNormalColor(p3, NORMAL, vector);
            surfaceLength++;
        }

        /// <summary>
        /// Same capped append for the imaginary surface arrays and counter.
        /// </summary>
        void AddImaginaryTriangle(Vector3 p1, Vector3 p2, Vector3 p3, Color color)
        {
            Vector3 vector = color.ToVector3();
            if (vertexImagSurfaceIndex >= 65532)
            {
                return;
            }
            imagSurfaceVertices[vertexImagSurfaceIndex++] = new VertexPositionNormalColor(p1, NORMAL, vector);
            imagSurfaceVertices[vertexImagSurfaceIndex++] = new VertexPositionNormalColor(p2, NORMAL, vector);
            imagSurfaceVertices[vertexImagSurfaceIndex++] = new VertexPositionNormalColor(p3, NORMAL, vector);
            imaginarySurfaceLength++;
        }

        /// <summary>
        /// Uploads the whole array each frame. realLinesLength only decides whether to draw at all;
        /// the call covers a fixed 10000 triangles, 30000 vertices, from the buffer start.
        /// </summary>
        void DrawLines(BasicEffect eff)
        {
            if (realLinesLength > 0)
            {
                vertexLineBuffer.SetData<VertexPositionNormalColor>(realLineVertices);
                eff.Alpha = WireAlpha;
                eff.GraphicsDevice.SetVertexBuffer(vertexLineBuffer);
                eff.GraphicsDevice.DepthStencilState = DepthStencilState.None;

                foreach (var pass in eff.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    eff.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, 10000);
                }
            }
        }

        /// <summary>
        /// Reuses the real-line buffer, which the earlier DrawLines call in Draw has already
        /// consumed. It draws exactly count triangles and needs containsComplex set.
        /// </summary>
        void DrawImaginaryLines(BasicEffect eff)
        {
            // A build's Reset zeroes imaginaryLinesLength on its own thread, so it is read once.
            var count = imaginaryLinesLength;
            if (count > 0 && containsComplex && IsComplexEnabled)
            {
                vertexLineBuffer.SetData<VertexPositionNormalColor>(imagLineVertices);
                eff.Alpha = WireAlpha;
                eff.GraphicsDevice.SetVertexBuffer(vertexLineBuffer);

                foreach (var pass in eff.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    effect.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, count);
                }
            }
        }

        /// <summary>
        /// Uses the game's current world, view and projection rather than Draw's arguments,
        /// translated to the point's mapped location. The ring quad is drawn straight from
        /// pointVertices. It leaves World changed, so DrawTexture sets World again afterwards.
        /// </summary>
        void DrawSelectedIntersection(IntersectionPoint point)
        {
            vertexIntersectionBuffer.SetData<VertexPositionColorTexture>(pointVertices);
            effect.GraphicsDevice.SetVertexBuffer(vertexIntersectionBuffer);

            effect.World = Graph3DGame.Current.currentWorld * Matrix.CreateTranslation(point.MappedLocation.X, point.MappedLocation.Y, 0);
            effect.View = Graph3DGame.Current.currentView;
            effect.Projection = Graph3DGame.Current.currentPerspective;
            effect.LightingEnabled = false;
            effect.TextureEnabled = true;
            effect.Texture = xFunc.Maths.Extensions.Textures.Ring;
            effect.VertexColorEnabled = false;
            effect.Alpha = 1;
            foreach (var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                effect.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, pointVertices, 0, 1 * 2);
            }
        }

        /// <summary>
        /// Draws intersectionLength * 2 triangles straight from the marker array with the circle
        /// texture. VertexColorEnabled stays on from Draw, so markers take their vertex color.
        /// </summary>
        void DrawIntersectionPoints()
        {
            if (intersectionLength < 1) return;
            vertexIntersectionBuffer.SetData<VertexPositionColorTexture>(intersectionVertices);
            effect.GraphicsDevice.SetVertexBuffer(vertexIntersectionBuffer);
            
            effect.LightingEnabled = false;
            effect.TextureEnabled = true;
            effect.Texture = xFunc.Maths.Extensions.Textures.Circle;
            effect.Alpha = 1;
            foreach (var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                if (intersectionLength > 0)
                {
                    effect.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, intersectionVertices, 0, intersectionLength * 2);
                }
            }
        }

        /// <summary>
        /// Draws at SurfaceAlpha with depth testing off, so the lines drawn afterwards sit on top.
        /// Like DrawLines, it draws a fixed 10000 triangles.
        /// </summary>
        void DrawSurface(BasicEffect eff)
        {
            vertexSurfaceBuffer.SetData<VertexPositionNormalColor>(realSurfaceVertices);
            eff.GraphicsDevice.SetVertexBuffer(vertexSurfaceBuffer);
            eff.GraphicsDevice.BlendState = BlendState.AlphaBlend;
            eff.GraphicsDevice.DepthStencilState = DepthStencilState.None;

            eff.LightingEnabled = false;
            eff.TextureEnabled = false;
            eff.Alpha = SurfaceAlpha;
            foreach (var pass in eff.CurrentTechnique.Passes)
            {
                pass.Apply();
                effect.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, 10000);
            }
        }

        /// <summary>
        /// Does not set depth state itself; it inherits the state DrawSurface leaves, which always
        /// runs just before it in Draw.
        /// </summary>
        void DrawImaginarySurface(BasicEffect eff)
        {
            vertexSurfaceBuffer.SetData<VertexPositionNormalColor>(imagSurfaceVertices);
            eff.GraphicsDevice.SetVertexBuffer(vertexSurfaceBuffer);
            eff.GraphicsDevice.BlendState = BlendState.AlphaBlend;

            eff.LightingEnabled = false;
            eff.TextureEnabled = false;
            eff.Alpha = SurfaceAlpha;
            foreach (var pass in eff.CurrentTechnique.Passes)
            {
                pass.Apply();
                effect.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, 10000);
            }
        }

        /// <summary>
        /// Hit-tests every crossing against the ray, passing 0.5, and keeps the one with the
        /// smallest returned distance. A miss clears the selection, and a hit marks the chosen
        /// point selected.
        /// </summary>
        public void TouchDown(TouchLocation location, Ray ray)
        {
            IntersectionPoint selected = null;
            float min = float.MaxValue;
            foreach (var point in Intersections)
            {
                float? value = point.Intersects(ray, 0.5f);
                if (value.HasValue && value.Value < min)
                {
                    selected = point;
                    min = value.Value;
                }
            }
            if (selected != null)
            {
                selected.IsSelected = true;
                SelectedIntersection = selected;
            }
            else
            {
                SelectedIntersection = null;
            }
        }

        public void TouchMove(TouchLocation location, Ray ray)
        {
        }

        public void TouchUp(TouchLocation location, Ray ray)
        {
        }

        /// <summary>
        /// Estimates text width at 0.2 per character and 0.1 per dot. "X≈ 1.5" has six characters,
        /// one a dot, giving 5 × 0.2 + 0.1 = 1.1. This matches the advance that DrawText uses.
        /// </summary>
        float MeasureTextWidth(string text)
        {
            float value = 0;
            foreach (char c in text)
            {
                value += c == '.' ? 0.1f : 0.2f;
            }
            return value;
        }

        /// <summary>
        /// Moves 0.2 right per character. A dot is pulled back 0.05 before drawing and again after,
        /// so it advances a net 0.1, as MeasureTextWidth assumes.
        /// </summary>
        void DrawText(GameTime gameTime, Matrix world, Matrix view, Matrix projection, Vector3 position, string text, Color color)
        {
            Vector3 cPosition = position;
            foreach (char c in text)
            {
                if (c == '.')
                {
                    cPosition -= new Vector3(0.05f, 0, 0);
                }
                DrawCharacter(gameTime, world, view, projection, cPosition, c, color);
                cPosition += new Vector3(0.2f, 0, 0);
                if (c == '.') cPosition -= new Vector3(0.05f, 0, 0);
            }
        }

        /// <summary>
        /// Characters with no entry in the game's model table are skipped. Each model is scaled by
        /// 0.0015 and then placed at position.
        /// </summary>
        void DrawCharacter(GameTime gameTime, Matrix world, Matrix view, Matrix projection, Vector3 position, char c, Color color)
        {
            if (!Graph3DGame.Current.Models.ContainsKey(c))
            {
                return;
            }

            float rotX = Graph3DGame.Current.CurrentRotationX;
            float rotY = Graph3DGame.Current.CurrentRotationY;

            GraphicsDevice device = Graph3DGame.Current.GraphicsDevice;
            device.RasterizerState = RasterizerState.CullNone;
            device.BlendState = BlendState.AlphaBlend;
            device.DepthStencilState = DepthStencilState.None;

            Model model = Graph3DGame.Current.Models[c];
            model.Draw(
                world * Matrix.CreateScale(0.0015f) * Matrix.CreateTranslation(position),
                view, projection, color.ToVector3(), 1);
        }

        /// <summary>
        /// Rebuilds the rectangle, uploads it to the marker buffer and draws its two triangles with
        /// the given texture, tinted by vertex color. Culling is clockwise here, unlike the rest of
        /// the graph.
        /// </summary>
        void DrawTexture(GameTime gameTime, Matrix world, Matrix view, Matrix projection, float alpha, float x, float y, float width, float height, Texture2D texture, Color color)
        {
            CreateRectangleVertices(ref toolTipVertices, width, height, color);

            vertexIntersectionBuffer.SetData<VertexPositionColorTexture>(toolTipVertices);

            effect.World = world * Matrix.CreateTranslation(x, y, 0);
            effect.GraphicsDevice.SetVertexBuffer(vertexIntersectionBuffer);
            
            effect.GraphicsDevice.BlendState = BlendState.AlphaBlend;
            effect.GraphicsDevice.RasterizerState = RasterizerState.CullClockwise;
            effect.GraphicsDevice.DepthStencilState = DepthStencilState.None;
            effect.LightingEnabled = false;
            effect.TextureEnabled = true;
            effect.VertexColorEnabled = true;
            effect.Texture = texture;
            effect.Alpha = 1;
            foreach (var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                effect.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, 2);
            }
        }

        /// <summary>
        /// Non-negative values get a leading space so they line up with negatives' minus sign. The
        /// value is formatted against π with a tolerance of 0.0001.
        /// </summary>
        string FormatValue(double value)
        {
            string result = string.Empty;
            if (value >= 0)
            {
                result += " ";
            }
            return result + FormatHelper.FormatMultiplier(value, Math.PI, 'π', 0.0001);
        }

        /// <summary>
        /// Places the box 0.6 left and 0.6 above the point. Its width is the wider line plus 0.2
        /// padding; widths 1.1 and 1.3 give 1.5. The first line is drawn 0.4 above the second.
        /// </summary>
        void DrawToolTip(GameTime gameTime, Matrix world, Matrix view, Matrix projection, float alpha, IntersectionPoint point, Color color)
        {
            Vector2 topLeft = point.MappedLocation + new Vector2(-0.6f, +0.6f);
            string textLine1 = "X≈" + FormatValue(point.XValue);
            string textLine2 = "Y≈" + FormatValue(point.YValue);
            float maxWidth = Math.Max(MeasureTextWidth(textLine1), MeasureTextWidth(textLine2)) + 0.2f;
            float height = 0.8f; // 2 * 0.4f

            DrawTexture(gameTime, world, view, projection, alpha, topLeft.X, topLeft.Y, maxWidth, height, xFunc.Maths.Extensions.Textures.ToolTip, color);
            DrawText(gameTime, world, view, projection, new Vector3(topLeft.X + 0.1f, topLeft.Y + 0.4f, 0), textLine1, Microsoft.Xna.Framework.Color.White);
            DrawText(gameTime, world, view, projection, new Vector3(topLeft.X + 0.1f, topLeft.Y, 0), textLine2, Microsoft.Xna.Framework.Color.White);
        }

        /// <summary>
        /// Solves the equation for x over the doubled x window. Any exception from the solver
        /// yields an empty array, so Create simply shows no crossings.
        /// </summary>
        Point[] GetIntersections(IExpression equation, AngleMeasurement measurement, double time)
        {
            try
            {
                EquationSolver eq = new EquationSolver(equation, "x", measurement);
                return eq.Solve(_minX * 2, _maxX * 2, 5);
            }
            catch
            {
                return new Point[0];
            }
        }

        /// <summary>
        /// Drops solutions outside the doubled window, adds a marker for each one kept and tracks
        /// the extreme x values. Solutions at -3, 1 and 4 give first -3 and last 4, so the surface
        /// fills between -3 and 4.
        /// </summary>
        void UpdateIntersectionPoints()
        {
            Point[] points = GetIntersections(exp, Measurement, Time);

            firstIntersection = Single.MaxValue;
            lastIntersection = Single.MinValue;
            foreach (Point point in points)
            {
                if (point.X < _minX * 2 || point.X > _maxX * 2)
                {
                    continue;
                }
                AddIntersectionPoint(point.X, point.Y);
                if (point.X < firstIntersection)
                {
                    firstIntersection = point.X;
                }
                if (point.X > lastIntersection)
                {
                    lastIntersection = point.X;
                }
            }
        }
    }
}
