/*
 * Samples an expression z = f(x, y, t) over the current x and y ranges and draws the result as a
 * colored triangle surface, a grid of wire lines and contour geometry using the MonoGame/XNA
 * graphics API. Create fills a grid of sample points, records the z extremes in fMin and fMax for
 * coloring, turns each grid cell into two triangles plus optional lines in CPU arrays, and asks
 * ContourHelper for contour lines or filled bands. Draw runs each frame: UpdateVertexBuffer copies
 * those arrays into dynamic GPU buffers, then the surface, the contour and, when contours are off,
 * the wire are drawn. Initialize must run first because it allocates the arrays, buffers and
 * effect that the other methods fill and read. Create holds a lock on the graph while it writes
 * the index counters that Draw reads.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Collections;

namespace Graph3D.Graphs
{
    /// <summary>
    /// Surface graph whose vertical value comes from an expression of x, y and the time parameter
    /// t.
    /// </summary>
    public class Cart3DGraph : BaseGraph
    {
        /// <summary>
        /// Sample grid indexed [xIndex, yIndex]; X and Y hold the inputs and Z the function value.
        /// It is kept between builds while its size still matches the ranges.
        /// </summary>
        private Microsoft.Xna.Framework.Vector3[,] results;
        /// <summary>
        /// Primitive count returned by ContourHelper; DrawContour reads it as lines or triangles
        /// depending on IsContourEnabled.
        /// </summary>
        private int primitiveContourCount;
        private VertexPositionNormalColor[] contourVertices;
        private Parameter parameterX;
        private Parameter parameterY;
        private Parameter parameterT;
        /// <summary>
        /// CullMode.None draws both faces, so the surface still shows when viewed from below.
        /// </summary>
        private static RasterizerState rasterizerState = new RasterizerState() { MultiSampleAntiAlias = true, FillMode = FillMode.Solid, CullMode = CullMode.None };

        /// <summary>
        /// Next free slots in verticesFXY and linesFXY during a build; they advance by three per
        /// triangle and two per line.
        /// </summary>
        private int vertexIndex = 0;
        private int lineIndex = 0;
        private static readonly VertexPositionNormalColor EMPTY_VERTEX = new VertexPositionNormalColor();
        private bool autoRange;
        private bool initialized = false;
        /// <summary>
        /// Draw counts that UpdateVertexBuffer sets each frame.
        /// </summary>
        private int linesLength = 0;
        private int verticesLength = 0;
        private static readonly Microsoft.Xna.Framework.Color lineColor = Microsoft.Xna.Framework.Color.White;
        private static readonly Vector3 WIRE = Microsoft.Xna.Framework.Color.White.ToVector3();
        private static readonly Vector3 NORMAL = new Vector3(0, 1, 0);

        private static readonly Vector3 Vector_NaN = new Vector3(Single.NaN, Single.NaN, Single.NaN);

        /// <summary>
        /// Both arrays get 65536 entries in Initialize; AddLine and AddTriangle stop before a write
        /// would pass that size.
        /// </summary>
        private VertexPositionNormalColor[] linesFXY;
        private VertexPositionNormalColor[] verticesFXY;

        private DynamicVertexBuffer vertexFXYLineBuffer;
        private DynamicVertexBuffer vertexFXYBuffer;
        private DynamicVertexBuffer contourBuffer;

        private Function function;
        private BasicEffect eff;
        private bool contourEnabled;
        private bool wireColorEnabled;
        private bool updateZRange = false;

        /// <summary>
        /// The two given colors become a three-stop gradient with a pale yellow middle.
        /// </summary>
        public Cart3DGraph(Microsoft.Xna.Framework.Game game, IExpression exp, AngleMeasurement measurement,
                Microsoft.Xna.Framework.Color min, Microsoft.Xna.Framework.Color max, bool contourEnabled, bool wireColorEnabled)
            : this(game, exp, measurement, new Microsoft.Xna.Framework.Color[] { min, new Color(250, 250, 160), max }, contourEnabled, wireColorEnabled)
        { }

        /// <summary>
        /// Registers x, y and t as parameters and keeps references to them, so Calculate can set
        /// values for each sample without a lookup. Ranges come from the current Graph3DGame. Reset
        /// runs before Initialize, when the arrays are still null; comparing an int with a null
        /// length is false in C#, so its clearing loops do nothing.
        /// </summary>
        public Cart3DGraph(Microsoft.Xna.Framework.Game game, IExpression exp, AngleMeasurement measurement,
            Microsoft.Xna.Framework.Color[] colors, bool contourEnabled, bool wireColorEnabled)
            : base(game, measurement)
        {
            if (game is null) throw new ArgumentNullException(nameof(game));
            Colors = colors ?? throw new ArgumentNullException(nameof(colors));
            // An empty color array is rejected because BlendColor and the contour bands need at
            // least one stop.
            if (colors.Length == 0) throw new ArgumentOutOfRangeException(nameof(colors));
            Expression = exp ?? throw new ArgumentNullException(nameof(exp));

            IsLoaded = false;
            IsVisible = true;
            Opacity = 1;

            Parameter xparam = new Parameter("x", 0);
            Parameter yparam = new Parameter("y", 0);
            Parameter tparam = new Parameter("t", 0);
            AddParameter(xparam);
            AddParameter(yparam);
            AddParameter(tparam);
            parameterX = xparam;
            parameterY = yparam;
            parameterT = tparam;

            Ranges["x"] = Graph3DGame.Current.RangeX;
            Ranges["y"] = Graph3DGame.Current.RangeY;
            Ranges["z"] = Graph3DGame.Current.RangeZ;

            SurfaceAlpha = 0.12f;
            WireAlpha = 0.5f;
            this.contourEnabled = contourEnabled;
            this.wireColorEnabled = wireColorEnabled;
            IsInvalid = true;

            Reset();
        }

        public IExpression Expression { get; private set; }

        public float Opacity { get; set; }

        public bool IsVisible { get; set; }

        public GraphicsDevice GraphicsDevice => Game.GraphicsDevice;

        /// <summary>
        /// A change rebuilds only after Initialize and while visible. IsInvalid is set so that
        /// Reset also clears the old arrays, because the mode swaps between contour lines and
        /// filled bands and turns the wire on or off.
        /// </summary>
        public bool IsContourEnabled
        {
            get => contourEnabled;
            set
            {
                if (contourEnabled != value)
                {
                    contourEnabled = value;
                    if (IsInitialized && IsVisible)
                    {
                        IsLoaded = false;
                        IsInvalid = true;
                        CreateAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds only when the function field holds a non-empty function. IsInvalid is not set
        /// here, so Reset leaves the old array contents in place.
        /// </summary>
        public bool IsWireColorEnabled
        {
            get => wireColorEnabled;
            set
            {
                if (wireColorEnabled != value)
                {
                    wireColorEnabled = value;
                    if (IsVisible && function != null && !function.IsEmpty())
                    {
                        IsLoaded = false;
                        CreateAsync();
                    }
                }
            }
        }

        public Microsoft.Xna.Framework.Color[] Colors { get; private set; }

        /// <summary>
        /// Surface and wire arrays match their 65536-vertex buffers; the contour buffer holds
        /// 1,000,000 vertices. The contour array starts empty and ContourHelper replaces it through
        /// its ref argument. The initialized flag is set before the first build is started.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            verticesFXY = new VertexPositionNormalColor[65536];
            vertexFXYBuffer = new DynamicVertexBuffer(GraphicsDevice, typeof(VertexPositionNormalColor), 65536, BufferUsage.WriteOnly);

            linesFXY = new VertexPositionNormalColor[65536];
            vertexFXYLineBuffer = new DynamicVertexBuffer(GraphicsDevice, typeof(VertexPositionNormalColor), 65536, BufferUsage.WriteOnly);

            contourVertices = new VertexPositionNormalColor[0];
            contourBuffer = new DynamicVertexBuffer(GraphicsDevice, typeof(VertexPositionNormalColor), 1000000, BufferUsage.None);

            eff = new BasicEffect(GraphicsDevice);
            eff.EnableDefaultLighting();

            initialized = true;
            CreateAsync();
        }

        /// <summary>
        /// Order matters: buffers are refreshed first, then the surface is drawn alpha-blended,
        /// then the contour, and last the wire with additive blending, so the wire brightens what
        /// is already on screen.
        /// </summary>
        public override void Draw(GameTime gameTime, Matrix world, Matrix view, Matrix projection, float alpha)
        {
            if (initialized && IsVisible)
            {
                Game.GraphicsDevice.RasterizerState = rasterizerState;
                Game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                Game.GraphicsDevice.BlendState = BlendState.AlphaBlend;

                eff.World = world;
                eff.View = view;
                eff.Projection = projection;
                // Lighting is off, so the colors stored in each vertex decide the color on screen.
                eff.LightingEnabled = false;
                eff.TextureEnabled = false;
                eff.VertexColorEnabled = true;
                eff.Alpha = alpha;

                UpdateVertexBuffer();

                DrawSurface(eff);
                DrawContour(eff);

                GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                GraphicsDevice.BlendState = BlendState.Additive;

                if (!IsContourEnabled)
                {
                    DrawWire(eff);
                }
            }
        }

        private void DrawContour(BasicEffect effect)
        {
            // Nothing is drawn when ContourHelper produced no vertices.
            if (contourVertices.Length == 0 || contourVertices?.Length == 0 && primitiveContourCount > 0)
            {
                return;
            }
            // The whole contour array is uploaded again on every frame.
            contourBuffer.SetData(contourVertices);
            effect.GraphicsDevice.SetVertexBuffer(contourBuffer);

            // Contour alpha is 1.3 times WireAlpha and ignores Opacity; with the default WireAlpha
            // of 0.5 it is 0.65.
            effect.Alpha = WireAlpha * 1.3f;
            effect.VertexColorEnabled = true;
            effect.EmissiveColor = lineColor.ToVector3();

            foreach (EffectPass pass in eff.CurrentTechnique.Passes)
            {
                pass.Apply();
                if (primitiveContourCount > 0)
                {
                    // Contour mode draws lines, otherwise filled bands as triangles; the count is
                    // capped at 1,000,000.
                    effect.GraphicsDevice.DrawPrimitives(IsContourEnabled ? PrimitiveType.LineList : PrimitiveType.TriangleList, 0, Math.Min(1000000, primitiveContourCount));
                }
            }
        }

        //Draw surface
        private void DrawSurface(BasicEffect effect)
        {
            // Needs at least three vertices, that is one triangle.
            if (verticesLength > 2)
            {
                effect.GraphicsDevice.SetVertexBuffer(vertexFXYBuffer);
                effect.Alpha = SurfaceAlpha * Opacity;
                effect.LightingEnabled = false;

                // With depth testing off, overlapping folds of the translucent surface blend in
                // draw order and do not hide each other.
                GraphicsDevice.DepthStencilState = DepthStencilState.None;
                GraphicsDevice.BlendState = BlendState.AlphaBlend;

                // Only the first pass of the technique is applied.
                if (effect.CurrentTechnique.Passes.Count > 0)
                {
                    var pass = effect.CurrentTechnique.Passes[0];
                    pass.Apply();
                    // While the count follows the array length, 65536 / 3 gives 21845 triangles.
                    var primitiveCount = verticesLength / 3;
                    GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, primitiveCount);
                }
            }
        }

        //Draw wire 
        private void DrawWire(BasicEffect effect)
        {
            // A build's Reset zeroes linesLength on its own thread, so the count is read once.
            var length = linesLength;
            // A LineList needs two vertices for each line.
            if (length > 1)
            {
                effect.Alpha = WireAlpha * Opacity;
                effect.VertexColorEnabled = true;
                effect.EmissiveColor = lineColor.ToVector3();

                effect.LightingEnabled = false;

                GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                GraphicsDevice.BlendState = BlendState.Additive;
                effect.GraphicsDevice.SetVertexBuffer(vertexFXYLineBuffer);

                foreach (var pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    // For example, 65536 vertices give 32768 lines.
                    var primitiveCount = length / 2;
                    effect.GraphicsDevice.DrawPrimitives(PrimitiveType.LineList, 0, primitiveCount);
                }
            }
        }

        /// <summary>
        /// Maps z from the fMin..fMax range onto 0..1 and blends along Colors at that point.
        /// AddTriangle passes the Y of points that have been through SwapYZ.
        /// </summary>
        private Vector3 GetZColor(float z)
        {
            float p = MapRange(z, (float)fMin, (float)fMax, 0, 1);
            return BlendColor(Colors, p).ToVector3();
        }

        /// <summary>
        /// Rounds toward zero to a multiple of mod, because C# % keeps the sign of the dividend.
        /// For example, 0.53 gives 0.53 - 0.13 = 0.4, and -0.53 gives -0.4, within floating-point
        /// error.
        /// </summary>
        protected double GetContourValue(double v, double mod = .2)
        {
            return v - (v % mod);
        }

        protected float GetContourValue(float v, float mod = .2f)
        {
            return v - (v % mod);
        }

        /// <summary>
        /// Puts the inputs in X and Y and the function value in Z, which is the layout Create
        /// stores in results.
        /// </summary>
        protected Vector3 CalculateVector(double x, double y, double t)
        {
            return new Vector3((float)(x), (float)(y), (float)Calculate(x, y, t));
        }

        /// <summary>
        /// Sets the shared parameter objects and then executes the expression, so two callers
        /// running at the same time would overwrite each other's inputs. A double is returned as it
        /// is. For a complex result, a purely imaginary nonzero value gives NaN and any other value
        /// gives its real part, so 2+3i gives 2. Any other result type, or an exception, also gives
        /// NaN, and later steps drop points that are NaN.
        /// </summary>
        protected double Calculate(double x, double y, double t)
        {
            try
            {
                parameterX.Value = x;
                parameterY.Value = y;
                parameterT.Value = t;

                var item = Expression.Execute(Parameters);
                if (item is double d)
                {
                    return d;
                }
                else
                {
                    if (item is System.Numerics.Complex c)
                    {
                        if (c.Real == 0 && c.Imaginary != 0)
                        {
                            return Single.NaN;
                        }
                        else
                        {
                            return c.Real;
                        }
                    }
                }
            }
            catch
            {
            }
            return Single.NaN;
        }

        /// <summary>
        /// Both endpoints get white scaled by alpha; with additive blending the alpha acts as line
        /// brightness.
        /// </summary>
        private void AddLine(Vector3 p1, Vector3 p2, float alpha)
        {
            if (lineIndex >= 65534 || ContainsNaN(p1, p2))
            {
                return;
            }
            Vector3 colp1, colp2;
            var c = lineColor * alpha;
            colp1 = c.ToVector3();
            c = lineColor * alpha;
            colp2 = c.ToVector3();
            // Points are mapped from graph coordinates into scene coordinates before they are
            // stored.
            p1 = MapRange(p1);
            p2 = MapRange(p2);
            linesFXY[lineIndex++] = new VertexPositionNormalColor(p1, NORMAL, colp1);
            linesFXY[lineIndex++] = new VertexPositionNormalColor(p2, NORMAL, colp2);
        }

        /// <summary>
        /// Colors are taken from the unmapped Y, so the gradient follows the function value and not
        /// the scene position.
        /// </summary>
        private void AddTriangle(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            if (vertexIndex >= 65532 || ContainsNaN(p1, p2, p3))
            {
                return;
            }
            var zcol1 = GetZColor(p1.Y);
            var zcol2 = GetZColor(p2.Y);
            var zcol3 = GetZColor(p3.Y);
            p1 = MapRange(p1);
            p2 = MapRange(p2);
            p3 = MapRange(p3);
            verticesFXY[vertexIndex++] = new VertexPositionNormalColor(p1, NORMAL, zcol1);
            verticesFXY[vertexIndex++] = new VertexPositionNormalColor(p2, NORMAL, zcol2);
            verticesFXY[vertexIndex++] = new VertexPositionNormalColor(p3, NORMAL, zcol3);
        }

        /// <summary>
        /// Steps: sample the grid, record the extremes, build triangles and wire lines for each
        /// cell, then build the contour. A cancelled token leaves the build part-way.
        /// </summary>
        protected override void Create(CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }
            lock (this)
            {
                Reset();
                vertexIndex = 0;
                lineIndex = 0;

                fMin = Double.NaN;
                fMax = Double.NaN;

                Range rangeX = (Range)Ranges["x"];
                Range rangeY = (Range)Ranges["y"];
                Range rangeZ = (Range)Ranges["z"];

                // zValues and the x and y value arrays are sized Steps + 1 for ContourHelper,
                // while results is sized by Count().
                double[,] zValues = new double[rangeX.Steps + 1, rangeY.Steps + 1];
                double[] xValues = new double[rangeX.Steps + 1];
                double[] yValues = new double[rangeY.Steps + 1];

                // Time is read once, so every sample in one build uses the same t.
                var time = Time;

                // The results grid is allocated again when the ranges change its size.
                if (results == null || results.GetLength(0) != rangeX.Count() || results.GetLength(1) != rangeY.Count())
                {
                    results = new Microsoft.Xna.Framework.Vector3[rangeX.Count(), rangeY.Count() ];
                }

                var MinX = Single.NaN;
                var MinY = Single.NaN;
                var MinZ = Single.NaN;

                var MaxX = Single.NaN;
                var MaxY = Single.NaN;
                var MaxZ = Single.NaN;

                int xIndex = 0;
                int yIndex = 0;
                // The half-step margin keeps the last sample even when adding Step drifts a little
                // past To. For example, with From -1, To 1 and Step 0.1, an x of
                // 1.0000000000000002 still passes the test against 1.05.
                for (double x = rangeX.From; x <= rangeX.To + rangeX.Step / 2; x += rangeX.Step)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    xValues[xIndex] = x;
                    yIndex = 0;
                    for (double y = rangeY.From; y <= rangeY.To + rangeY.Step / 2; y += rangeY.Step)
                    {
                        if (xIndex == 0)
                        {
                            // The y values repeat for every column, so they are recorded only on
                            // the first one.
                            yValues[yIndex] = y;
                        }

                        var v = CalculateVector(x, y, time);

                        zValues[xIndex, yIndex] = v.Z;

                        results[xIndex, yIndex] = v;

                        // Only points that IsInsideRange accepts count toward the extremes. If no
                        // point passes, the extremes stay NaN.
                        if (IsInsideRange(v))
                        {
                            if (Single.IsNaN(MinX) || MinX > v.X)
                            {
                                MinX = v.X;
                            }
                            if (Single.IsNaN(MinY) || MinY > v.Y)
                            {
                                MinY = v.Y;
                            }
                            if (Single.IsNaN(MinZ) || MinZ > v.Z)
                            {
                                MinZ = v.Z;
                            }
                            if ( Single.IsNaN(MaxX) || MaxX < v.X)
                            {
                                MaxX = v.X;
                            }
                            if ( Single.IsNaN(MaxY) || MaxY < v.Y)
                            {
                                MaxY = v.Y;
                            }
                            if (Single.IsNaN(MaxZ) || MaxZ < v.Z)
                            {
                                MaxZ = v.Z;
                            }
                        }
                        yIndex++;
                    }
                    xIndex++;
                }

                // These extremes drive GetZColor and the contour levels.
                fMin = MinZ ;
                fMax = MaxZ;

                // The loop counters now hold the number of samples, and there is one cell fewer
                // than samples in each direction; 21 samples give 20 cells.
                var xCells = xIndex - 1;
                var yCells = yIndex - 1;

                xIndex = 0;
                for (; xIndex < xCells; xIndex++)
                {
                    yIndex = 0;
                    for (; yIndex < yCells; yIndex++)
                    {
                        // Each cell is split along its diagonal from (x, y) to (x+1, y+1). The
                        // first triangle uses the corner (x+1, y) and the second uses (x, y+1).
                        var p11 = results[xIndex, yIndex];
                        var p12 = results[xIndex + 1, yIndex];
                        var p13 = results[xIndex + 1, yIndex + 1];

                        // Each corner goes through CutOff and then SwapYZ before it is used.
                        p11 = CutOff(p11);
                        p12 = CutOff(p12);
                        p13 = CutOff(p13);

                        p11 = SwapYZ(p11);
                        p12 = SwapYZ(p12);
                        p13 = SwapYZ(p13);

                        var p21 = results[xIndex, yIndex];
                        var p22 = results[xIndex, yIndex + 1];
                        var p23 = results[xIndex + 1, yIndex + 1];

                        p21 = CutOff(p21);
                        p22 = CutOff(p22);
                        p23 = CutOff(p23);

                        p21 = SwapYZ(p21);
                        p22 = SwapYZ(p22);
                        p23 = SwapYZ(p23);

                        // A cell with any NaN corner is dropped whole, which leaves a hole with no
                        // triangles and no lines.
                        if (ContainsNaN(p11,p12,p13,p21,p22,p23))
                        {
                            continue;
                        }

                        AddTriangle(p11, p12, p13);
                        AddTriangle(p21, p22, p23);

                        if (!IsContourEnabled)
                        {
                            // The p11-p12 edge runs along x. Rows divisible by 10 get a full-alpha
                            // line, and since they are also even they get the dim line too; yIndex
                            // 20 receives both WireAlpha and 0.3 times WireAlpha.
                            if (yIndex%10==0)
                            {
                                /*add horinzontal lines here*/
                                AddLine(p11, p12, WireAlpha);
                            }
                            if (yIndex % 2 == 0)
                            {
                                /*add horinzontal lines here*/
                                AddLine(p11, p12, WireAlpha * 0.3f);
                            }
                            // The same rule applies to the p21-p22 edge along y, chosen by column.
                            if (xIndex%10==0)
                            {
                                /*add vertical lines here*/
                                AddLine(p21, p22, WireAlpha);
                            }
                            if (xIndex % 2 == 0)
                            {
                                /*add vertical lines here*/
                                AddLine(p21, p22, WireAlpha * 0.3f);
                            }
                        }
                    }
                }

                // Each band color is made opaque and then taken 30 percent of the way from black;
                // the pale yellow (250, 250, 160) becomes about (75, 75, 48).
                Color[] bandColors = new Color[Colors.Length];
                for (int i = 0; i < Colors.Length; i++)
                {
                    var c = Colors[i];
                    c.A = 255;
                    bandColors[i] = Color.Lerp(Color.Black, c, 0.3f);
                }

                // Contour mode passes the sampled grid to ContourHelper. The mapping lambda places
                // x in -5..5, y reversed in +5..-5 and z in -10..10. The colors are the gradient
                // when wire color is on, otherwise white only.
                if (IsContourEnabled)
                {
                    primitiveContourCount = Graph3D.Helpers.ContourHelper.CreateContourVertices(xValues, yValues, zValues, fMin, fMax,
                        m =>
                        {
                            m.X = MapRange(m.X, _minX, _maxX, -5, +5);
                            m.Y = MapRange(m.Y, _minY, _maxY, +5, -5);
                            m.Z = MapRange(m.Z, _minZ, _maxZ, -10, 10);
                            return m;
                        }, null, 8, IsWireColorEnabled ? Colors : new Color[] { Color.White },
                         1, true, true, Microsoft.Xna.Framework.Vector3.Zero, PrimitiveType.LineList, ref contourVertices, token);
                }
                else
                {
                    // Otherwise the helper samples the function itself through Calculate over the
                    // x and y ranges, using the darkened band colors and a (0, -10, 0) offset. Its
                    // vertices replace contourVertices through the ref argument.
                    primitiveContourCount = Graph3D.Helpers.ContourHelper.CreateContourVertices(rangeX.From, rangeX.To, rangeY.From, rangeY.To, 100,
                        (x, y) => Calculate(x, y, time),
                        m =>
                        {
                            m.X = MapRange(m.X, _minX, _maxX, -5, +5);
                            m.Y = MapRange(m.Y, _minY, _maxY, +5, -5);
                            return m;
                        }, null, 4, bandColors,
                         0.05f, false, true, new Vector3(0, -10, 0), PrimitiveType.TriangleList, ref contourVertices, token);
                }
            }
        }

        /// <summary>
        /// Uploads the whole fixed-size arrays every frame, including entries cleared by Reset. Once
        /// the graph is loaded the draw counts are the vertices its build wrote; while a build runs
        /// they follow the array length.
        /// </summary>
        private void UpdateVertexBuffer()
        {
            if (verticesFXY.Length > 2)
            {
                vertexFXYBuffer.SetData(verticesFXY);
                // For example, a finished build of 1000 triangles sets vertexIndex to 3000, so
                // only those vertices are drawn.
                verticesLength = IsLoaded ? vertexIndex : verticesFXY.Length;
            }
            else
            {
                verticesLength = 0;
            }

            if (linesFXY.Length > 1)
            {
                vertexFXYLineBuffer.SetData(linesFXY);
                linesLength = IsLoaded ? lineIndex : linesFXY.Length;
            }
            else
            {
                linesLength = 0;
            }
        }

        /// <summary>
        /// Releases the GPU buffers and the effect and nulls them, so a second call skips them.
        /// </summary>
        public void Dispose()
        {
            vertexFXYBuffer?.Dispose();
            vertexFXYBuffer = null;

            vertexFXYLineBuffer?.Dispose();
            vertexFXYLineBuffer = null;

            contourBuffer?.Dispose();
            contourBuffer = null;

            eff?.Dispose();
            eff = null;
            base.Dispose();
        }

        /// <summary>
        /// Rebuilds only when the function field holds a non-empty function.
        /// </summary>
        private void OnDrawModeChanged()
        {
            if (function != null && !function.IsEmpty())
            {
                CreateAsync();
            }
        }

        /// <summary>
        /// Counters and extremes are reset on every call. The arrays are cleared to default
        /// vertices only when IsInvalid is set, because that takes three full passes. Cleared
        /// entries matter because UpdateVertexBuffer uploads whole arrays and draws the full length
        /// while the graph is not loaded.
        /// </summary>
        public override void Reset()
        {
            lineIndex = 0;
            vertexIndex = 0;
            linesLength = 0;
            fMin = Single.NaN;
            fMax = Single.NaN;
            if (IsInvalid)
            {
                for (int i = 0; i < verticesFXY?.Length; i++)
                {
                    verticesFXY[i] = EMPTY_VERTEX;
                }
                for (int i = 0; i < linesFXY?.Length; i++)
                {
                    linesFXY[i] = EMPTY_VERTEX;
                }
                for (int i = 0; i < contourVertices?.Length; i++)
                {
                    contourVertices[i] = EMPTY_VERTEX;
                }
            }
        }
    }
}
