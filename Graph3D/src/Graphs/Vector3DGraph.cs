/*
 * Draws a 3D vector field as arrows, each made of a cylinder shaft and a cone head. Create walks
 * an x, y, z grid from Ranges and maps each point into a -5..5, -5..5, -10..10 box. It evaluates
 * the three component expressions at that point and keeps the arrow only if its tip, the point
 * plus 0.2 times the vector, stays inside the box. Kept arrows, with Y and Z swapped, go to
 * arrowArray, and their lengths set fMin and fMax. Draw uses those bounds to tint each arrow from
 * green to red. Initialize must run before Draw, because it builds the primitives, effect and line
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using Graph3D.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Primitives;
using xFunc.Maths;
using xFunc.Maths.Expressions;
using xFunc.Maths.Expressions.Collections;
using Matrix = Microsoft.Xna.Framework.Matrix;
using Vector2 = Microsoft.Xna.Framework.Vector2;
using Vector3 = Microsoft.Xna.Framework.Vector3;

namespace Graph3D.Graphs
{
    public class Vector3DGraph : BaseGraph
    {
        private static readonly Vector3 NORMAL = new Vector3(0, 1, 0);

        
        private static readonly Vector3[] FX_BLUR = new Vector3[]
        {
            Vector3.Zero,new Vector3(0, -0.0005f, 0), new Vector3(0, -0.0010f, 0), new Vector3(0, -0.0015f, 0), new Vector3(0, -0.0020f, 0), new Vector3(0, -0.0025f, 0),
            new Vector3(-0.0005f, 0, 0), new Vector3(-0.0010f, 0, 0), new Vector3(-0.0015f, 0, 0), new Vector3(-0.0020f, 0, 0), new Vector3(-0.0025f, 0, 0),
            new Vector3(0.0005f, 0, 0), new Vector3(0.0010f, 0, 0), new Vector3(0.0015f, 0, 0), new Vector3(0.0020f, 0, 0), new Vector3(0.0025f, 0, 0) };

        /// <summary>
        /// Create fills this list, then copies it into arrowArray, which is what Draw reads. Reset
        /// empties both.
        /// </summary>
        private List<Tuple<Vector3, Vector3, Vector3>> arrows = new List<Tuple<Vector3, Vector3, Vector3>>();
        private Tuple<Vector3, Vector3, Vector3>[] arrowArray;

        private ConePrimitive conePrimitive;

        private CylinderPrimitive cylinderPrimitive;

        private int verticesLength;

        /// <summary>
        /// Draw returns early until a Create run has finished at least once.
        /// </summary>
        private bool created = false;

        private Vector2 lastSurfacePoint = Vector2.Zero;

        private Vector3 lineColor = new Vector3(1f, 0f, 0f);

        /// <summary>
        /// These parameter objects are registered with the base class. CalculateVector writes their
        /// values before each evaluation.
        /// </summary>
        private Parameter parameterX;

        private Parameter parameterY;

        private Parameter parameterZ;

        private Parameter parameterTime;

        private IExpression expX;

        private IExpression expY;

        private IExpression expZ;

        /// <summary>
        /// A staging array for line vertices. AddLine writes into it at lineIndex, and Refresh
        /// copies it into vertexLineBuffer.
        /// </summary>
        private VertexPositionNormalColor[] linesVertices;

        private DynamicVertexBuffer vertexLineBuffer;

        private BasicEffect effect;

        /// <summary>
        /// The x and y ranges span -5..5 and the z range spans -10..10. These match the box that
        /// Create maps grid points into and checks arrow tips against.
        /// </summary>
        public Vector3DGraph(Game game, IExpression expX, IExpression expY, IExpression expZ, AngleMeasurement measurement) : base(game, measurement)
        {
            this.expX = expX;
            this.expY = expY;
            this.expZ = expZ;

            this.Scale = 1;
            this.Color = Color.Red;
            this.IsLoaded = false;

            var pX = new Parameter("x", 0);
            var pY = new Parameter("y", 0);
            var pZ = new Parameter("z", 0);
            var pT = new Parameter("t", 0);

            this.AddParameter(pX);
            this.AddParameter(pY);
            this.AddParameter(pZ);
            this.AddParameter(pT);

            this.Ranges["x"] = new Range(-5, 5, FunctionType.Vector3D, Axis.X);
            this.Ranges["y"] = new Range(-5, 5, FunctionType.Vector3D, Axis.Y);
            this.Ranges["z"] = new Range(-10, 10, FunctionType.Vector3D, Axis.Z);

            this.parameterX = pX;
            this.parameterY = pY;
            this.parameterZ = pZ;
            this.parameterTime = pT;
        }

        public double Scale { get; set; }
        public Color Color { get; set; }

        public override void Initialize()
        {
            base.Initialize();

            // The array and the buffer both hold 65500 vertices, so Refresh can copy the whole
            // array in one SetData call.
            linesVertices = new VertexPositionNormalColor[65500];

            vertexLineBuffer = new DynamicVertexBuffer(this.Game.GraphicsDevice, typeof(VertexPositionNormalColor),
                65500, BufferUsage.WriteOnly);

            conePrimitive = new ConePrimitive(1, 1, 16, Vector2.Zero, true);
            conePrimitive.Initialize(this.Game.GraphicsDevice);

            // Draw scales this cylinder along Y by each shaft's length.
            cylinderPrimitive = new CylinderPrimitive(1f, 0.075f, 16);
            cylinderPrimitive.Initialize(this.Game.GraphicsDevice);

            this.effect = new BasicEffect(this.Game.GraphicsDevice)
            {
                LightingEnabled = false
            };
        }

        /// <summary>
        /// Evaluates all three component expressions at one point and time, using the shared
        /// parameter values.
        /// </summary>
        protected Vector3 CalculateVector(double x, double y, double z, double t)
        {
            try
            {
                this.parameterX.Value = x;
                this.parameterY.Value = y;
                this.parameterZ.Value = z;
                this.parameterTime.Value = t;

                object resultX = this.expX.Execute(this.Parameters);
                object resultY = this.expY.Execute(this.Parameters);
                object resultZ = this.expZ.Execute(this.Parameters);
                
                float x_val = float.NaN;
                float y_val = float.NaN;
                float z_val = float.NaN;

                
                // A double is used directly and a Complex contributes its real part. Any other
                // result type leaves that component as NaN.
                if (resultX is double doubleX) x_val = (float)doubleX;
                else if (resultX is Complex complexX) x_val = (float)complexX.Real;

                if (resultY is double doubleY) y_val = (float)doubleY;
                else if (resultY is Complex complexY) y_val = (float)complexY.Real;

                if (resultZ is double doubleZ) z_val = (float)doubleZ;
                else if (resultZ is Complex complexZ) z_val = (float)complexZ.Real;
                
                
                return new Vector3(x_val, y_val, z_val);
            }
            catch { }

            // If any expression throws, all three components are NaN.
            return new Vector3(float.NaN, float.NaN, float.NaN);
        }

        /// <summary>
        /// Uses an absolute tolerance of 1e-13. For example, 0.1+0.2 and 0.3 compare equal.
        /// </summary>
        private static bool AreEqual(double x, double y, double epsilon = 1e-13)
        {
            return Math.Abs(x - y) <= epsilon;
        }

        /// <summary>
        /// Arrow data and lineIndex are cleared on every call. The line vertices are only blanked
        /// when the graph is invalid.
        /// </summary>
        public override void Reset()
        {
            this.lineIndex = 0;
            this.arrows.Clear();
            this.arrowArray = new Tuple<Vector3, Vector3, Vector3>[0];
            
            // Only if graph invalid!
            if (this.IsInvalid)
            {
                if (linesVertices != null)
                {
                    // Transparent scaled by 0 gives a zero color vector, so blanked vertices carry
                    // no color.
                    VertexPositionNormalColor empty = new VertexPositionNormalColor
                    {
                        Color = (Color.Transparent * 0f).ToVector3()
                    };

                    for (int i = 0; i < this.linesVertices.Length; i++)
                    {
                        linesVertices[i] = empty;
                    }
                }
            }
        }
        
        private int lineIndex;

        /// <summary>
        /// Writes two vertices and advances lineIndex by 2. Callers must keep lineIndex + 2 within
        /// the 65500-entry array, or the write throws IndexOutOfRangeException.
        /// </summary>
        private void AddLine(Vector3 p1, Vector3 p2, Vector3 color)
        {
            this.linesVertices[this.lineIndex++] = new VertexPositionNormalColor(p1, NORMAL, color);
            this.linesVertices[this.lineIndex++] = new VertexPositionNormalColor(p2, NORMAL, color);
        }

        private int lineLength;

        /// <summary>
        /// Moves the point so the origin is at zero, rotates it about Z, then moves it back. For
        /// example, (1,0) about (0,0) by π/2 gives about (0,1).
        /// </summary>
        public Vector2 RotateAboutOrigin(Vector2 point, Vector2 origin, float rotation)
        {
            return Vector2.Transform(point - origin, Matrix.CreateRotationZ(rotation)) + origin;
        }

        /// <summary>
        /// Same approach as the 2D overload, but rotates about the X axis.
        /// </summary>
        public Vector3 RotateAboutOrigin(Vector3 point, Vector3 origin, float rotation)
        {
            return Vector3.Transform(point - origin, Matrix.CreateRotationX(rotation)) + origin;
        }

        /// <summary>
        /// Same approach again, but rotates about the Y axis.
        /// </summary>
        public Vector3 RotateAboutOrigin2(Vector3 point, Vector3 origin, float rotation)
        {
            return Vector3.Transform(point - origin, Matrix.CreateRotationY(rotation)) + origin;
        }
        
        /// <summary>
        /// Returns at once if cancellation was already requested. Inside the loops,
        /// ThrowIfCancellationRequested aborts a run partway through.
        /// </summary>
        protected override void Create(CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return;

            // The whole rebuild of the arrow data happens while holding a lock on this instance.
            lock (this)
            {
                var currentCount = 0;
                var color = Color.ToVector3();
                var arrowSize = 0.2f;

                Range rangeX = this.Ranges["x"].Value;
                Range rangeY = this.Ranges["y"].Value;
                Range rangeZ = this.Ranges["z"].Value;

                this.Reset();

                float minLength = float.MaxValue;
                float maxLength = float.MinValue;


                Vector3 p1, v1, p2;
                // Each range is walked from From to To inclusive, in Step increments, with z as
                // the outermost loop and x as the innermost.
                for (double z = rangeZ.From; z <= rangeZ.To; z += rangeZ.Step)
                {
                    for (double y = rangeY.From; y <= rangeY.To; y += rangeY.Step)
                    {
                        for (double x = rangeX.From; x <= rangeX.To; x += rangeX.Step)
                        {
                            token.ThrowIfCancellationRequested();

                            p1 = new Vector3((float) x, (float) y, (float) z);

                            // Grid coordinates are mapped from the _min.._max spans onto the
                            // drawing box before evaluation, so the field is sampled at box
                            // coordinates.
                            var px = MapRange(p1.X, this._minX, this._maxX, -5, 5);
                            var py = MapRange(p1.Y, this._minY, this._maxY, -5, 5);
                            var pz = MapRange(p1.Z, this._minZ, this._maxZ, -10, 10);

                            p1 = new Vector3(px, py, pz);

                            v1 = this.CalculateVector(p1.X, p1.Y, p1.Z, this.Time);
                            // The tip is a fifth of the vector away from the base. For example,
                            // base (1,2,3) and vector (5,0,0) give tip (2,2,3).
                            p2 = p1 + (v1 * arrowSize);


                            // Arrows whose tip leaves the box are dropped, and their lengths do
                            // not count toward fMin or fMax.
                            var x_valid = this.IsInsideRange(p2.X, -5, 5);
                            var y_valid = this.IsInsideRange(p2.Y, -5, 5);
                            var z_valid = this.IsInsideRange(p2.Z, -10, 10);

                            if (x_valid && y_valid && z_valid)
                            {
                                // This is the drawn length, which is 0.2 times the vector's
                                // magnitude.
                                float length = (p2 - p1).Length();
                                if (length < minLength)
                                {
                                    minLength = length;
                                }
                                if (length > maxLength)
                                {
                                    maxLength = length;
                                }
                                
                                // The swap happens after the range checks, so the checks use
                                // unswapped coordinates.
                                p1 = SwapYZ(p1);
                                v1 = SwapYZ(v1);
                                p2 = SwapYZ(p2);
                                
                                arrows.Add(new Tuple<Vector3, Vector3, Vector3>(p1, v1, p2));
                                currentCount++;
                            }
                        }
                    }
                }

                // If no arrow was kept, these stay at float.MaxValue and float.MinValue.
                this.fMin = minLength;
                this.fMax = maxLength;

                // Draw iterates this snapshot, not the list.
                arrowArray = arrows.ToArray();
                
                // Because we add to vertices always 2...
                this.verticesLength = (currentCount - 1) * 6 * 2;
                this.lineLength = currentCount - 1;
                this.created = true;
            }
        }

        /// <summary>
        /// Uploads the full line vertex array into the line buffer.
        /// </summary>
        protected void Refresh()
        {
            this.vertexLineBuffer.SetData(linesVertices);
        }

        private static RasterizerState rasterizerState = new RasterizerState
        {
            MultiSampleAntiAlias = true,
            FillMode = FillMode.Solid,
            CullMode = CullMode.None
        };

        public override void Draw(GameTime gameTime, Matrix world, Matrix view, Matrix projection, float alpha)
        {
            // Nothing is drawn until Create has completed.
            if (!this.created)
                return;

            this.Game.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            this.Game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            this.Game.GraphicsDevice.BlendState = BlendState.Opaque;

            this.effect.World = world;
            this.effect.View = view;
            this.effect.Projection = projection;
            this.effect.LightingEnabled = false;
            this.effect.TextureEnabled = false;
            this.effect.VertexColorEnabled = true;
            this.effect.Alpha = alpha;

            // The line buffer is re-uploaded on every frame, before the arrows are drawn.
            this.Refresh();

            Matrix rotationMatrix = Matrix.Identity;

            if (this.arrowArray != null && this.arrowArray.Length > 0)
                foreach (var arrowItem in this.arrowArray)
                {
                    // A zero vector has no direction to draw.
                    if (arrowItem == null || arrowItem.Item3 == arrowItem.Item1)
                        continue;
                    
                    // Item3 holds the arrow tip, so despite its name v1 here is a position, not
                    // the vector.
                    var p1 = arrowItem.Item1;
                    var v1 = arrowItem.Item3;

                    var shaft = v1 - p1;
                    var len = shaft.Length();
                    var up = new Vector3(0, 1, 0);
                    // The angle between the shaft and +Y gives the rotation that turns the
                    // Y-aligned primitives along the shaft; zero-length shafts are skipped above.
                    var cosTheta = Vector3.Dot(shaft, up) / (shaft.Length() * up.Length());
                    // The rotation axis is perpendicular to both +Y and the shaft, and the angle
                    // comes from the arc cosine of cosTheta. Together they give the rotation that
                    // turns +Y onto the shaft direction.
                    var rotationAxis = Vector3.Cross(new Vector3(0, 1, 0), shaft) / shaft.Length();
                    var angle = (float)Math.Acos(cosTheta);
                    var orientation = Matrix.CreateFromAxisAngle(rotationAxis, angle);

                    // The arrow's length between fMin and fMax picks a blend from green to red,
                    // and that blend is then moved 70% of the way from white. A length equal to
                    // fMax gives 30% white and 70% red.
                    var color = Color.Lerp(Color.White, Color.Lerp(Color.Green, Color.Red, Helper.MapRange(len, (float)fMin, (float)fMax, 0, 1f)), 0.7f);

                    // The cylinder is stretched to the shaft length along Y and shifted down by
                    // half of that length. It is then turned by orientation and moved to the tip,
                    // so it extends back from the tip toward the base.
                    this.cylinderPrimitive.Draw(world * Matrix.CreateScale(1, len, 1) * Matrix.CreateTranslation(0, -len / 2, 0) * orientation * Matrix.CreateTranslation(v1), view, projection, color * this.SurfaceAlpha * 5f);
                    // The cone is turned the same way, halved in size and placed at the tip to
                    // form the arrowhead.
                    this.conePrimitive.Draw(world * orientation * Matrix.CreateScale(0.5f) * Matrix.CreateTranslation(v1), view, projection, color * this.SurfaceAlpha * 5f);
                }
        }
    }
}
