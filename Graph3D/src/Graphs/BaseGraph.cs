using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Graph3D.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using xFunc.Maths.Expressions;

namespace Graph3D.Graphs
{
    /// <summary>
    /// Base Graph
    /// </summary>
    public abstract class BaseGraph : GameComponent, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets or sets whether the component has been initialized.
        /// </summary>
        public bool IsInitialized { get; set; }

        /// <summary>
        /// Gets or sets whether the graph is recreated when the scale changes.
        /// </summary>
        public bool AutoScale { get; set; }

        private bool complex = true;
        /// <summary>
        /// Gets or sets the ComplexNumbers property.
        /// </summary>
        public bool IsComplexEnabled
        {
            get
            {
                return this.complex;
            }
            set
            {
                if (this.complex != value)
                {
                    this.complex = value;
                    // Flipping the setting rebuilds at once; setting the same value does nothing.
                    this.CreateAsync();
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the graph is invalid.
        /// </summary>
        protected bool IsInvalid { get; set; }
        /// <summary>
        /// Gets or sets the alpha level of the grid lines.
        /// </summary>
        public float WireAlpha { get; set; }
        /// <summary>
        /// Gets or sets the alpha level of the surface. (for implicit surface only)
        /// </summary>
        public float SurfaceAlpha { get; set; }

        private double time;
        /// <summary>
        /// Gets or sets the time.
        /// </summary>
        public double Time
        {
            get
            {
                return time;
            }
            set
            {
                // float.Epsilon is the smallest positive float, so in practice only an identical
                // value is skipped.
                if (!(Math.Abs(time - value) < float.Epsilon))
                {
                    this.time = value;

                    // A new Time only rebuilds a loaded graph; while a build is running the value
                    // is stored but starts no further build.
                    if (this.IsLoaded == true)
                    {
                        this.IsLoaded = false;
                        this.CreateAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the angle measurement.
        /// </summary>
        public AngleMeasurement Measurement
        {
            get
            {
                // Radian is returned only while Parameters is null.
                return this.Parameters?.AngleMeasurement ?? AngleMeasurement.Radian;
            }
            set
            {
                if (this.Parameters != null)
                {
                    this.Parameters.AngleMeasurement = value;
                }
            }
        }

        /// <summary>
        /// Parameters for the expression calculation.
        /// </summary>
        protected ExpressionParameters Parameters { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the graph is loaded.
        /// </summary>
        public bool IsLoaded
        {
            get { return this.isLoaded; }
            protected set
            {
                if (this.isLoaded != value)
                {
                    this.isLoaded = value;

                    // Listeners hear only real changes; assigning the same value raises nothing.
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsLoaded)));
                }
            }
        }
        private bool isLoaded;

        /// <summary>
        /// Gets the ranges of the graph variables.
        /// </summary>
        public RangeCollection Ranges { get; protected set; }

        /// <summary>
        /// Finds the minimum Y-coordinate value.
        /// </summary>
        protected double fMin = double.NaN;
        /// <summary>
        /// Finds the maximum Y-coordinate value.
        /// </summary>
        protected double fMax = double.NaN;

        private double minValue;
        /// <summary>
        /// Gets the minimum value.
        /// </summary>
        public double MinValue
        {
            get
            {
                return minValue;
            }
            protected set
            {
                if (this.minValue != value)
                {
                    this.minValue = value;

                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.MinValue)));
                }
            }
        }

        private double maxValue;
        /// <summary>
        /// Gets the maximum value.
        /// </summary>
        public double MaxValue
        {
            get
            {
                return maxValue;
            }
            protected set
            {
                if (this.maxValue != value)
                {
                    this.maxValue = value;

                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.MaxValue)));
                }
            }
        }

        /// <summary>
        /// Token Source
        /// </summary>
        private CancellationTokenSource cts;

        /// <summary>
        /// Minimum X-coordinate value.
        /// </summary>
        protected float _minX = (float)Graph3DGame.Current.RangeX.From;
        /// <summary>
        /// Minimum Y-coordinate value.
        /// </summary>
        protected float _minY = (float)Graph3DGame.Current.RangeY.From;
        /// <summary>
        /// Minimum Z-coordinate value.
        /// </summary>
        protected float _minZ = (float)Graph3DGame.Current.RangeZ.From;
        /// <summary>
        /// Maximum X-coordinate value.
        /// </summary>
        protected float _maxX = (float)Graph3DGame.Current.RangeX.To;
        /// <summary>
        /// Maximum Y-coordinate value.
        /// </summary>
        protected float _maxY = (float)Graph3DGame.Current.RangeY.To;
        /// <summary>
        /// Maximum Z-coordinate value.
        /// </summary>
        protected float _maxZ = (float)Graph3DGame.Current.RangeZ.To;

        /// <summary>
        /// Gets or sets the scale.
        /// </summary>
        public double Scale
        {
            get
            {
                return scale;
            }
            set
            {
                // Exact comparison: any different value reaches OnScaleChanged.
                if (this.scale != value)
                {
                    this.scale = value;

                    this.OnScaleChanged(value);
                }
            }
        }

        protected double lastScale;
        protected double scale;
        protected double minScaleChange;

        public BaseGraph(Game game, AngleMeasurement measurement)
            : base(game)
        {
            this.Ranges = new RangeCollection();
            // Starting invalid lets the first build clear stale vertex data, which
            // PolarGraph.Reset does only while IsInvalid.
            this.IsInvalid = true;
            this.Parameters = new ExpressionParameters()
            {
                AngleMeasurement = measurement
            };
            // Fields are set directly, so construction never runs OnScaleChanged.
            this.scale = 1;
            this.lastScale = 1;
            // Scale must move at least this far from lastScale before AutoScale rebuilds.
            this.minScaleChange = 0.5;
        }

        /// <summary>
        /// Invalidate the instance.
        /// </summary>
        public void Invalidate()
        {
            this.IsInvalid = true;
        }

        /// <summary>
        /// Allows the component to perform any initialization it needs to before starting
        /// to run.  This is where it can query for any required services and load content.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            this.IsInitialized = true;
        }

        /// <summary>
        /// Reset the graph.
        /// </summary>
        public abstract void Reset();
        
        /// <summary>
        /// Draw the graph.
        /// </summary>
        /// <param name="gameTime">GameTime</param>
        /// <param name="world">World</param>
        /// <param name="view">View</param>
        /// <param name="projection">Projection</param>
        /// <param name="alpha">Alpha</param>
        public abstract void Draw(GameTime gameTime, Matrix world, Matrix view, Matrix projection, float alpha);

        /// <summary>
        /// Creates the Graph3D.
        /// </summary>
        /// <param name="token">Cancellation Token</param>
        protected abstract void Create(CancellationToken token);

        /// <summary>
        /// Called when the scale changed.
        /// </summary>
        /// <param name="scale">Scale</param>
        protected virtual void OnScaleChanged(double scale)
        {
            // Example: lastScale 1 and minScaleChange 0.5 ignore 1.4 but rebuild at 1.5 or 0.5.
            if (this.AutoScale == true && 
                Helpers.MathHelper.Distance(scale, this.lastScale) >= this.minScaleChange)
            {
                this.CreateAsync();
            }
        }

        /// <summary>
        /// Create the graph.
        /// </summary>
        protected void Create()
        {
            // Synchronous build with a token that is never cancelled; UpdateRanges is not run
            // here.
            this.Create(CancellationToken.None);
        }

        /// <summary>
        /// Create the graph on a seperate 'thread.'
        /// </summary>
        public void CreateAsync()
        {
            // Cancelling only signals the old build, which stops at its next
            // ThrowIfCancellationRequested; the old source is not disposed.
            if (this.cts != null && this.cts.IsCancellationRequested == false)
            {
                this.cts.Cancel();
            }

            // Listeners see IsLoaded turn false before the new build starts.
            this.IsLoaded = false;
            this.cts = new CancellationTokenSource();

            // The build and its continuation keep this call's token, so a later CreateAsync call
            // cancels this build only.
            var token = this.cts.Token;
            Task create = new Task(() =>
            {
                // Ranges are copied first so the build uses the game's current ranges.
                this.UpdateRanges();
                this.Create(token);

            }, token);

            // FromCurrentSynchronizationContext throws when there is no current context, so
            // CreateAsync must be called from a thread that has one; the continuation then runs on
            // that context.
            create.ContinueWith(t =>
            {
                // A build cancelled by a later CreateAsync call leaves the state to that build.
                if (token.IsCancellationRequested == true)
                {
                    return;
                }

                // Min and max are published only for a build that finished normally; a cancelled
                // or failed build keeps the previous values.
                if (t.IsCompleted == true && 
                    t.Exception == null && 
                    t.IsCanceled == false && 
                    t.IsFaulted == false)
                {
                    this.MinValue = this.fMin;
                    this.MaxValue = this.fMax;
                }

                // These run whatever the outcome of the current build.
                this.IsLoaded = true;
                this.IsInvalid = false;

            }, TaskScheduler.FromCurrentSynchronizationContext());
            
            create.Start();
        }

        protected void UpdateRanges()
        {
            // Graph3DGame.Current is also read by the field initialisers, so it must be set before
            // any graph is constructed.
            this._minX = (float)Graph3DGame.Current.RangeX.From;
            this._minY = (float)Graph3DGame.Current.RangeY.From;
            this._minZ = (float)Graph3DGame.Current.RangeZ.From;
            this._maxX = (float)Graph3DGame.Current.RangeX.To;
            this._maxY = (float)Graph3DGame.Current.RangeY.To;
            this._maxZ = (float)Graph3DGame.Current.RangeZ.To;
        }

        /// <summary>
        /// Add a parameter
        /// </summary>
        /// <param name="parameter">Parameter</param>
        protected void AddParameter(string parameter)
        {
            // New parameters start at 0.
            this.Parameters.Variables.Add(new xFunc.Maths.Expressions.Collections.Parameter(parameter, 0d));
        }
        
        /// <summary>
        /// Add a parameter
        /// </summary>
        /// <param name="parameter">Parameter</param>
        protected void AddParameter(xFunc.Maths.Expressions.Collections.Parameter parameter)
        {
            this.Parameters.Variables.Add(parameter);
        }


        /// <summary>
        /// Compute the distance between two double values.
        /// </summary>
        protected double Distance(double value1, double value2)
        {
            return Math.Abs(value1 - value2);
        }

        /// <summary>
        /// Clamps a value within a range.
        /// </summary>
        protected float Clamp(float value, float min, float max)
        {
            // Infinities snap to the nearest bound; NaN fails every comparison and is returned
            // unchanged.
            if (float.IsNegativeInfinity(value))
            {
                value = min;
            }
            else if (float.IsPositiveInfinity(value))
            {
                value = max;
            }
            else if (value < min)
            {
                value = min;
            }
            else if (value > max)
            {
                value = max;
            }

            return value;
        }

        /// <summary>
        /// Blends colors together.
        /// </summary>
        protected Color BlendColor(Color[] colors, float v)
        {
            // At least one colour is required.
            if (colors.Length == 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (colors.Length == 1 || v == 0f)
            {
                return colors[0];
            }
            else if (v == 1f)
            {
                return colors[colors.Length - 1];
            }

            // Colours sit at even steps over 0..1. With three colours the step is 0.5, and v 0.75
            // falls in the second segment at 0.5, halfway from colors[1] to colors[2].
            double step = 1d / (colors.Length - 1);
            v = Microsoft.Xna.Framework.MathHelper.Clamp(v, 0, 1);
            double value = 0;

            for (int i = 0; i < colors.Length; i++)
            {
                if (v >= value && v < value + step)
                {
                    // MapRange turns v into its 0..1 position inside segment i.
                    return Color.Lerp(colors[i], colors[i + 1], (float)this.MapRange(v, value, value + step, 0, 1));
                }

                value += step;
            }

            return Color.Black;
        }

        /// <summary>
        /// Blend two colors.
        /// </summary>
        protected Color BlendColor(Color c1, Color c2, float x)
        {
            // Channels interpolate linearly and are truncated to bytes, with x meant to be in
            // 0..1; e.g. R from 0 to 200 at x 0.25 gives 50.
            return new Color
            (
                (byte)(c1.R + (c2.R - c1.R) * x),
                (byte)(c1.G + (c2.G - c1.G) * x),
                (byte)(c1.B + (c2.B - c1.B) * x),
                (byte)(c1.A + (c2.A - c1.A) * x)
            );
        }

        /// <summary>
        /// Checks whether the Vector3 contains NaN.
        /// </summary>
        protected bool ContainsNaN(Vector3 v)
        {
            return float.IsNaN(v.X) || float.IsNaN(v.Y) || float.IsNaN(v.Z);
        }

        /// <summary>
        /// Checks whether the Vector2 contains NaN.
        /// </summary>
        protected bool ContainsNaN(Vector2 v)
        {
            return float.IsNaN(v.X) || float.IsNaN(v.Y);
        }

        /// <summary>
        /// Checks whether the Vector3 contains NaN.
        /// </summary>
        protected bool ContainsNaN(params Vector3[] vectors)
        {
            foreach (var vector in vectors)
            {
                if (this.ContainsNaN(vector) == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks whether the Vector3 contains NaN.
        /// </summary>
        protected bool ContainsNaN(params Vector2[] vectors)
        {
            foreach (var vector in vectors)
            {
                if (this.ContainsNaN(vector) == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Swaps a vertex Y and Z coordinates.
        /// </summary>
        protected Vector3 SwapYZ(Vector3 v)
        {
            float z = v.Z;
            v.Z = v.Y;
            v.Y = z;

            return v;
        }
        /// <summary>
        /// Re-maps a number from one range to another.
        /// </summary>
        protected float MapRange(float value, float leftMin, float leftMax, float rightMin, float rightMax)
        {
            // Linear map: 5 from -10..10 to -5..5 gives 2.5. Equal source bounds divide by zero
            // and give infinity or NaN.
            return (value - leftMin) / (leftMax - leftMin) * (rightMax - rightMin) + rightMin;
        }
        /// <summary>
        /// Re-maps a number from one range to another.
        /// </summary>
        protected double MapRange(double value, double leftMin, double leftMax, double rightMin, double rightMax)
        {
            return (value - leftMin) / (leftMax - leftMin) * (rightMax - rightMin) + rightMin;
        }
        /// <summary>
        /// Re-maps a point 3D from the current range to a 10x10x10 range.
        /// </summary>
        protected Vector3 MapRange(Vector3 v)
        {
            // Input y and z trade places. X goes to -5..5, output Y takes z over a taller -10..10,
            // and output Z takes y reversed, so y at its maximum lands at -5.
            return new Vector3(
                MapRange(v.X, _minX, _maxX, -5, 5),
                MapRange(v.Y, _minZ, _maxZ, -10, 10),
                MapRange(v.Z, _minY, _maxY, 5, -5));
        }
        /// <summary>
        /// Re-maps a point 2D from the current range to a 10x10 range.
        /// </summary>
        protected Vector2 MapRange(Vector2 v)
        {
            // Both axes go to -5..5; with an x range of -10..10, x 5 maps to 2.5.
            return new Vector2(
                MapRange(v.X, _minX, _maxX, -5, 5),
                MapRange(v.Y, _minY, _maxY, -5, 5));
        }

        /// <summary>
        /// Checks whether two double values are equal.
        /// </summary>
        public static bool AreEqual(double x, double y, double epsilon = 1e-13)
        {
            // The tolerance is absolute, not scaled to the size of x and y.
            return Math.Abs(x - y) <= epsilon;
        }

        /// <summary>
        /// Cut off of a float value crossing the max or min boundary.
        /// </summary>
        protected float CutOff(float value, float min, float max)
        {
            // Values outside the bounds or infinite become NaN; NaN stays NaN.
            if (!float.IsNaN(value) &&
                (float.IsInfinity(value) || value < min || value > max))
            {
                value = float.NaN;
            }

            return value;
        }

        /// <summary>
        /// Cut off of a double value crossing the max or min boundary.
        /// </summary>
        protected double CutOff(double value, double min, double max)
        {
            if (!double.IsNaN(value) &&
                (double.IsInfinity(value) || value < min || value > max))
            {
                value = double.NaN;
            }

            return value;
        }

        protected Vector2 CutOff(Vector2 value, float min, float max)
        {
            return new Vector2(this.CutOff(value.X, min, max), this.CutOff(value.Y, min, max));
        }

        /// <summary>
        /// Cut off a 3D point crossing the minX/maxX/minY/maxY or minZ/maxZ boundary.
        /// </summary>
        protected Vector3 CutOff(Vector3 v)
        {
            return new Vector3(CutOff(v.X, _minX, _maxX), CutOff(v.Y, _minY, _maxY), CutOff(v.Z, _minZ, _maxZ));
        }

        /// <summary>
        /// Returns the 3D point unchanged.
        /// </summary>
        protected Vector3 CutOff(Vector3 v, float minX, float maxX, float minY, float maxY, float minZ, float maxZ)
        {
            return v;
        }

        /// <summary>
        /// Cut off a 3D point crossing the minX/maxX/minY/maxY or minZ/maxZ boundary.
        /// Set whether the Z value may bleed outside the graph and be clamped instead of made NaN.
        /// </summary>
        /// <param name="v">The point to cut off.</param>
        /// <param name="clampZValue">Whether Z is allowed to bleed outside the graph and be clamped.</param>
        /// <returns>The cutoff point.</returns>
        protected Vector3 CutOff(Vector3 v, bool clampZValue)
        {
            return new Vector3(
             CutOff(v.X, _minX, _maxX),
             CutOff(v.Y, _minY, _maxY),
             clampZValue ? Clamp(v.Z, _minZ, _maxZ) : CutOff(v.Z, _minZ, _maxZ));
        }

        protected Vector3 CutOffVertex(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            // Z is clamped instead of turned to NaN when any of the three corners lies wholly
            // inside the range; otherwise an out-of-range Z becomes NaN. Only p1 is returned.
            return CutOff(p1, IsInsideRange(p1) || IsInsideRange(p2) || IsInsideRange(p3));
        }

        protected bool IsInsideRange(double value, double min, double max)
        {
            // Bounds are inclusive; NaN is never inside.
            return value >= min && value <= max;
        }

        protected bool IsInsideRange(Vector3 v)
        {
            return IsInsideRange(v.X, _minX, _maxX) &&
                   IsInsideRange(v.Y, _minY, _maxY) &&
                   IsInsideRange(v.Z, _minZ, _maxZ);
        }

        protected bool IsAnyInsideRange(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            return IsInsideRange(p1) || IsInsideRange(p2) || IsInsideRange(p3);
        }

        protected Color InvertColor(Color color)
        {
            // XOR with 0xFFFFFF flips the three low bytes, which hold R, G and B in MonoGame's
            // packing, and keeps alpha: opaque red becomes opaque cyan.
            return new Color(color.PackedValue ^ 0xFFFFFF);
        }

        protected double DegToRad(double degree)
        {
            // 180 degrees gives π.
            return Math.PI * degree / 180d;
        }

        /// <summary>
        /// Returns the absolute maximum value.
        /// </summary>
        public virtual double GetAbsoluteMaximum()
        {
            // Default for graphs that do not compute a maximum; PolarGraph overrides it.
            return 0;
        }
    }
}
