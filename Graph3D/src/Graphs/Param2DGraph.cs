/*
 * Plots a 2D parametric curve. Create samples the x and y expressions over the u range at the
 * current time, maps each point with MapRange, and joins consecutive points into line segments in
 * a vertex array. Draw uploads that array to a dynamic vertex buffer and renders the segments once
 * per FX_BLUR offset, each copy slightly shifted, to give a glow. Initialize must run before
 * Create or Draw, because it allocates the vertex array, the buffer and the effect. The u and t
 * Parameter objects are registered with the base class, so Calculate sets their values just before
 * each evaluation.
 */
using System;
using System.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using xFunc.Maths;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Collections;

namespace Graph3D.Graphs
{
    public class Param2DGraph : BaseGraph
    {
        /// <summary>
        /// Calculate returns this when evaluation fails, and AddLineTo then treats the point as a
        /// break in the curve.
        /// </summary>
        private static readonly Vector2 NaN = new Vector2(float.NaN, float.NaN);
        private static RasterizerState rasterizerState = new RasterizerState { MultiSampleAntiAlias = true, FillMode = FillMode.Solid, CullMode = CullMode.None };
        private static readonly Vector3 NORMAL = new Vector3(0, 1, 0);

        /// <summary>
        /// Offsets for the glow copies, each from the view Draw sets: down by up to 0.0025, then
        /// left and right by up to 0.0025.
        /// </summary>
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

        /// <summary>
        /// Kept so Calculate can set values on the same Parameter objects the constructor
        /// registered, with no lookup per sample.
        /// </summary>
        private Parameter parameterU;
        private Parameter parameterTime;

        /// <summary>
        /// Create writes one entry per sample, so the u range may yield at most 5000 samples.
        /// </summary>
        private Vector2[] results = new Vector2[5000];
        /// <summary>
        /// Holds two vertices per segment, so the 10000 slots fit the at most 4999 segments that
        /// 5000 samples can give.
        /// </summary>
        private VertexPositionNormalColor[] linesVertices;
        private DynamicVertexBuffer vertexFXBuffer;

        private BasicEffect eff;

        /// <summary>
        /// Null after Reset, so the first point of a build only starts the curve.
        /// </summary>
        private Vector2? lastPosition;

        /// <summary>
        /// Next free slot in linesVertices. After a build it is the number of written vertices,
        /// which is always even.
        /// </summary>
        private int lineIndex;

        public Param2DGraph(Game game, IExpression expX, IExpression expY, AngleMeasurement measurement) : base(game, measurement)
        {
            if (game is null) throw new ArgumentNullException(nameof(game));
            if (expX is null || expY is null) throw new ArgumentNullException(nameof(expX));

            Scale = 1;
            Color = Color.Red;
            IsLoaded = false;

            parameterU = new Parameter("u", 0);
            parameterTime = new Parameter("t", 0);

            this.AddParameter(parameterU);
            this.AddParameter(parameterTime);

            Ranges["u"] = new Range(-5, 5, FunctionType.Param2D);
            ExpressionX = expX;
            ExpressionY = expY;
        }

        public IExpression ExpressionX { get; private set; }
        public IExpression ExpressionY { get; private set; }
        public double Scale { get; set; }

        public Color Color { get; set; }

        public override void Initialize()
        {
            base.Initialize();

            // The buffer is as long as the array because Refresh uploads the whole array.
            linesVertices = new VertexPositionNormalColor[10000];
            vertexFXBuffer = new DynamicVertexBuffer(Game.GraphicsDevice, typeof(VertexPositionNormalColor), 10000, BufferUsage.None);
            eff = new BasicEffect(Game.GraphicsDevice);
            this.eff.EnableDefaultLighting();
        }

        /// <summary>
        /// Any exception during evaluation, including the double cast failing when Execute returns
        /// another type, gives NaN rather than propagating.
        /// </summary>
        protected Vector2 Calculate(double u, double t)
        {
            try
            {
                parameterU.Value = u;
                parameterTime.Value = t;

                return new Vector2((float)(double)ExpressionX.Execute(Parameters), (float)(double)ExpressionY.Execute(Parameters));
            }
            catch { }

            return NaN;
        }

        public override void Reset()
        {
            lastPosition = null;
            lineIndex = 0;

            // NaN means "no value yet", so Create seeds both from the first sample whose Y is not
            // NaN.
            fMin = double.NaN;
            fMax = double.NaN;

            // Fills every slot with a zeroed vertex: it sits at the origin and is black.
            if(IsInvalid)
            {
                var vertex = new VertexPositionNormalColor();
                vertex.Color = (Color.Transparent * 0f).ToVector3();

                for (int i = 0; i < linesVertices.Length; i++)
                {
                    linesVertices[i] = vertex;
                }
            }
        }

