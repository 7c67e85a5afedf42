/*
 * Plots contour bands of a real-valued expression in x, y and t on a flat plane. Create resets the
 * data and hands ContourHelper two callbacks: one evaluates the expression at a grid point and
 * widens fMin and fMax, the other maps X and Y into the -5..5 drawing square. The helper fills the
 * vertices array and returns the triangle count. DrawGraph uploads those vertices to the buffer
 * made in Initialize and draws them, so Initialize must run before Draw.
 */
using System;
using System.Numerics;
using System.Threading;
using Graph3D.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using xFunc.Maths;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Collections;
using Parameter = xFunc.Maths.Expressions.Collections.Parameter;
using Vector2 = Microsoft.Xna.Framework.Vector2;
using Vector3 = Microsoft.Xna.Framework.Vector3;

namespace Graph3D.Graphs
{
    public class Contour2DGraph : BaseGraph
    {
        /// <summary>
        /// Shared by all instances. Culling is off so triangles draw whatever their winding.
        /// </summary>
        private static readonly RasterizerState rasterizerState = new RasterizerState
        {
            MultiSampleAntiAlias = false,
            FillMode = FillMode.Solid,
            CullMode = CullMode.None
        };

        /// <summary>
        /// A default vertex that Reset writes over every entry to blank the old bands.
        /// </summary>
        private static readonly VertexPositionNormalColor EMPTY = new VertexPositionNormalColor();
        
        private static readonly Vector3 NORMAL = new Vector3(0, 1, 0);

        private VertexPositionNormalColor[] vertices;

        private Parameter parameterX;
        private Parameter parameterY;
        private Parameter parameterT;

        private int primitiveCount;

        private IExpression exp;

        private DynamicVertexBuffer vertexFXBuffer;

        private BasicEffect effect;

        public int IsoLevels { get; set; } = 3;

        /// <summary>
        /// The x, y and t parameters are registered with the base class so that Execute sees the
        /// values CalculateComplex writes into them.
        /// </summary>
        public Contour2DGraph(Game game, IExpression exp, AngleMeasurement measurement, double[] contourLevels, int isoLevels, Color[] colors) : base(game, measurement)
        {
            this.exp = exp;

            this.Scale = 1;
            this.IsLoaded = false;
            this.Colors = colors;
            this.IsoLevels = isoLevels;
            this.ContourLevels = contourLevels;
            this.AutoScale = false;

            var pX = new Parameter("x", 0);
            var pY = new Parameter("y", 0);
            var pT = new Parameter("t", 0);

            this.AddParameter(pX);
            this.AddParameter(pY);
            this.AddParameter(pT);

            this.Ranges["x"] = new Range(-10, 10, 2000);
            this.Ranges["y"] = new Range(-10, 10, 2000);

            this.parameterX = pX;
            this.parameterY = pY;
            this.parameterT = pT;
        }

        public double[] ContourLevels { get; private set; }
        public Color[] Colors { get; private set; }

        public override void Initialize()
        {
            base.Initialize();

            vertices = new VertexPositionNormalColor[0];
            
            // Sized for 10,000,000 vertices. SetData in DrawGraph copies the whole vertices array,
            // so that array must never be larger.
            vertexFXBuffer = new DynamicVertexBuffer(this.Game.GraphicsDevice, typeof(VertexPositionNormalColor),
                10000000, BufferUsage.None);

            this.effect = new BasicEffect(this.Game.GraphicsDevice);
        }

        protected double Calculate(double x, double y, double t)
        {
            return CalculateComplex(x, y, t).Real;
        }

        /// <summary>
        /// Writes x, y and t into the shared parameter objects and then evaluates the expression. A
        /// double result becomes a complex number with zero imaginary part, and a Complex result is
        /// returned as is.
        /// </summary>
        protected System.Numerics.Complex CalculateComplex(double x, double y, double t)
        {
            try
            {
                this.parameterX.Value = x;
                this.parameterY.Value = y;
                this.parameterT.Value = t;

                object result = this.exp.Execute(this.Parameters);

                if (result is double d)
                {
                    return new System.Numerics.Complex(d,0);
                }

                if (result is System.Numerics.Complex cc)
                {
                    return cc;
                }
            }
            catch { }

            // Any other result type, and any exception thrown during evaluation, yields NaN in
            // both parts.
            return new System.Numerics.Complex(double.NaN, double.NaN);
        }
        
