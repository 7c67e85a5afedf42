/*
 * Samples an implicit equation on a cubic grid and turns it into a drawable surface. The
 * constructor parses the equation into one expression, moving any right-hand side to the left.
 * Create, run through BaseGraph.CreateAsync, fills a (Size+1)³ array of values with GetData, hands
 * it to Poligonizator with IsoLevel and the sampled minimum and maximum, and keeps the resulting
 * MarchingCubesPrimitive. Draw renders that primitive only when it has vertices, centred and
 * scaled into the scene. GetData also sets fMin and fMax, which CreateAsync copies into MinValue
 * and MaxValue after a successful build.
 */
using System;
using System.Threading;
using Graph3D.Helpers;
using Graph3D.Primitives;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using xFunc.Maths;
using xFunc.Maths.Expressions;

namespace Graph3D.Graphs
{
    /// <summary>
    /// Implicit3D Graph
    /// </summary>
    public class Implicit3DGraph : BaseGraph
    {
        /// <summary>
        /// Gets or sets the IsoLevel property.
        /// </summary>
        public double IsoLevel { get; set; } = 0.2;
        /// <summary>
        /// Gets or sets the size property
        /// </summary>
        public int Size { get; set; } = 50;

        /// <summary>
        /// Poligonizator
        /// </summary>
        private Poligonizator poligonizator;

        /// <summary>
        /// Primitives
        /// </summary>
        private MarchingCubesPrimitive primitives;

        /// <summary>
        /// Expression
        /// </summary>
        private IExpression expression;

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
        /// Initializes a new instance of the class Implicit3DGraph.
        /// </summary>
        /// <param name="game">Game</param>
        /// <param name="equation">Equation</param>
        /// <param name="measurement">Angle measurement</param>
        public Implicit3DGraph(Game game, string equation, AngleMeasurement measurement)
            : base(game, measurement)
        {
            // A null equation fails at once, before any parsing.
            if (equation == null)
            {
                throw new ArgumentNullException(nameof(equation));
            }

            var processor = new Processor();
            // Both "≡" and "=" are accepted as the equals sign.
            equation = equation.Replace("≡", "=");

            if (equation.Contains("="))
            {
                var equationParts = equation.Split('=');

                if (equationParts.Length == 0)
                {
                    throw new ArgumentException("The equation must contain an equal sign.");
                }

                var leftExpression = equationParts[0];
                var rightExpression = equationParts[1];

                // "a=b" becomes the single expression "a-(b)", so points satisfying the equation
                // are where the value is zero; for "x^2+y^2+z^2=1" the parsed text is
                // "x^2+y^2+z^2-(1)". The parentheses keep a right side such as "1+y" subtracted as
                // a whole.
                expression = processor.Parse(leftExpression + "-(" + rightExpression + ")");
            }
            else
            {
                // Without an equals sign the text is parsed as given.
                expression = processor.Parse(equation);
            }
        }

        /// <summary>
        /// Allows the component to perform any initialization it needs to before starting
        /// to run.  This is where it can query for any required services and load content.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// Reset graph.
        /// </summary>
        public override void Reset()
        {
        }

        /// <summary>
        /// Create graph.
        /// </summary>
        /// <param name="token">Cancellation Token</param>
        protected override void Create(CancellationToken token)
        {
            // Cancellation is checked before sampling and again between sampling and polygonizing,
            // the two long steps, so a newer CreateAsync call stops this build early; the thrown
            // exception marks the task cancelled.
            token.ThrowIfCancellationRequested();

            poligonizator = new Poligonizator(
                Game.GraphicsDevice,
                this.Size,
                GetData(this.Size));

            token.ThrowIfCancellationRequested();

            // fMin and fMax here are the values GetData has just written for this grid.
            primitives = poligonizator.Process(this.IsoLevel, fMin, fMax);

            // The lifted comparison is false when primitives is null, so a null result, or one
            // with two vertices or fewer, is not initialized on the device.
            if (primitives?.VertexCount > 2)
            {
                primitives.InitializePrimitive(Game.GraphicsDevice);
            }
        }

