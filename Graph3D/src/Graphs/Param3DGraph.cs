/*
 * Builds and draws a parametric graph from three expressions for X, Y and Z in parameters u, v and
 * t. Create checks whether any expression uses v. If one does, it samples a u–v grid into a
 * triangle mesh plus wire lines along v; if none does, it samples u alone into a red polyline.
 * Each sample goes through Calculate, CutOff, SwapYZ and MapRange, and is written into two CPU
 * arrays at vertexIndex and lineIndex. Draw uploads those arrays to dynamic vertex buffers each
 * frame, draws the surface with alpha blending, then draws the wire additively unless contours are
 * on. Initialize must run before a build or Draw, because it allocates the arrays, the buffers and
 * the effect.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading;
using xFunc.Maths;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Collections;
using Math = System.Math;

namespace Graph3D.Graphs
{
    public class Param3DGraph : BaseGraph
    {
        /// <summary>
        /// Registered with AddParameter and also kept here so Calculate can set their values
        /// directly; two evaluations running at once would overwrite each other's values.
        /// </summary>
        private Parameter parameterU, parameterV, parameterT;

        /// <summary>
        /// Next free slots in verticesFXY and linesFXY. Reset sets both to zero, AddTriangle
        /// advances the first by three and AddLine advances the second by two.
        /// </summary>
        private int vertexIndex = 0, lineIndex = 0;
        /// <summary>
        /// Result of IsSurface, cached by Create at the start of each build.
        /// </summary>
        private bool isSurface;
        private bool autoRange = false;

        private Function function;
        private BasicEffect eff;
        private bool updateZRange;

        public Param3DGraph(
            Game game,
            IExpression expX,
            IExpression expY,
            IExpression expZ,
            AngleMeasurement measurement,
            Color min,
            Color max)
            : base(game, measurement)
        {
            this.ExpressionX = expX;
            this.ExpressionY = expY;
            this.ExpressionZ = expZ;

            this.IsLoaded = false;
            this.IsVisible = true;
            this.Opacity = 1.0f;

            // Each parameter starts at zero; Calculate assigns the real values before every
            // evaluation.
            var pU = new Parameter("u", 0);
            var pV = new Parameter("v", 0);
            var pT = new Parameter("t", 0);
            AddParameter(pU);
            AddParameter(pV);
            AddParameter(pT);
            parameterU = pU;
            parameterV = pV;
            parameterT = pT;

            // Default sampling ranges; CreateUV and CreateU read them back from Ranges on every
            // build.
            Ranges["u"] = new Range(-5, 5, 100);
            Ranges["v"] = new Range(-5, 5, 100);

            var mid = new Color(250, 250, 160);

            this.LowColor = min;
            this.MidColor = mid;
            this.HighColor = max;
            // GetZColor blends these three vectors, not the Color properties, and they are set
            // only here, so changing LowColor, MidColor or HighColor later leaves the mesh colors
            // unchanged.
            ZERO_COLOR = mid.ToVector3();
            MIN_COLOR = min.ToVector3();
            MAX_COLOR = max.ToVector3();
            SurfaceAlpha = 0.12f;
            WireAlpha = 0.5f;
        } 


        // La couleur sur l'axe des z
        public Color LowColor { get; set; }
        public Color MidColor { get; set; }
        public Color HighColor { get; set; }

        // L'expression
        public IExpression ExpressionX { get; private set; }
        public IExpression ExpressionY { get; private set; }
        public IExpression ExpressionZ { get; private set; }

        /// <summary>
        /// Scales both the surface alpha in DrawSurface and the wire alpha in DrawWire; changing it
        /// starts no rebuild.
        /// </summary>
        public float Opacity { get; set; }


        public bool IsVisible { get; set; }

        public GraphicsDevice GraphicsDevice => Game.GraphicsDevice;


        // Gets or sets the contour enabled value.
        private bool contourEnabled = false;
        public bool IsContourEnabled
        {
            get { return contourEnabled; }
            set
            {
                // Rebuilds only on an actual change and only for a non-empty function. IsLoaded
                // drops to false first, so a later return to true raises Loaded again.
                if (contourEnabled != value)
                {
                    contourEnabled = value;
                    if (IsVisible && function != null && !function.IsEmpty())
                    {
                        IsLoaded = false;
                        CreateAsync();
                    }
                }
            }
        }


        // Gets or sets the line color setting.
        private bool coloredWire = false;
        public bool ColoredWire
        {
            get { return coloredWire; }
            set
            {
                // Same rebuild rule as IsContourEnabled.
                if (coloredWire != value)
                {
                    coloredWire = value;
                    if (IsVisible && function != null && !function.IsEmpty())
                    {
                        IsLoaded = false;
                        CreateAsync();
                    }
                }
            }
        }


        public bool IsLoaded
        {
            get { return isLoaded; }
            private set
            {
                // Loaded is raised only on a change from false to true, so assigning true twice
                // raises it once.
                if (isLoaded != value)
                {
                    isLoaded = value;
                    if (value && Loaded != null)
                    {
                        Loaded(this, EventArgs.Empty);
                    }
                }
            }
        }


        public bool IsSurface
        {
            get
            {
                // Whether v appears decides between surface and curve; u and t play no part, and
                // null expressions are skipped. The expressions are searched on every read,
                // including each DrawWire call.
                Variable v = new Variable("v");
                if ((ExpressionX != null && Parser.HasVar(ExpressionX, v)) ||
                    (ExpressionY != null && Parser.HasVar(ExpressionY, v)) ||
                    (ExpressionZ != null && Parser.HasVar(ExpressionZ, v))
                    ) // 参数V出现在表达式中，则认为是曲面
                    return true;
                return false;
            }
        }



        public event EventHandler Loaded;


        #region Initialize + LoadContent

        // Initializes the object.
        public override void Initialize()
        {
            base.Initialize();

            // Both arrays and both GPU buffers hold MAX_VERTEX_COUNT vertices. AddTriangle and
            // AddLine write without bounds checks, so a build needing more slots throws
            // IndexOutOfRangeException.
            verticesFXY = new VertexPositionNormalColor[MAX_VERTEX_COUNT];
            vertexFXYBuffer = new DynamicVertexBuffer(GraphicsDevice, typeof(VertexPositionNormalColor), MAX_VERTEX_COUNT, BufferUsage.WriteOnly);

            // 创建画线的顶点数据
            linesFXY = new VertexPositionNormalColor[MAX_VERTEX_COUNT];
            vertexFXYLineBuffer = new DynamicVertexBuffer(GraphicsDevice, typeof(VertexPositionNormalColor), MAX_VERTEX_COUNT, BufferUsage.WriteOnly);

            // Default lighting is enabled here, but Draw turns lighting off every frame before
            // drawing.
            eff = new BasicEffect(GraphicsDevice);
            eff.EnableDefaultLighting(); // 启用灯光照明


            // A graph that already has a function starts its first build here, after the buffers
            // exist.
            if (!Function.IsEmpty(function))
            {
                CreateAsync();
            }
            // Draw does nothing until this is set.
            initialized = true;
        }

        private bool initialized = false;
        private bool isLoaded = false;

        /// <summary>
        /// Shared by every instance. Culling is off, so both faces of the surface are drawn
        /// whichever way a triangle winds.
        /// </summary>
        private static RasterizerState rasterizerState = new RasterizerState
        {
            MultiSampleAntiAlias = true, // !!important
            FillMode = FillMode.Solid,
            CullMode = CullMode.None
        };

        #endregion


        #region Draw

        // Draws the graphs.
        public override void Draw(GameTime gameTime, Matrix world, Matrix view, Matrix projection, float alpha)
        {
            if (initialized && IsVisible)
            {
                GraphicsDevice.RasterizerState = rasterizerState;

                // The surface is drawn with depth testing off and alpha blending, so its
                // translucent triangles do not hide one another; the wire pass turns depth back on
                // and adds its color.
                GraphicsDevice.DepthStencilState = DepthStencilState.None;
                GraphicsDevice.BlendState = BlendState.AlphaBlend;

                eff.World = world;
                eff.View = view;
                eff.Projection = projection;

                // Vertex colors from GetZColor and AddLine are drawn unlit.
                eff.LightingEnabled = false;  // 启用灯光, 此处不用灯光
                eff.TextureEnabled = false;
                eff.VertexColorEnabled = true;

                eff.Alpha = alpha;  // 设置透明度


                // Uploads the arrays and picks the vertex counts before either draw call uses
                // them.
                UpdateVertexBuffer();

                DrawSurface(eff);

                // With contours on, only the surface is drawn.
                if (!IsContourEnabled) // 不启用等高线才画线
                {
                    GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                    GraphicsDevice.BlendState = BlendState.Additive;
                    eff.Alpha = WireAlpha * alpha * Opacity;

                    DrawWire(eff);
                }
            }
        }

        // Draws the surface.
        private void DrawSurface(BasicEffect effect)
        {
            // Needs at least one full triangle. Count is in whole triangles: 300 vertices give 100
            // triangles, and any leftover vertices are ignored.
            if (verticesLength > 2)
            {
                effect.GraphicsDevice.SetVertexBuffer(vertexFXYBuffer);


                // Replaces the alpha passed to Draw with SurfaceAlpha scaled by Opacity; 0.12 and
                // 1.0 give 0.12.
                effect.Alpha = SurfaceAlpha * Opacity;

                // Only the first pass of the current technique is applied; with no passes, nothing
                // is drawn.
                var pass = effect.CurrentTechnique.Passes.Count > 0 ? effect.CurrentTechnique.Passes[0] : null;
                if (pass != null)
                {
                    pass.Apply();


                    int count = verticesLength / 3;

                    GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, count);
                }
            }
        }

        // Draws a wire.
        private void DrawWire(BasicEffect effect)
        {
            // Count is in whole segments of two vertices, so 7 vertices give 3 lines.
            if (linesLength > 1)
            {
                // With WireAlpha 0.5 and Opacity 1, a curve draws at 1.0 and a surface wire at
                // 0.5.
                effect.Alpha = WireAlpha * Opacity * (IsSurface ? 1 : 2); // 二维平面加倍
                effect.GraphicsDevice.SetVertexBuffer(vertexFXYLineBuffer);

                // Unlike DrawSurface, every pass is applied, and each pass draws the full line
                // list.
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();

                    int count = linesLength / 2;
                    effect.GraphicsDevice.DrawPrimitives(PrimitiveType.LineList, 0, count);
                }
            }
        }

        #endregion

        /// <summary>
        /// Rebuilds the geometry so it reflects the current Time.
        /// </summary>
        private void OnTimeChanged(object sender, EventArgs e)
        {
            CreateAsync();
        }


        #region Create F.....

        /// <summary>
        /// 获取Z值的颜色
        /// </summary>
        /// <param name="z"></param>
        /// <returns></returns>
        private Vector3 GetZColor(float z)
        {
            // Colors a height against fMin..fMax from the last build. The midpoint gets
            // ZERO_COLOR, and colors move smoothly toward MAX_COLOR above it and MIN_COLOR below.
            // For example, with midpoint 1, upper end 4 and z = 2.5, amount is 1 / (3 / 1.5) =
            // 0.5, half way along the smooth step.
            double mid = fMin + Distance(fMin, fMax) / 2;

            if (z > mid)
            {
                double distance = z - mid;
                var maxDistance = Distance(mid, fMax);
                // A zero half-range means all heights are equal; white is returned instead of
                // dividing by zero.
                if (maxDistance == 0)
                {
                    return Color.White.ToVector3();
                }
                // This is distance / maxDistance, the fraction of the way from the midpoint to the
                // end of the range.
                double amount = 1.0 / (maxDistance / distance);
                return Vector3.SmoothStep(ZERO_COLOR, MAX_COLOR, (float)amount);
            }
            else if (z < mid)
            {
                double distance = mid - z;
                var minDistance = Distance(mid, fMin);
                if (minDistance == 0)
                {
                    return Color.White.ToVector3();
                }
                double amount = 1.0 / (minDistance / distance);
                return Vector3.SmoothStep(ZERO_COLOR, MIN_COLOR, (float)amount);
            }
            // Reached when z equals the midpoint, and also when z or the midpoint is NaN, since
            // every comparison with NaN is false.
            return ZERO_COLOR;
        }


        // 设置自动范围
        void SetAutoRange(float min, float max)
        {
            // Makes the Z range symmetric. For example, min -3 and max 7 give a largest magnitude
            // of 7, which is below 10, so MIN_Z becomes -20 and MAX_Z becomes 20.
            var v = GetAutoRange(min, max);
            MIN_Z = -v;
            MAX_Z = v;
        }
        static int GetAutoRange(float min, float max)
        {
            int ret = 1;
            // Buckets the larger magnitude into a rounded bound. Below 1000 the bound exceeds the
            // value; from 1000 on it is capped at 10000. A NaN input fails every comparison and
            // ends in the last branch.
            float v = Math.Max(Math.Abs(min), Math.Abs(max));
            if (v < 0.5)
            {
                ret = 1;
            }
            else if (v < 1)
            {
                ret = 5;
            }
            else if (v < 5)
            {
                ret = 10;
            }
            else if (v < 10)
            {
                ret = 20;
            }
            else if (v < 20)
            {
                ret = 50;
            }
            else if (v < 50)
            {
                ret = 100;
            }
            else if (v < 100)
            {
                ret = 500;
            }
            else if (v < 500)
            {
                ret = 1000;
            }
            else if (v < 1000)
            {
                ret = 5000;
            }
            else
            {
                ret = 10000;
            }
            return ret;
        }

        float GetContourValue(float value, float min, float max)
        {
            // Rounds value toward zero to a multiple of a tenth of the span. With min 0 and max
            // 10, fc is 1, so 3.7 gives 3 and -3.7 gives -3, because the float remainder keeps the
            // sign of value. When min equals max, fc is zero and the result is NaN.
            float fc = MathHelper.Distance(min, max) / 10;

            return value - (value % fc); // 最近的值
        }


        /// <summary>
        /// 根据UV计算出参数方程的X,Y,Z
        /// </summary>
        /// <returns></returns>
        protected Vector3 Calculate(double u, double v, double t)
        {
            // 参数方程的赋值
            Vector3 point = Vector_NaN;

            // Any failure while evaluating, including a result that is not a boxed double and so
            // fails the cast, leaves the point as Vector_NaN. A bad sample therefore shows up as
            // NaN rather than as an exception.
            try
            {
                // 参数U,V,T赋值
                parameterU.Value = u;
                parameterV.Value = v;
                parameterT.Value = t;

                point = new Vector3(
                    (float)(double)ExpressionX.Execute(Parameters), // 自变量
                    (float)(double)ExpressionY.Execute(Parameters),
                    (float)(double)ExpressionZ.Execute(Parameters)
                );
            }
            catch { }

            return point;
        }

        /// <summary>
        /// Value Reset writes into cleared slots.
        /// </summary>
        private static readonly VertexPositionNormalColor EMPTY_VERTEX = default(VertexPositionNormalColor);
        private static readonly Vector3 WIRE = Color.White.ToVector3();
        /// <summary>
        /// Every vertex gets this same upward normal; with lighting off in Draw, it does not affect
        /// color.
        /// </summary>
        private static readonly Vector3 NORMAL = new Vector3(0, 1, 0);
        /// <summary>
        /// Marks a sample whose evaluation failed.
        /// </summary>
        private static readonly Vector3 Vector_NaN = new Vector3(float.NaN, float.NaN, float.NaN);

        /// <summary>
        /// 添加一条线线
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        private void AddLine(Vector3 p1, Vector3 p2, Color color)
        {
            // A segment with a NaN endpoint is dropped whole, which leaves a gap in a curve
            // instead of a line to a bad point.
            if (ContainsNaN(p1, p2))
            {
                return;
            }

            // Scaling by WireAlpha darkens the color before additive blending; with WireAlpha 0.5,
            // white becomes mid gray. Each line takes two consecutive slots, matching the pairs
            // DrawWire reads as a LineList.
            this.linesFXY[lineIndex++] = new VertexPositionNormalColor(p1, NORMAL, (color * WireAlpha).ToVector3());
            this.linesFXY[lineIndex++] = new VertexPositionNormalColor(p2, NORMAL, (color * WireAlpha).ToVector3());
        }

        /// <summary>
        /// 添加三角面
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="p3"></param>
        private void AddTriangle(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            // Triangles with any NaN corner are dropped. Each remaining corner gets a color from
            // its Y, the axis fMin and fMax were taken from, so colors blend across the face.
            if (ContainsNaN(p1, p2, p3))
            {
                return;
            }

            Vector3 c1 = GetZColor(p1.Y);
            Vector3 c2 = GetZColor(p2.Y);
            Vector3 c3 = GetZColor(p3.Y);

            this.verticesFXY[vertexIndex++] = new VertexPositionNormalColor(p1, NORMAL, c1);
            this.verticesFXY[vertexIndex++] = new VertexPositionNormalColor(p2, NORMAL, c2);
            this.verticesFXY[vertexIndex++] = new VertexPositionNormalColor(p3, NORMAL, c3);
        }

        protected override void Create(CancellationToken token)
        {
            // Each build starts writing from slot zero, overwriting the previous build's vertices.
            token.ThrowIfCancellationRequested();
            Reset();

            this.isSurface = IsSurface;

            if (this.isSurface)
            {
                // 画曲面
                this.CreateUV(token);
            }
            else
            {
                this.CreateU(token);
            }
        }



        protected void CreateUV(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            // These stay NaN until sampling ends. AddTriangle runs only afterwards, when they hold
            // this build's Y range.
            this.fMin = double.NaN;
            this.fMax = double.NaN;

            Range rangeU = Ranges["u"].Value;
            Range rangeV = Ranges["v"].Value;

            double t = Time;

            // 先计算好每个点的位置信息，方便计算
            Vector3[,] points = new Vector3[rangeU.Count(), rangeV.Count()];

            float valueMinX = float.NaN;
            float valueMinY = float.NaN;
            float valueMinZ = float.NaN;
            float valueMaxX = float.NaN;
            float valueMaxY = float.NaN;
            float valueMaxZ = float.NaN;

            // Sampling stops before To, so To itself is excluded. The token is checked once per u
            // row, so cancellation takes effect between rows.
            for (double u = rangeU.From, uIndex = 0; u < rangeU.To; u += rangeU.Step, uIndex++)
            {
                token.ThrowIfCancellationRequested();
                for (double v = rangeV.From, vIndex = 0; v < rangeV.To; v += rangeV.Step, vIndex++)
                {
                    // 计算位置
                    Vector3 p = Calculate(u, v, t);
                    // Each sample passes through CutOff, SwapYZ and MapRange in that order before
                    // it is stored or measured.
                    p = CutOff(p);
                    p = SwapYZ(p);
                    p = MapRange(p);
                    points[(int)uIndex, (int)vIndex] = p;

                    // Running minimum and maximum per axis. A NaN sample only replaces a value
                    // that is still NaN, so once a real value is found, NaN samples cannot
                    // displace it. Only the Y pair is used below, as the color range.
                    if (float.IsNaN(valueMinX) || valueMinX > p.X)
                    {
                        valueMinX = p.X;
                    }
                    if (float.IsNaN(valueMinY) || valueMinY > p.Y)
                    {
                        valueMinY = p.Y;
                    }
                    if (float.IsNaN(valueMinZ) || valueMinZ > p.Z)
                    {
                        valueMinZ = p.Z;
                    }

                    if (float.IsNaN(valueMaxX) || valueMaxX < p.X)
                    {
                        valueMaxX = p.X;
                    }
                    if (float.IsNaN(valueMaxY) || valueMaxY < p.Y)
                    {
                        valueMaxY = p.Y;
                    }
                    if (float.IsNaN(valueMaxZ) || valueMaxZ < p.Z)
                    {
                        valueMaxZ = p.Z;
                    }
                }
            }

            fMin = valueMinY;
            fMax = valueMaxY;


            // 颜色设置为随着Z来变类似黄金矿点
            int uCount = points.GetLength(0);
            int vCount = points.GetLength(1);
            int i = 0;
            // Each cell from (i, j) to (i + 1, j + 1) becomes two triangles that share the
            // diagonal between those corners, so the last row and column appear only as corners.
            for (; i < uCount - 1; i += 1) // 步长是指轴上定义域的间隔单位多少
            {
                for (int j = 0; j < vCount - 1; j += 1)
                {
                    Vector3 p1 = points[i, j];
                    Vector3 p2, p3, p4, p5, p6;
                    p2 = points[i + 1, j];
                    p3 = points[i + 1, j + 1];
                    p4 = points[i, j];
                    p5 = points[i, j + 1];
                    p6 = points[i + 1, j + 1];

                    // 如果包含NaN的值，则跳过
                    if (ContainsNaN(p1, p2, p3, p4, p5, p6))
                    {
                        continue;
                    }

                    // 开启半透明，就必须分两层画，否则无法透到层与层之间的面

                    // 添加上
                    AddTriangle(p1, p2, p3);
                    // 添加下
                    AddTriangle(p4, p5, p6);

                    // 添加线
                    AddLine(p1, p5, Color.White);
                }
            }
        }

        protected void CreateU(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            this.fMin = double.NaN;
            this.fMax = double.NaN;

            Range rangeU = Ranges["u"].Value;

            double t = Time;

            // 先计算好每个点的位置信息，方便计算
            Vector3[] points = new Vector3[rangeU.Count()];

            float valueMinX = float.NaN;
            float valueMinY = float.NaN;
            float valueMinZ = float.NaN;
            float valueMaxX = float.NaN;
            float valueMaxY = float.NaN;
            float valueMaxZ = float.NaN;


            int index = 0;
            // Same sampling and Y-range tracking as CreateUV, over u alone; index follows the loop
            // and must stay below Count().
            for (double u = rangeU.From; u < rangeU.To; u += rangeU.Step)
            {
                token.ThrowIfCancellationRequested();

                // 计算位置
                Vector3 p = Calculate(u, double.NaN, t);
                p = CutOff(p);
                p = SwapYZ(p);
                p = MapRange(p);
                points[index] = p;

                if (float.IsNaN(valueMinX) || valueMinX > p.X)
                {
                    valueMinX = p.X;
                }
                if (float.IsNaN(valueMinY) || valueMinY > p.Y)
                {
                    valueMinY = p.Y;
                }
                if (float.IsNaN(valueMinZ) || valueMinZ > p.Z)
                {
                    valueMinZ = p.Z;
                }

                if (float.IsNaN(valueMaxX) || valueMaxX < p.X)
                {
                    valueMaxX = p.X;
                }
                if (float.IsNaN(valueMaxY) || valueMaxY < p.Y)
                {
                    valueMaxY = p.Y;
                }
                if (float.IsNaN(valueMaxZ) || valueMaxZ < p.Z)
                {
                    valueMaxZ = p.Z;
                }
                index++;
            }
            fMin = valueMinY;
            fMax = valueMaxY;
            int count = points.GetLength(0);
            int i = 0;
            // Joins each sample to the next with a red segment. n samples give up to n - 1
            // segments, fewer where AddLine drops NaN endpoints. No triangles are added, so
            // DrawSurface draws nothing for a curve.
            for (; i < count - 1; i += 1) // 步长是指轴上定义域的间隔单位多少
            {
                Vector3 p1 = points[i];
                Vector3 p2 = points[i + 1];

                AddLine(p1, p2, Color.Red);
            }
        }

        #endregion



        #region UpdateBuffer + Dispose

        // Updates the vertex buffer. The counts are those of the last finished build, so a build
        // in progress draws no more than the one before it.
        private void UpdateVertexBuffer()
        {
            // Length is the array capacity, not the used count, so after Initialize the whole
            // array is uploaded every frame; only the first verticesLength entries are drawn.
            if (verticesFXY.Length > 2)
            {
                vertexFXYBuffer.SetData(verticesFXY);
                // base.IsLoaded is the base class flag, not the IsLoaded property declared in this
                // class.
                verticesLength = base.IsLoaded ? vertexIndex : verticesLength;
            }
            else
            {
                verticesLength = 0;
            }

            if (linesFXY.Length > 1)
            {
                vertexFXYLineBuffer.SetData(linesFXY);
                linesLength = base.IsLoaded ? lineIndex : linesLength;
            }
            else
            {
                linesLength = 0;
            }
        }



        /// <summary>
        /// Vertex counts handed to the draw calls, taken from vertexIndex and lineIndex by
        /// UpdateVertexBuffer.
        /// </summary>
        private int verticesLength;
        private int linesLength;

        /// <summary>
        /// CPU-side arrays filled by AddTriangle and AddLine and copied whole into the matching
        /// dynamic buffers.
        /// </summary>
        private VertexPositionNormalColor[] linesFXY;
        private VertexPositionNormalColor[] verticesFXY;
        private DynamicVertexBuffer vertexFXYLineBuffer;
        private DynamicVertexBuffer vertexFXYBuffer;


        // Dispose
        public new void Dispose()
        {
            // Declared with new, so this runs only through a Param3DGraph reference. A call
            // through a BaseGraph reference reaches only the base Dispose and leaves these buffers
            // and the effect undisposed.
            if (vertexFXYBuffer != null)
            {
                vertexFXYBuffer.Dispose();
            }
            if (vertexFXYLineBuffer != null)
            {
                vertexFXYLineBuffer.Dispose();
            }
            if (eff != null)
            {
                eff.Dispose();
            }
            base.Dispose();
        }

        #endregion


        private void OnDrawModeChanged()
        {
            // Rebuilds only when a non-empty function exists; unlike the property setters, it
            // neither checks IsVisible nor clears IsLoaded.
            if (function != null && !function.IsEmpty())
            {
                CreateAsync();
            }
        }


        #region Properties

        /// <summary>
        /// 计算的最大顶点数
        /// </summary>
        private const int MAX_VERTEX_COUNT = 65536;

        /// <summary>
        /// Axis limits stored by SetRange, which sets each step to one hundredth of its span: -5 to
        /// 5 gives 0.1.
        /// </summary>
        private float MIN_X = -5f, MAX_X = 5f, STEP_X = 0.1f;
        private float MIN_Y = -5f, MAX_Y = 5f, STEP_Y = 0.1f;
        /// <summary>
        /// Z limits, replaced by SetRange or by the symmetric bound from SetAutoRange.
        /// </summary>
        private float MIN_Z = -10f, MAX_Z = 10f;

        private Vector3 MIN_COLOR;
        private Vector3 ZERO_COLOR;
        private Vector3 MAX_COLOR;


        /// <summary>
        /// 重置
        /// </summary>
        public override void Reset()
        {
            // Rewinding the write positions is enough for the next build to overwrite old data;
            // the arrays are also cleared to default vertices only when IsInvalid is set.
            lineIndex = 0;
            vertexIndex = 0;
            if (IsInvalid)
            {
                for (int i = 0; i < verticesFXY.Length; i++)
                {
                    verticesFXY[i] = EMPTY_VERTEX;
                }
                for (int i = 0; i < linesFXY.Length; i++)
                {
                    linesFXY[i] = EMPTY_VERTEX;
                }
            }
        }

        public void SetRange(
            float minX, float maxX,
            float minY, float maxY,
            float minZ, float maxZ,
            bool auto)
        {
            // Changes are detected before the new values are stored. An unchanged call still
            // resets the write positions but starts no rebuild.
            var update = (
                minX != MIN_X || maxX != MAX_X ||
                minY != MIN_Y || maxY != MAX_Y ||
                minZ != MIN_Z || maxZ != MAX_Z ||
                auto != autoRange
                );

            // Range
            MIN_X = minX; MAX_X = maxX; STEP_X = MathHelper.Distance(minX, maxX) / 100;
            MIN_Y = minY; MAX_Y = maxY; STEP_Y = MathHelper.Distance(minY, maxY) / 100;

            MIN_Z = minZ;
            MAX_Z = maxZ; // 重新计算

            // Auto
            autoRange = auto;
            updateZRange = true; // 强制更新z值范围

            Reset(); // 因为每一个点都要重新计算，那么要先重置

            if (update)
            {
                CreateAsync();
            }
        }

        #endregion
    }
}