        /// <summary>
        /// fMin and fMax go back to NaN, which means "no value yet" to the comparisons in Create.
        /// </summary>
        public override void Reset()
        {
            // Only set to empty if graph is invalid!
            if (this.IsInvalid)
            {
                this.fMin = double.NaN;
                this.fMax = double.NaN;

                if (vertices != null)
                {
                    for (int i = 0; i < this.vertices.Length; i++)
                    {
                        this.vertices[i] = EMPTY;
                    }
                }
            }
        }

        protected override void Create(CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return;

            this.Reset();

            var rangeX = this.Ranges["x"].Value;
            var rangeY = this.Ranges["y"].Value;

            this.fMin = double.NaN;
            this.fMax = double.NaN;

            // The x and y bounds are doubled before they reach the helper. ContourHelper may
            // replace the vertices array through ref and returns the number of triangles to draw.
            this.primitiveCount = ContourHelper.CreateContourVertices(rangeX.From * 2, rangeX.To * 2, rangeY.From * 2, rangeY.To * 2, 100,
                (double x, double y) =>
                {
                    var val = this.Calculate(x, y, this.Time);
                    
                    // The first value sets both bounds. For example, values 2 then -1 give fMin -1
                    // and fMax 2.
                    if (double.IsNaN(this.fMin) || val < this.fMin) this.fMin = val;
                    if (double.IsNaN(this.fMax) || val > this.fMax) this.fMax = val;
    
                    return val;
                },
                (Vector3 m) =>
                {
                    // Grid X and Y are mapped from the _minX.._maxX and _minY.._maxY spans onto
                    // -5..5, and Z passes through unchanged.
                    m.X = this.MapRange(m.X, this._minX, this._maxX, -5, 5);
                    m.Y = this.MapRange(m.Y, this._minY, this._maxY, -5, 5);
                    
                    return m;
                }, this.ContourLevels, this.IsoLevels, this.Colors, 0.03f, false, false, Vector3.Zero, PrimitiveType.TriangleList, ref vertices, token);
        }

        protected override void OnScaleChanged(double scale)
        {
            base.OnScaleChanged(scale);
        }

        public override void Draw(GameTime gameTime, Matrix world, Matrix view, Matrix projection, float alpha)
        {
            this.Game.GraphicsDevice.RasterizerState = rasterizerState;
            this.Game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            this.Game.GraphicsDevice.BlendState = BlendState.AlphaBlend;

            this.effect.World = world;
            this.effect.View = view;
            this.effect.Projection = projection;
            this.effect.LightingEnabled = false;
            this.effect.TextureEnabled = false;
            this.effect.VertexColorEnabled = true;
            this.effect.Alpha = alpha;

            this.DrawGraph(this.effect);
        }

        protected void DrawGraph(BasicEffect effect)
        {
            // Nothing is drawn before the first Create or when the helper produced no triangles.
            if (this.vertices == null || this.vertices.Length == 0 || this.primitiveCount == 0)
                return;

            // The vertices are re-uploaded on every draw, so the latest Create result is shown
            // without a separate refresh step.
            this.vertexFXBuffer.SetData(this.vertices);
            effect.Alpha = WireAlpha;
            
            effect.GraphicsDevice.SetVertexBuffer(this.vertexFXBuffer);
            
            // Each effect pass draws primitiveCount triangles starting at vertex 0.
            foreach (var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                effect.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, this.primitiveCount);
            }
        }
        
        /// <summary>
        /// The buffer and effect are set to null after disposal, so the ?. calls make a repeated
        /// Dispose harmless.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.vertexFXBuffer?.Dispose();
            this.vertexFXBuffer = null;

            this.effect?.Dispose();
            this.effect = null;

            this.vertices = null;

            base.Dispose(disposing);
        }
    }
}