        /// <summary>
        /// Draw graph.
        /// </summary>
        /// <param name="gameTime">GameTime</param>
        /// <param name="world">World</param>
        /// <param name="view">View</param>
        /// <param name="projection">Projection</param>
        /// <param name="alpha">Alpha</param>
        public override void Draw(GameTime gameTime, Matrix world, Matrix view, Matrix projection, float alpha)
        {
            if (primitives?.VertexCount > 0)
            {
                Game.GraphicsDevice.RasterizerState = rasterizerState;
                Game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                Game.GraphicsDevice.BlendState = BlendState.AlphaBlend;

                // Translating by -Size/2 on each axis and then scaling by 0.2 maps a 0..Size cube
                // onto -0.1·Size..0.1·Size; with Size 50 that is -5..5. The colour multipliers
                // scale White, so alpha 1 with SurfaceAlpha 0.25 gives a factor of 1.
                primitives.Draw(
                    Matrix.CreateTranslation(-Size / 2f, -Size / 2f, -Size / 2f) * Matrix.CreateScale(0.2f) * world,
                    view,
                    projection,
                    Color.White * alpha * SurfaceAlpha * 4f);
            }
        }

        /// <summary>
        /// Get the data.
        /// </summary>
        /// <param name="dimSize">Dimension size</param>
        private double[,,] GetData(int dimSize)
        {
            // Each axis has dimSize+1 samples, the corners of dimSize cells; Size 50 gives 51³ =
            // 132651 evaluations.
            double[,,] data = new double[dimSize + 1, dimSize + 1, dimSize + 1];

            // A fresh parameter set is built for each call, so the sampling loop does not touch
            // the base Parameters; t is fixed to Time at the start of the build.
            var parameters = new ExpressionParameters
            {
                AngleMeasurement = this.Measurement
            };
            var paramX = new xFunc.Maths.Expressions.Collections.Parameter("x", 0);
            var paramY = new xFunc.Maths.Expressions.Collections.Parameter("y", 0);
            var paramZ = new xFunc.Maths.Expressions.Collections.Parameter("z", 0);
            var paramT = new xFunc.Maths.Expressions.Collections.Parameter("t", this.Time);

            parameters.Variables.Add(paramX);
            parameters.Variables.Add(paramY);
            parameters.Variables.Add(paramZ);
            parameters.Variables.Add(paramT);

            // Starting from the opposite extremes lets the first finite sample replace both
            // bounds.
            this.fMin = double.MaxValue;
            this.fMax = double.MinValue;

            Range? rangeX = this.Ranges["x"];
            Range? rangeY = this.Ranges["y"];
            Range? rangeZ = this.Ranges["z"];

            for (int i = 0; i <= dimSize; i++)
            {
                for (int j = 0; j <= dimSize; j++)
                {
                    for (int k = 0; k <= dimSize; k++)
                    {
                        // Each index is mapped linearly onto its range: with dimSize 50 and a
                        // range of -5..5, index 25 gives 0 and index 50 gives 5. The second array
                        // index carries z and the third carries y.
                        double x = this.MapRange(i, 0, dimSize, rangeX.Value.From, rangeX.Value.To);
                        double z = this.MapRange(j, 0, dimSize, rangeZ.Value.From, rangeZ.Value.To);
                        double y = this.MapRange(k, 0, dimSize, rangeY.Value.From, rangeY.Value.To);

                        paramX.Value = x;
                        paramY.Value = y;
                        paramZ.Value = z;

                        double value = double.NaN;

                        try
                        {
                            // Any evaluation failure leaves the sample as NaN.
                            value = (double)this.expression.Execute(parameters);
                        }
                        catch
                        {
                        }

                        // A NaN sample compares false both ways, so it never changes fMin or fMax.
                        if (fMin > value)
                        {
                            fMin = value;
                        }

                        if (fMax < value)
                        {
                            fMax = value;
                        }

                        data[i, j, k] = value;
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Maps a range.
        /// </summary>
        private decimal MapRange(decimal value, decimal fromSource, decimal toSource, decimal fromTarget, decimal toTarget)
        {
            // Plain linear interpolation; with a zero-width source range, decimal division throws
            // DivideByZeroException.
            return ((value - fromSource) / (toSource - fromSource)) * (toTarget - fromTarget) + fromTarget;
        }
    }
}