        public static bool NearlyEqual(float f1, float f2)
        {
            // Because float.Epsilon is the smallest positive float, this is true only for a zero
            // difference, so it acts as exact equality. NaN on either side gives false.
            return Math.Abs(f1 - f2) < float.Epsilon;
        }

        public static bool NearlyEqual(double f1, double f2)
        {
            return Math.Abs(f1 - f2) < double.Epsilon;
        }

        public static bool NearlyEqual(Vector2 v1, Vector2 v2) =>
            NearlyEqual(v1.X, v2.X) && NearlyEqual(v1.Y, v2.Y);

        public static bool NearlyEqual(Vector3 v1, Vector3 v2) =>
            NearlyEqual(v1.X, v2.X) && NearlyEqual(v1.Y, v2.Y) && NearlyEqual(v1.Z, v2.Z);

        private void AddLineTo(Vector2 position, Color color)
        {
            // The first point after Reset has no predecessor, so it is only recorded.
            if (lastPosition != null)
            {
                // A repeated point would make a zero-length segment. It is skipped, and
                // lastPosition is left as it is.
                if (NearlyEqual(lastPosition.Value, position))
                    return;

                // lastPosition still takes the NaN value here. A single NaN sample therefore
                // drops both segments that touch it, and this leaves a gap in the curve.
                if (ContainsNaN(position, lastPosition.Value))
                {
                    lastPosition = position;
                    return;
                }


                linesVertices[lineIndex++] = new VertexPositionNormalColor(new Vector3(lastPosition.Value.X, lastPosition.Value.Y, 0), NORMAL, color.ToVector3());
                linesVertices[lineIndex++] = new VertexPositionNormalColor(new Vector3(position.X, position.Y, 0), NORMAL, color.ToVector3());
            }

            lastPosition = position;
        }

        protected override void Create(CancellationToken token)
        {
            // Reset clears lineIndex and lastPosition, so a rebuild does not append to the
            // previous curve.
            Reset();

            int index = 0;
            var rangeU = Ranges["u"].Value;

            // Samples u by repeated addition. For example, From -5, To 5 and Step 0.01 give about
            // 1001 samples, and rounding may drop the last one.
            for (double u = rangeU.From; u <= rangeU.To; u += rangeU.Step)
            {
                token.ThrowIfCancellationRequested();

                var value = Calculate(u, Time);
                value = MapRange(value);

                results[index++] = value;

                // Every comparison with NaN is false, so NaN samples never change fMin or fMax.
                if (double.IsNaN(fMin) && !double.IsNaN(value.Y))
                    fMin = value.Y;
                else if (value.Y < fMin)
                    fMin = value.Y;

                if (double.IsNaN(fMax) && !double.IsNaN(value.Y))
                    fMax = value.Y;
                else if (value.Y > fMax)
                    fMax = value.Y;
            }

            index = 0;

            // Replays the first loop with the same additions, so it visits exactly the entries the
            // first pass stored, in the same order.
            for (double u = rangeU.From; u <= rangeU.To; u += rangeU.Step)
            {
                AddLineTo(results[index++], Color);
            }
        }

        protected void Refresh()
        {
            // Uploads all 10000 vertices every frame. Only the first lineIndex of them are drawn.
            vertexFXBuffer.SetData(linesVertices);
        }

        public override void Draw(GameTime gameTime, Matrix world, Matrix view, Matrix projection, float alpha)
        {
            if (!IsLoaded) return;

            Game.GraphicsDevice.RasterizerState = rasterizerState;
            // With depth testing off, the curve draws over earlier geometry whatever its depth.
            Game.GraphicsDevice.DepthStencilState = DepthStencilState.None;
            Game.GraphicsDevice.BlendState = BlendState.AlphaBlend;

            eff.World = world;
            eff.View = view;
            eff.Projection = projection;

            eff.LightingEnabled = false;
            eff.TextureEnabled = false;
            eff.VertexColorEnabled = true;

            eff.Alpha = alpha;

            Refresh();

            DrawGraph(eff);
        }

        protected void DrawGraph(BasicEffect effect)
        {
            if (linesVertices != null && lineIndex > 1)
            {
                var view = effect.View;
                // The translation is applied after the view, so each offset shifts a copy in
                // camera space. The 16 blended copies build up the glow.
                foreach (var offset in FX_BLUR)
                {
                    effect.View = view * Matrix.CreateTranslation(offset);

                    effect.GraphicsDevice.SetVertexBuffer(vertexFXBuffer);

                    foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        // Draws the lines the last build wrote, two vertices each.
                        effect.GraphicsDevice.DrawPrimitives(PrimitiveType.LineList, 0, lineIndex / 2);
                    }
                }
            }
        }
    }
}
