/*
 * Runs the graphing view as a game loop. The constructor takes the ranges, switches and the last
 * three functions from Settings. LoadContent builds the grids, the glyph models and one graph per
 * slot. Each Update pumps posted work, applies changed settings, advances the rotation and t and
 * handles touch, and Draw then renders the grid, the graphs and the formula. Slots 0, 1 and 2
 * stand for f, g and h across functions, graphFunctions and graphs, and setters called off the
 * game thread post their graph work through Invoke into the GameContext queue. Results reach the
 * view models only through RunOnUi, once SetFunction has captured a UI context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Controls;
using Graph3D.Components;
using Graph3D.Graphs;
using Graph3D.ViewModels;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

namespace Graph3D
{
    /// <summary>
    /// The game that draws the grid, the graphs f, g and h and the formula, turns the camera and
    /// plays the time variable t. Its thread is the one that calls Run: there it updates and
    /// draws, pumps <see cref="GameThreadContext"/> and builds every graph. Other threads (the
    /// Android UI thread) only store values here; work that touches graphs or the device is
    /// posted to the game thread.
    /// </summary>
    public class Graph3DGame : Game
    {
        /// <summary>
        /// Cleared behind 3D scenes and painted under the formula, so the formula's panel matches
        /// the 3D background.
        /// </summary>
        private static readonly Color DarkBackground = new Color(24, 24, 28);
        /// <summary>
        /// These arrays are indexed by slot (0 f, 1 g, 2 h). Surfaces get a low and a high colour
        /// from the first two arrays, while curves, polar graphs and 3D vectors get one colour from
        /// LineColors.
        /// </summary>
        private static readonly Color[] LowColors = { Color.Blue, Color.Green, Color.Purple };
        private static readonly Color[] HighColors = { Color.Red, Color.Orange, Color.Cyan };
        private static readonly Color[] LineColors = { Color.Red, Color.Blue, Color.Green };
        /// <summary>
        /// Only these characters get an entry in Models, one blank quad each, in LoadContent.
        /// </summary>
        private const string Glyphs = "XYZ0123456789-.";

        /// <summary>
        /// Work queue for the game thread. It is installed as that thread's SynchronizationContext
        /// in Initialize and installed again in Update if it was replaced.
        /// </summary>
        private readonly GameContext context = new GameContext();
        /// <summary>
        /// Guards rangeX, rangeY and rangeZ, which Update replaces on the game thread while any
        /// thread may read them through the Range properties.
        /// </summary>
        private readonly object rangeLock = new object();
        /// <summary>
        /// Holds what the user chose per slot. graphFunctions holds the function each slot's graph
        /// was last built from, so the two differ until SetGraph runs on the game thread.
        /// </summary>
        private readonly Function[] functions = new Function[3];
        /// <summary>
        /// A null entry here makes SetGraph rebuild the slot even when its function is unchanged.
        /// </summary>
        private readonly Function[] graphFunctions = new Function[3];
        private readonly BaseGraph[] graphs = new BaseGraph[3];
        /// <summary>
        /// Handlers of Initialized that subscribe before LoadContent finishes. Together with
        /// isInitialized, this list is guarded by a lock on itself.
        /// </summary>
        private readonly List<EventHandler> initializedHandlers = new List<EventHandler>();

        /// <summary>
        /// Set in Initialize. While it is null, Invoke drops work instead of running or posting it.
        /// </summary>
        private Thread gameThread;
        /// <summary>
        /// The first context seen in SetFunction on a thread other than the game thread. RunOnUi
        /// posts there and does nothing while this is null.
        /// </summary>
        private SynchronizationContext uiContext;
        /// <summary>
        /// The last legend built. It is kept so it can be posted again once uiContext first becomes
        /// known.
        /// </summary>
        private Legend legend;
        private bool isInitialized;
        private SpriteBatch spriteBatch;
        private Texture2D pixel;
        private Grid3D grid3D;
        private Grid2D grid2D;
        private PolarGrid polarGrid;
        /// <summary>
        /// Draw stores each frame's time here so SavePhoto can draw the scene outside the Draw
        /// cycle. It starts with a value so a photo taken before the first Draw works.
        /// </summary>
        private GameTime lastGameTime = new GameTime();

        private Range rangeX, rangeY, rangeZ;
        /// <summary>
        /// These are the Settings values last turned into ranges. Update compares Settings with
        /// them to see changes. An appliedZ of 0 means Z is not currently taken from Settings.
        /// </summary>
        private int appliedX, appliedY, appliedZ;
        /// <summary>
        /// The switches last used to build the graphs. Update compares them with Settings and
        /// rebuilds when either differs.
        /// </summary>
        private bool appliedIntersections, appliedComplex;
        /// <summary>
        /// Taken from the first non-null function's NeedsDarkMode. It also selects 3D drawing,
        /// automatic rotation and turning by drag.
        /// </summary>
        private bool isDarkMode;
        /// <summary>
        /// The slider position from 0 to 1, not t itself. GetTime maps it onto the settings' range.
        /// </summary>
        private float currentTimeVar;
        private System.Drawing.Rectangle expressionFrame;
        /// <summary>
        /// The single finger's last position, so a move becomes a delta.
        /// </summary>
        private Vector2 lastTouch;
        /// <summary>
        /// The finger distance of the previous two-finger frame. A value of 0 means no pinch is
        /// under way.
        /// </summary>
        private float lastPinch;
        /// <summary>
        /// True while the current drag began inside the formula frame. The formula then keeps the
        /// drag until release.
        /// </summary>
        private bool expressionTouch;

        public Graph3DGame()
        {
            // This is the static access point. With more than one instance, the last one
            // constructed wins.
            Current = this;

            // A phone in portrait; the Android stand-in's display metrics report the same size.
            new GraphicsDeviceManager(this)
            {
                PreferredBackBufferWidth = 540,
                PreferredBackBufferHeight = 960,
                SupportedOrientations = DisplayOrientation.Portrait
            };
            Content.RootDirectory = "Content";
            IsMouseVisible = true;

            var settings = Settings.Current;
            // Ranges are set directly, not through RangeZ, so no rebuild is requested here.
            // LoadContent builds the first graphs.
            ApplyRanges(settings.RangeX, settings.RangeY, settings.RangeZ);
            appliedIntersections = settings.IntersectionsEnabled;
            appliedComplex = settings.Complex;
            // Restores the last f, g and h straight into the array, skipping SetFunction's
            // write-back to Settings, its mode event and its graph build.
            functions[0] = settings.LastFunctionF;
            functions[1] = settings.LastFunctionG;
            functions[2] = settings.LastFunctionH;
            isDarkMode = GetIsDarkMode();

            ExpressionContainer = new ExpressionContainer();
            // MainViewModel.UpdateScale sets 0.4 in 3D and 0.6 in 2D.
            Scale = 0.4f;
            // The value is in hundredths of a radian. DrawScene divides it by 100 and negates it,
            // so -40 becomes a tilt of 0.4 rad about X.
            CurrentRotationY = -40f;
        }

        public static Graph3DGame Current { get; private set; }

        /// <summary>
        /// Raised on the game thread once the content is loaded and the grids exist. A handler
        /// added after that is called at once.
        /// </summary>
        public event EventHandler Initialized
        {
            // The check and the add share one lock with LoadContent's copy-and-clear. A handler
            // therefore either joins the list before it is copied or sees isInitialized and runs
            // at once, outside the lock, on the subscriber's thread.
            add
            {
                lock (initializedHandlers)
                {
                    if (!isInitialized)
                    {
                        initializedHandlers.Add(value);
                        return;
                    }
                }
                value?.Invoke(this, EventArgs.Empty);
            }
            // After initialisation the list is already empty, so removing a handler then changes
            // nothing.
            remove
            {
                lock (initializedHandlers)
                {
                    initializedHandlers.Remove(value);
                }
            }
        }

        /// <summary>
        /// Raised when <see cref="IsDarkMode"/> changes.
        /// </summary>
        public event EventHandler ModeChanged;

        /// <summary>
        /// Runs what is posted or sent to it on the game thread, once per update. Send from another
        /// thread waits until the game thread has run it.
        /// </summary>
        public SynchronizationContext GameThreadContext => context;

        public bool IsPhone { get; set; }

        public bool IsDarkMode => isDarkMode;

        /// <summary>
        /// Filled in LoadContent with one model per character of Glyphs.
        /// </summary>
        public Dictionary<char, Model> Models { get; } = new Dictionary<char, Model>();

        public ExpressionContainer ExpressionContainer { get; }

        public float ExpressionScale
        {
            get => ExpressionContainer.Scale;
            set => ExpressionContainer.Scale = value;
        }

        /// <summary>
        /// The formula's place on the screen, in pixels.
        /// </summary>
        public System.Drawing.Rectangle ExpressionFrame
        {
            get => expressionFrame;
            // The container is pinned to the top left so that Left and Top are absolute pixels.
            // UpdateTouch uses the same rectangle for hit tests, and DrawScene uses it for the
            // dark panel.
            set
            {
                expressionFrame = value;
                ExpressionContainer.HorizontalAlignment = HorizontalAlignment.Left;
                ExpressionContainer.VerticalAlignment = VerticalAlignment.Top;
                ExpressionContainer.Left = value.X;
                ExpressionContainer.Top = value.Y;
                ExpressionContainer.Width = value.Width;
                ExpressionContainer.Height = value.Height;
            }
        }

        /// <summary>
        /// Gates the formula's update and drawing, and decides whether touches inside its frame go
        /// to it.
        /// </summary>
        public bool IsExpressionEnabled { get; set; }

        /// <summary>
        /// True while any finger is on the panel, refreshed once per Update. It holds back
        /// automatic rotation.
        /// </summary>
        public bool IsTouchDown { get; private set; }

        /// <summary>
        /// Each Range getter locks because Update may replace the range on the game thread while
        /// another thread reads it.
        /// </summary>
        public Range RangeX
        {
            get { lock (rangeLock) return rangeX; }
        }

        public Range RangeY
        {
            get { lock (rangeLock) return rangeY; }
        }

        public Range RangeZ
        {
            get { lock (rangeLock) return rangeZ; }
            // Stores the new range under the lock, then rebuilds all three graphs. From another
            // thread the rebuild is posted and runs at the next Update. Before Initialize it is
            // dropped.
            set
            {
                lock (rangeLock) rangeZ = value;
                RebuildGraphs();
            }
        }

        public bool AutoZRange
        {
            get => Settings.Current.AutoRange;
            set
            {
                // The flag is stored first, so Update stops comparing Settings' RangeZ with
                // appliedZ. Turning the flag on then computes Z from the three current functions
                // at once.
                Settings.Current.AutoRange = value;
                if (value)
                {
                    RangeZ = GetAutoRange(CurrentFunctionF, CurrentFunctionG, CurrentFunctionH);
                }
                else
                {
                    // The next update takes Z from Settings again.
                    appliedZ = 0;
                }
            }
        }

        /// <summary>
        /// Setting any slot goes through SetFunction, which saves the functions, may switch the
        /// mode and rebuilds only this slot.
        /// </summary>
        public Function CurrentFunctionF
        {
            get => functions[0];
            set => SetFunction(0, value);
        }

        public Function CurrentFunctionG
        {
            get => functions[1];
            set => SetFunction(1, value);
        }

        public Function CurrentFunctionH
        {
            get => functions[2];
            set => SetFunction(2, value);
        }

        /// <summary>
        /// The turn about the vertical axis, in radians.
        /// </summary>
        public float CurrentRotationX { get; private set; }

        /// <summary>
        /// The tilt, in hundredths of a radian.
        /// </summary>
        public float CurrentRotationY { get; private set; }

        /// <summary>
        /// The matrices of the last DrawScene. GetRay unprojects touches with them, so picking uses
        /// the camera of the previous frame.
        /// </summary>
        public Matrix currentWorld { get; private set; } = Matrix.Identity;

        public Matrix currentView { get; private set; } = Matrix.Identity;

        public Matrix currentPerspective { get; private set; } = Matrix.Identity;

        /// <summary>
        /// Kept only in Settings. Update reads it every frame, and the rotation advances only in 3D
        /// mode.
        /// </summary>
        public RotationState RotationState
        {
            get => Settings.Current.RotationState;
            set => Settings.Current.RotationState = value;
        }

        /// <summary>
        /// The zoom applied first in the view matrix. A pinch keeps it between 0.05 and 10.
        /// </summary>
        public float Scale { get; set; }

        /// <summary>
        /// The pan, in view units. It is applied after the scale, so the zoom does not stretch it.
        /// One-finger drags change it in 2D mode.
        /// </summary>
        public Vector2 Offset { get; set; }

        public float CaptionAlpha
        {
            get => Settings.Current.CaptionAlpha;
            set => Settings.Current.CaptionAlpha = value;
        }

        /// <summary>
        /// Each alpha setter and the contour setter save to Settings, then UpdateGraphs pushes the
        /// values to the live graphs without rebuilding them.
        /// </summary>
        public float WireAlphaF
        {
            get => Settings.Current.GridAlphaF;
            set { Settings.Current.GridAlphaF = value; UpdateGraphs(); }
        }

        public float WireAlphaG
        {
            get => Settings.Current.GridAlphaG;
            set { Settings.Current.GridAlphaG = value; UpdateGraphs(); }
        }

        public float WireAlphaH
        {
            get => Settings.Current.GridAlphaH;
            set { Settings.Current.GridAlphaH = value; UpdateGraphs(); }
        }

        public float SolidAlphaF
        {
            get => Settings.Current.SolidAlphaF;
            set { Settings.Current.SolidAlphaF = value; UpdateGraphs(); }
        }

        public float SolidAlphaG
        {
            get => Settings.Current.SolidAlphaG;
            set { Settings.Current.SolidAlphaG = value; UpdateGraphs(); }
        }

        public float SolidAlphaH
        {
            get => Settings.Current.SolidAlphaH;
            set { Settings.Current.SolidAlphaH = value; UpdateGraphs(); }
        }

        public bool IsContourEnabled
        {
            get => Settings.Current.ContourEnabled;
            set { Settings.Current.ContourEnabled = value; UpdateGraphs(); }
        }

        /// <summary>
        /// Only a flag. Update advances t while it is true.
        /// </summary>
        public bool IsPlaying { get; private set; }

        /// <summary>
        /// The time slider's place, 0…1, mapped onto Settings' MinTimeVar…MaxTimeVar for t.
        /// </summary>
        public float CurrentTimeVar
        {
            // Returns the clamped slider position, not t.
            get => currentTimeVar;
            set
            {
                // While playing, the game moves t; the slider's echo of it is not taken back.
                if (!IsPlaying || gameThread == Thread.CurrentThread)
                {
                    SetTimeVar(value);
                    // The seek bar writes here; tvTime follows the main view model's TimeValue,
                    // which is not echoed back when it wrote this value itself.
                    float time = currentTimeVar;
                    if (ViewModelLocator.SharedLocator.Main.TimeValue != time) RunOnUi(() => ViewModelLocator.SharedLocator.Main.TimeValue = time);
                }
            }
        }

        public void ToggleRotation()
        {
            // Running becomes Paused, and any other state becomes Running.
            RotationState = RotationState == RotationState.Running ? RotationState.Paused : RotationState.Running;
        }

        public void Play() => IsPlaying = true;

        public void Pause() => IsPlaying = false;

        public void TogglePlayTime() => IsPlaying = !IsPlaying;

        /// <summary>
        /// Moves the slider to 0, which GetTime maps to Settings' MinTimeVar rather than to t = 0.
        /// </summary>
        public void ResetTime() => SetTimeVar(0f);

        /// <summary>
        /// True when any slot's function uses t. Empty slots are skipped, so with all slots empty
        /// the result is false.
        /// </summary>
        public bool ContainsTimeVariable()
        {
            foreach (var function in functions)
            {
                if (function != null && function.HasTimeVariable())
                {
                    return true;
                }
            }
            return false;
        }

        public void ShowExpression() => ExpressionContainer.Visible = true;

        public void HideExpression() => ExpressionContainer.Visible = false;

        /// <summary>
        /// The Z range that holds the largest absolute value of the functions.
        /// </summary>
        public Range GetAutoRange(Function f, Function g, Function h)
        {
            // m starts at 0, so with all three functions null the result comes from the view
            // model's GetAutoRange(0, 0).
            double m = 0;
            foreach (var function in new[] { f, g, h })
            {
                if (function == null)
                {
                    continue;
                }
                // Function scans only FuncFX and FuncFXY; the other kinds keep Z from Settings.
                if (function.FnType != FunctionType.FuncFX && function.FnType != FunctionType.FuncFXY)
                {
                    // One such function decides for all three: the symmetric Settings Z range is
                    // returned without looking at the rest.
                    return new Range(-Settings.Current.RangeZ, Settings.Current.RangeZ, FunctionType.FuncFXY, Axis.Z);
                }
                m = Math.Max(m, function.GetAbsoluteMaximum());
            }

            // The whole number r becomes the symmetric range -r to r.
            int r = ViewModelLocator.SharedLocator.Range.GetAutoRange(0, (float)m);
            return new Range(-r, r, FunctionType.FuncFXY, Axis.Z);
        }

        /// <summary>
        /// Draws the current picture on the game thread and writes it to path as a JPEG.
        /// </summary>
        public void SavePhoto(string path)
        {
            // Send blocks the caller until the game thread has drawn and saved, and any exception
            // thrown there is rethrown to the caller. Called on the game thread, it runs at once.
            context.Send(_ =>
            {
                var pp = GraphicsDevice.PresentationParameters;
                // Same size as the back buffer, with a depth buffer, so the scene draws here as it
                // does on screen.
                using (var target = new RenderTarget2D(GraphicsDevice, pp.BackBufferWidth, pp.BackBufferHeight, false, SurfaceFormat.Color, DepthFormat.Depth24))
                {
                    GraphicsDevice.SetRenderTarget(target);
                    DrawScene(lastGameTime);
                    // The back buffer is restored before saving, so the next Draw goes to the
                    // screen again.
                    GraphicsDevice.SetRenderTarget(null);
                    using (var stream = File.Create(path))
                    {
                        // The JPEG is written at full size. File.Create overwrites any existing
                        // file at path.
                        target.SaveAsJpeg(stream, target.Width, target.Height);
                    }
                }
            }, null);
        }

        protected override void Initialize()
        {
            // Whatever thread calls Initialize becomes the game thread. Both lines run before
            // base.Initialize, which loads content, so Invoke already runs work inline during
            // LoadContent.
            gameThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(context);
            base.Initialize();
        }

        protected override void LoadContent()
        {
            // The 1x1 white texture below is stretched and tinted to paint the formula's
            // background rectangle.
            spriteBatch = new SpriteBatch(GraphicsDevice);
            pixel = new Texture2D(GraphicsDevice, 1, 1);
            pixel.SetData(new[] { Color.White });
            UIElement.DefaultGraphicsDevice = GraphicsDevice;

            // In namespace Graph3D a bare Fonts is the other, unused class.
            xFunc.Maths.Extensions.Fonts.LoadContent(Content);
            xFunc.Maths.Extensions.Textures.LoadContent(Content);
            // All glyphs share the same blank quad shape.
            foreach (char c in Glyphs)
            {
                Models[c] = CreateGlyph();
            }

            // All three grids are built up front. DrawScene picks one per frame from the mode and
            // the first function's kind.
            grid3D = new Grid3D(this);
            grid3D.Initialize();
            grid2D = new Grid2D(this);
            grid2D.Initialize();
            polarGrid = new PolarGrid(this);
            polarGrid.Initialize();
            ExpressionContainer.Initialize();

            // graphFunctions are all still null here, so SetGraph builds every slot whose restored
            // function is non-null and skips the empty ones.
            for (int i = 0; i < graphs.Length; i++)
            {
                SetGraph(i);
            }

            // The flag is set and the list emptied under the lock, and the handlers run on a copy
            // outside it. A handler that subscribes again is therefore called at once instead of
            // being queued.
            EventHandler[] handlers;
            lock (initializedHandlers)
            {
                isInitialized = true;
                handlers = initializedHandlers.ToArray();
                initializedHandlers.Clear();
            }
            foreach (var handler in handlers)
            {
                handler(this, EventArgs.Empty);
            }
        }

        protected override void Update(GameTime gameTime)
        {
            // Something may have replaced the context of this thread (e.g. a test runner).
            if (SynchronizationContext.Current != context)
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
            // Posted work runs first, so graphs and time values stored by other threads take
            // effect in this frame.
            context.Pump();
            base.Update(gameTime);

            float elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;
            var settings = Settings.Current;
            // Z counts only while auto range is off. With it on, the Z computed from the functions
            // is kept.
            if (settings.RangeX != appliedX || settings.RangeY != appliedY || (!AutoZRange && settings.RangeZ != appliedZ))
            {
                lock (rangeLock)
                {
                    // Passing 0 for Z leaves rangeZ as it is and records appliedZ as 0. For
                    // example, X changing from 10 to 20 with auto range on rebuilds X and Y and
                    // keeps Z.
                    ApplyRanges(settings.RangeX, settings.RangeY, AutoZRange ? 0 : settings.RangeZ);
                }
                // The rebuild runs outside the lock. On the game thread Invoke runs it at once.
                RebuildGraphs();
            }

            // The settings' intersection and complex switches reach the graphs by building them again.
            if (settings.IntersectionsEnabled != appliedIntersections || settings.Complex != appliedComplex)
            {
                appliedIntersections = settings.IntersectionsEnabled;
                appliedComplex = settings.Complex;
                RebuildGraphs();
            }

            // Automatic rotation turns 0.3 rad per second, about 21 s per full turn, only in 3D
            // mode and only while no finger is down.
            if (isDarkMode && RotationState == RotationState.Running && !IsTouchDown)
            {
                CurrentRotationX += elapsed * 0.3f;
            }

            if (IsPlaying)
            {
                // The slider moves 0.1 per second, so one sweep of t takes about 10 s before it
                // jumps back to 0.
                currentTimeVar += elapsed * 0.1f;
                if (currentTimeVar > 1f)
                {
                    currentTimeVar = 0f;
                }
                ApplyTime();
                float value = currentTimeVar;
                // The value is copied so the UI gets this frame's position, not whatever
                // currentTimeVar holds when the post runs.
                RunOnUi(() => ViewModelLocator.SharedLocator.Main.TimeValue = value);
            }

            UpdateTouch();
            if (IsExpressionEnabled)
            {
                ExpressionContainer.Update(gameTime);
            }
        }

        /// <summary>
        /// Keeps the settings, the last graph among them, for the next start.
        /// </summary>
        protected override void OnExiting(object sender, ExitingEventArgs args)
        {
            Settings.Current.Save();
            base.OnExiting(sender, args);
        }

        protected override void Draw(GameTime gameTime)
        {
            // Kept so SavePhoto can draw with it.
            lastGameTime = gameTime;
            DrawScene(gameTime);
            base.Draw(gameTime);
        }

        private void DrawScene(GameTime gameTime)
        {
            // The first non-null slot, f before g before h, decides the grid.
            var first = functions[0] ?? functions[1] ?? functions[2];
            bool is3D = isDarkMode;

            // The world stays the identity: the captions turn against the view to face it.
            var world = Matrix.Identity;
            // For example, with Scale 0.4 and Offset (1, 0), a point at x = 5 lands at 2 + 1 = 3
            // before the camera.
            var view = Matrix.CreateScale(Scale) * Matrix.CreateTranslation(Offset.X, Offset.Y, 0);
            if (is3D)
            {
                // The graph turns about Y, then tilts about X by -CurrentRotationY / 100 radians.
                // Both rotations come before the scale, so the picture turns about its origin.
                view = Matrix.CreateRotationY(-CurrentRotationX) * Matrix.CreateRotationX(-CurrentRotationY / 100) * view;
            }
            // The camera sits on +Z at distance 20 looking at the origin. The 2D pan factor in
            // UpdateTouch assumes this distance.
            view *= Matrix.CreateLookAt(new Vector3(0, 0, 20), Vector3.Zero, Vector3.Up);
            // A 45° field of view, with near and far planes of 0.1 and 100 enclosing the camera
            // distance of 20.
            var projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, GraphicsDevice.Viewport.AspectRatio, 0.1f, 100f);
            // These are stored for GetRay and the public matrix properties.
            currentWorld = world;
            currentView = view;
            currentPerspective = projection;

            GraphicsDevice.Clear(is3D ? DarkBackground : Color.White);

            if (is3D)
            {
                // Implicit3D gets a cube grid, decided by the first function only.
                grid3D.IsCube = first?.FnType == FunctionType.Implicit3D;
                grid3D.Draw(gameTime, world, view, projection);
            }
            else if (first?.FnType == FunctionType.Polar)
            {
                polarGrid.Draw(gameTime, world, view, projection);
            }
            else
            {
                grid2D.Draw(gameTime, world, view, projection);
            }

            foreach (var graph in graphs)
            {
                // Implicit3D swaps in a new primitive while it builds, before that has buffers.
                if (graph != null && (graph.IsLoaded || !(graph is Implicit3DGraph)))
                {
                    graph.Draw(gameTime, world, view, projection, 1f);
                }
            }

            if (IsExpressionEnabled)
            {
                // The formula is drawn in white, on the dark panel of the calculator.
                var frame = expressionFrame;
                spriteBatch.Begin();
                // A dark rectangle the size of the formula frame, in its own batch, drawn before
                // the formula.
                spriteBatch.Draw(pixel, new Rectangle(frame.X, frame.Y, frame.Width, frame.Height), DarkBackground);
                spriteBatch.End();
                // Depth testing is turned off so that the depth left by the graphs cannot hide the
                // formula.
                GraphicsDevice.DepthStencilState = DepthStencilState.None;
                ExpressionContainer.Draw(gameTime, spriteBatch, 1f, Matrix.Identity);
            }
        }

        /// <summary>
        /// One finger drags (turns a 3D graph, moves a 2D one, scrolls the formula), two pinch
        /// (zoom); in Cart2D the graphs get the finger with its picking ray.
        /// </summary>
        private void UpdateTouch()
        {
            var touches = TouchPanel.GetState();
            IsTouchDown = touches.Count > 0;

            // With two or more fingers only the first two count, and neither the graphs nor the
            // formula receive the touch.
            if (touches.Count >= 2)
            {
                float distance = Vector2.Distance(touches[0].Position, touches[1].Position);
                if (lastPinch > 0 && distance > 0)
                {
                    // Scale follows the ratio of finger distances. Fingers moving from 100 to 150
                    // px apart take 0.4 to 0.6. The first two-finger frame only records the
                    // distance.
                    Scale = MathHelper.Clamp(Scale * distance / lastPinch, 0.05f, 10f);
                }
                lastPinch = distance;
                // A finger left down when the other lifts moves on from where it is now.
                lastTouch = touches[touches[0].State == TouchLocationState.Released ? 1 : 0].Position;
                return;
            }
            // Reset so that a later pinch starts from its own first distance.
            lastPinch = 0;

            if (touches.Count == 0)
            {
                return;
            }

            var touch = touches[0];
            // The ray comes from the previous frame's matrices and is passed to Cart2D graphs for
            // picking.
            var ray = GetRay(touch.Position);
            if (touch.State == TouchLocationState.Pressed)
            {
                lastTouch = touch.Position;
                // The choice is made once on press, so a drag that starts inside the frame stays
                // with the formula even if the finger leaves the frame.
                expressionTouch = IsExpressionEnabled && expressionFrame.Contains((int)touch.Position.X, (int)touch.Position.Y);
                if (expressionTouch)
                {
                    ExpressionContainer.OnTouchDown(touch);
                }
                else
                {
                    ForEachCart2D(g => g.TouchDown(touch, ray));
                }
            }
            else if (touch.State == TouchLocationState.Moved)
            {
                // The delta is measured from the last seen position, so moves add up frame by
                // frame.
                var delta = touch.Position - lastTouch;
                lastTouch = touch.Position;
                if (expressionTouch)
                {
                    ExpressionContainer.OnTouchMove(touch);
                    return;
                }

                // In 2D the pan uses the visible height at distance 20, which is 40·tan(π/8) ≈
                // 16.6 units, divided by the viewport height. That gives about 0.017 units per
                // pixel on 960 px, with y negated because screen y grows downward.
                if (isDarkMode)
                {
                    // A 100 px horizontal drag turns the graph by 0.5 rad. A 100 px vertical drag
                    // changes the tilt by 50 hundredths, within a clamp of ±150 (±1.5 rad).
                    CurrentRotationX += delta.X * 0.005f;
                    CurrentRotationY = MathHelper.Clamp(CurrentRotationY - delta.Y * 0.5f, -150f, 150f);
                }
                else
                {
                    // Pixels to view units at the camera's distance of 20.
                    Offset += new Vector2(delta.X, -delta.Y) * 40 * (float)Math.Tan(MathHelper.PiOver4 / 2) / GraphicsDevice.Viewport.Height;
                }
                // Cart2D graphs get the move in both modes, after the turn or pan.
                ForEachCart2D(g => g.TouchMove(touch, ray));
            }
            else if (touch.State == TouchLocationState.Released)
            {
                if (expressionTouch)
                {
                    ExpressionContainer.OnTouchUp(touch);
                }
                else
                {
                    ForEachCart2D(g => g.TouchUp(touch, ray));
                }
                // Reset so the next press decides again.
                expressionTouch = false;
            }
        }

        /// <summary>
        /// Unprojects the touch at depth 0 (the near plane) and at depth 1 (the far plane) with the
        /// last drawn matrices. The ray starts on the near plane and points into the scene.
        /// </summary>
        private Ray GetRay(Vector2 position)
        {
            var viewport = GraphicsDevice.Viewport;
            var near = viewport.Unproject(new Vector3(position, 0), currentPerspective, currentView, currentWorld);
            var far = viewport.Unproject(new Vector3(position, 1), currentPerspective, currentView, currentWorld);
            return new Ray(near, Vector3.Normalize(far - near));
        }

        /// <summary>
        /// Only Cart2D graphs take touches. Every other kind ignores the finger.
        /// </summary>
        private void ForEachCart2D(Action<Cart2DGraph> action)
        {
            foreach (var graph in graphs)
            {
                if (graph is Cart2DGraph cart2D)
                {
                    action(cart2D);
                }
            }
        }

        private void SetFunction(int index, Function value)
        {
            // Captures the first non-game thread that has a SynchronizationContext. Later callers
            // never replace it.
            if (gameThread != Thread.CurrentThread && SynchronizationContext.Current != null && uiContext == null)
            {
                // The UI thread is known from now on: it gets the legend made before.
                uiContext = SynchronizationContext.Current;
                PostLegend();
            }

            functions[index] = value;
            // Settings keep the last non-empty set, so clearing all three slots leaves the saved
            // f, g and h as they were.
            if (functions[0] != null || functions[1] != null || functions[2] != null)
            {
                Settings.Current.LastFunctionF = functions[0];
                Settings.Current.LastFunctionG = functions[1];
                Settings.Current.LastFunctionH = functions[2];
            }

            // ModeChanged fires on the caller's thread, before the slot's graph is rebuilt.
            bool dark = GetIsDarkMode();
            if (dark != isDarkMode)
            {
                isDarkMode = dark;
                ModeChanged?.Invoke(this, EventArgs.Empty);
            }

            // Only this slot is rebuilt. From another thread the rebuild is posted. Before
            // Initialize it is dropped, and LoadContent builds the slot instead.
            Invoke(() => SetGraph(index));
        }

        private bool GetIsDarkMode()
        {
            // Only the first non-null function decides. With all slots empty the mode is 2D.
            return (functions[0] ?? functions[1] ?? functions[2])?.NeedsDarkMode ?? false;
        }

        /// <summary>
        /// Replaces the graph of slot index by one of the slot's current function (game thread).
        /// </summary>
        private void SetGraph(int index)
        {
            var function = functions[index];
            // Returns early when the slot already shows this function, or when the slot and its
            // last function are both empty. RebuildGraphs clears graphFunctions to get past this
            // check.
            if (graphFunctions[index] == function && (graphs[index] != null || function == null))
            {
                return;
            }

            var old = graphs[index];
            if (old != null)
            {
                // Unsubscribed before disposal, so a late IsLoaded change from the old graph
                // cannot trigger the legend.
                old.PropertyChanged -= OnGraphPropertyChanged;
                switch (old)
                {
                    case Cart3DGraph g: g.Dispose(); break;
                    case Param3DGraph g: g.Dispose(); break;
                    case SphereGraph g: g.Dispose(); break;
                    default: old.Dispose(); break;
                }
            }

            graphFunctions[index] = function;
            // Cleared before building, so an emptied slot reads null in UpdateLegend and
            // DrawScene.
            graphs[index] = null;
            if (function == null)
            {
                // No IsLoaded event will come for an emptied slot, so the legend is refreshed here
                // in case the other graphs are all loaded.
                UpdateLegend();
                return;
            }

            var graph = CreateGraph(function, index);
            var settings = Settings.Current;
            // A function's own contour choice wins. A null choice falls back to the global switch.
            bool contour = function.ContourEnabled ?? IsContourEnabled;
            if (graph is Cart2DGraph cart2D)
            {
                cart2D.IntersectionEnabled = settings.IntersectionsEnabled;
            }
            else if (graph is Param3DGraph param3D)
            {
                param3D.IsContourEnabled = contour;
                param3D.ColoredWire = GetColoredWire(index);
            }
            else if (graph is SphereGraph sphere)
            {
                sphere.IsContourEnabled = contour;
                sphere.ColoredWire = GetColoredWire(index);
            }
            SetAlphas(graph, index);
            // The function and the graph both get the current t before Initialize, so the first
            // build uses it.
            function.SetTime(GetTime());
            graph.Time = GetTime();

            // Subscribing and storing before Initialize means an IsLoaded change during the build
            // reaches OnGraphPropertyChanged, and UpdateLegend waits for this graph.
            graph.PropertyChanged += OnGraphPropertyChanged;
            graphs[index] = graph;
            graph.Initialize();

            // Cart3D and Sphere start building in Initialize; a change of IsComplexEnabled (read
            // by Cart2D only) rebuilds by itself.
            if (graph is Cart2DGraph && graph.IsComplexEnabled != settings.Complex)
            {
                graph.IsComplexEnabled = settings.Complex;
            }
            else if (!(graph is Cart3DGraph || graph is SphereGraph))
            {
                // A Cart2D graph whose complex flag already matches Settings also ends up here and
                // builds through CreateAsync.
                graph.CreateAsync();
            }
        }

        private BaseGraph CreateGraph(Function f, int index)
        {
            // Each FunctionType maps to its graph class with the slot's colours. An unknown kind
            // throws NotSupportedException carrying the kind's name.
            var m = f.AngleMeasurement;
            switch (f.FnType)
            {
                case FunctionType.FuncFX:
                    return new Cart2DGraph(this, f.GetZExpression(), m) { Color = LineColors[index] };
                case FunctionType.FuncFXY:
                    return new Cart3DGraph(this, f.GetZExpression(), m, LowColors[index], HighColors[index],
                        f.ContourEnabled ?? IsContourEnabled, f.WireColorEnabled ?? Settings.Current.WireColorEnabled);
                case FunctionType.Polar:
                    var polar = new PolarGraph(this, f.GetZExpression(), m) { Color = LineColors[index] };
                    // This range is used only when the function sets no θ range of its own.
                    polar.Ranges["θ"] = f.RangeTheta ?? new Range(0, 2, FunctionType.Polar);
                    return polar;
                case FunctionType.Sphere:
                    var sphere = new SphereGraph(this, f.GetZExpression(), m, LowColors[index], HighColors[index]);
                    sphere.Ranges["θ"] = f.RangeTheta ?? new Range(0, 2, FunctionType.Sphere);
                    sphere.Ranges["φ"] = f.RangePhi ?? new Range(0, 2, FunctionType.Sphere);
                    return sphere;
                case FunctionType.Param2D:
                    return new Param2DGraph(this, f.GetXExpression(), f.GetYExpression(), m) { Color = LineColors[index] };
                case FunctionType.FuncUV:
                    return new Param3DGraph(this, f.GetXExpression(), f.GetYExpression(), f.GetZExpression(), m, LowColors[index], HighColors[index]);
                case FunctionType.Vector2D:
                    // Range gives the vector kinds their few steps (one arrow a unit here).
                    var vector2D = new Vector2DGraph(this, f.GetXExpression(), f.GetYExpression(), m);
                    // Vector2D gets new ranges of its own kind that copy the current X and Y
                    // extents.
                    vector2D.Ranges["x"] = new Range(RangeX.From, RangeX.To, FunctionType.Vector2D, Axis.X);
                    vector2D.Ranges["y"] = new Range(RangeY.From, RangeY.To, FunctionType.Vector2D, Axis.Y);
                    return vector2D;
                case FunctionType.Vector3D:
                    return new Vector3DGraph(this, f.GetXExpression(), f.GetYExpression(), f.GetZExpression(), m) { Color = LineColors[index] };
                case FunctionType.Implicit2D:
                    return new Implicit2DGraph(this, f.GetZExpression(), m, LineColors[index]);
                case FunctionType.Implicit3D:
                    // The function's ZFunction text is preferred, falling back to the Z
                    // expression's string form.
                    var implicit3D = new Implicit3DGraph(this, f.ZFunction ?? f.GetZExpression().ToString(), m);
                    // These are the game's current ranges at build time. A later change of X, Y or
                    // Z reaches the graph only through a rebuild, which Update and RangeZ request.
                    implicit3D.Ranges["x"] = RangeX;
                    implicit3D.Ranges["y"] = RangeY;
                    implicit3D.Ranges["z"] = RangeZ;
                    return implicit3D;
                case FunctionType.Contour2D:
                    // Contour2D ignores the slot colours and uses its own fixed colour list.
                    return new Contour2DGraph(this, f.GetZExpression(), m, null, 10, new[] { Color.Blue, Color.Green, Color.Yellow, Color.Red });
                default:
                    throw new NotSupportedException(f.FnType.ToString());
            }
        }

        private bool GetColoredWire(int index)
        {
            var settings = Settings.Current;
            // Slot 0 reads the setting for f, slot 1 the one for g, and any other index the one
            // for h.
            return index == 0 ? settings.ColoredWireF : index == 1 ? settings.ColoredWireG : settings.ColoredWireH;
        }

        private void SetAlphas(BaseGraph graph, int index)
        {
            // The same slot mapping as GetColoredWire: 0 is f, 1 is g and anything else is h.
            graph.WireAlpha = index == 0 ? WireAlphaF : index == 1 ? WireAlphaG : WireAlphaH;
            graph.SurfaceAlpha = index == 0 ? SolidAlphaF : index == 1 ? SolidAlphaG : SolidAlphaH;
        }

        /// <summary>
        /// Gives the graphs the alphas and the contour switch (game thread).
        /// </summary>
        private void UpdateGraphs()
        {
            // Only the three 3D surface kinds take the contour switch here, and they take the
            // global value. The other kinds get only the alphas.
            Invoke(() =>
            {
                for (int i = 0; i < graphs.Length; i++)
                {
                    if (graphs[i] == null)
                    {
                        continue;
                    }
                    SetAlphas(graphs[i], i);
                    switch (graphs[i])
                    {
                        case Cart3DGraph g: g.IsContourEnabled = IsContourEnabled; break;
                        case Param3DGraph g: g.IsContourEnabled = IsContourEnabled; break;
                        case SphereGraph g: g.IsContourEnabled = IsContourEnabled; break;
                    }
                }
            });
        }

        /// <summary>
        /// Builds every graph again from its function, with the current ranges.
        /// </summary>
        private void RebuildGraphs()
        {
            // Clearing graphFunctions first gets past SetGraph's early return, so each non-null
            // slot is disposed and recreated while empty slots stay empty.
            Invoke(() =>
            {
                for (int i = 0; i < graphs.Length; i++)
                {
                    graphFunctions[i] = null;
                    SetGraph(i);
                }
            });
        }

        private void ApplyRanges(int x, int y, int z)
        {
            // The ranges are symmetric about 0, so x = 10 gives -10 to 10. A z of 0 or less is
            // still recorded in appliedZ but leaves rangeZ unchanged.
            appliedX = x;
            appliedY = y;
            appliedZ = z;
            rangeX = new Range(-x, x, FunctionType.FuncFXY, Axis.X);
            rangeY = new Range(-y, y, FunctionType.FuncFXY, Axis.Y);
            if (z > 0)
            {
                rangeZ = new Range(-z, z, FunctionType.FuncFXY, Axis.Z);
            }
        }

        private void SetTimeVar(float value)
        {
            // Out-of-range input is clamped, so 1.3 becomes 1 and -0.2 becomes 0. t is then
            // applied on the game thread.
            currentTimeVar = MathHelper.Clamp(value, 0f, 1f);
            Invoke(ApplyTime);
        }

        private double GetTime()
        {
            var settings = Settings.Current;
            // A linear map: with MinTimeVar -5, MaxTimeVar 5 and the slider at 0.25, t = -5 +
            // 0.25·10 = -2.5.
            return settings.MinTimeVar + currentTimeVar * (settings.MaxTimeVar - settings.MinTimeVar);
        }

        /// <summary>
        /// Gives the functions and graphs the current t (game thread).
        /// </summary>
        private void ApplyTime()
        {
            // Functions and graphs receive the same t. Empty slots are skipped.
            double t = GetTime();
            foreach (var function in functions)
            {
                function?.SetTime(t);
            }
            foreach (var graph in graphs)
            {
                if (graph != null)
                {
                    graph.Time = t;
                }
            }
        }

        private void OnGraphPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a graph becoming loaded counts. A change back to not loaded is ignored.
            if (e.PropertyName == nameof(BaseGraph.IsLoaded) && ((BaseGraph)sender).IsLoaded)
            {
                UpdateLegend();
            }
        }

        /// <summary>
        /// Gives the main view model a new legend once every current graph is loaded.
        /// </summary>
        private void UpdateLegend()
        {
            // Any graph still building makes this wait. The last graph to load triggers the
            // legend.
            foreach (var graph in graphs)
            {
                if (graph != null && !graph.IsLoaded)
                {
                    return;
                }
            }
            // Save clears every slot first; MainFragment can't show a legend with no graph.
            if (graphs[0] == null && graphs[1] == null && graphs[2] == null)
            {
                return;
            }

            legend = new Legend
            {
                GraphFLeft = GetGraphInfo(0),
                GraphGLeft = GetGraphInfo(1),
                GraphHLeft = GetGraphInfo(2)
            };
            PostLegend();
        }

        private void PostLegend()
        {
            // The legend is copied so the posted lambda shows this one even if a newer legend is
            // built before it runs.
            var value = legend;
            if (value != null)
            {
                RunOnUi(() => ViewModelLocator.SharedLocator.Main.Legend = value);
            }
        }

        private Legend.GraphInfo GetGraphInfo(int index)
        {
            var graph = graphs[index];
            if (graph == null)
            {
                return null;
            }
            // The kind comes from graphFunctions rather than functions, so it matches the graph
            // shown even while a newer function waits in functions.
            return new Legend.GraphInfo
            {
                FnType = graphFunctions[index].FnType,
                MinValue = graph.MinValue,
                MaxValue = graph.MaxValue,
                Ranges = graph.Ranges
            };
        }

        /// <summary>
        /// Runs action on the game thread: at once when called there, posted otherwise. Before
        /// the content is loaded there is nothing to do, as LoadContent builds every graph.
        /// </summary>
        private void Invoke(Action action)
        {
            if (gameThread == null)
            {
                return;
            }
            if (gameThread == Thread.CurrentThread)
            {
                action();
            }
            else
            {
                // Posted work runs at the start of the next Update, in the order it was posted.
                context.Post(_ => action(), null);
            }
        }

        /// <summary>
        /// Runs action on the UI thread (the one that last set a function); before one is known
        /// the view models are left alone.
        /// </summary>
        private void RunOnUi(Action action)
        {
            // The action is posted, never sent, so the game thread never waits on the UI thread.
            uiContext?.Post(_ => action(), null);
        }

        /// <summary>
        /// A blank glyph (the art is missing): a quad about one glyph advance (110 units) wide.
        /// </summary>
        private Model CreateGlyph()
        {
            // The quad faces +Z, towards the camera placed in DrawScene.
            var normal = Vector3.Backward;
            // The quad is 80 by 100 units, with texture coordinates running from 0 to 1 across it.
            var vertices = new[]
            {
                new VertexPositionNormalTexture(new Vector3(0, 0, 0), normal, Vector2.Zero),
                new VertexPositionNormalTexture(new Vector3(80, 0, 0), normal, Vector2.UnitX),
                new VertexPositionNormalTexture(new Vector3(0, 100, 0), normal, Vector2.UnitY),
                new VertexPositionNormalTexture(new Vector3(80, 100, 0), normal, Vector2.One)
            };
            var vertexBuffer = new VertexBuffer(GraphicsDevice, typeof(VertexPositionNormalTexture), 4, BufferUsage.WriteOnly);
            vertexBuffer.SetData(vertices);
            var indexBuffer = new IndexBuffer(GraphicsDevice, IndexElementSize.SixteenBits, 6, BufferUsage.WriteOnly);
            // Two triangles, 0-2-1 and 1-2-3, share the diagonal from vertex 1 to vertex 2.
            indexBuffer.SetData(new short[] { 0, 2, 1, 1, 2, 3 });

            var part = new ModelMeshPart { VertexBuffer = vertexBuffer, IndexBuffer = indexBuffer, NumVertices = 4, PrimitiveCount = 2 };
            var mesh = new ModelMesh(GraphicsDevice, new List<ModelMeshPart> { part });
            part.Effect = new BasicEffect(GraphicsDevice);
            var bone = new ModelBone { Name = "root", Transform = Matrix.Identity };
            bone.AddMesh(mesh);
            // The bone and the mesh point at each other. The single bone, with an identity
            // transform, is also the model's root.
            mesh.ParentBone = bone;
            return new Model(GraphicsDevice, new List<ModelBone> { bone }, new List<ModelMesh> { mesh }) { Root = bone };
        }

        /// <summary>
        /// The game thread's SynchronizationContext: Post queues, Pump runs the queue.
        /// </summary>
        private sealed class GameContext : SynchronizationContext
        {
            /// <summary>
            /// Callbacks and their state. The queue is locked on itself because any thread may Post
            /// while the game thread pumps.
            /// </summary>
            private readonly Queue<(SendOrPostCallback, object)> queue = new Queue<(SendOrPostCallback, object)>();

            /// <summary>
            /// Copies are the same instance, so code that captures and copies the context still
            /// posts into this queue.
            /// </summary>
            public override SynchronizationContext CreateCopy() => this;

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (queue)
                {
                    queue.Enqueue((d, state));
                }
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                // On the game thread, where this context is Current, Send runs inline, because
                // waiting there for Pump would never end.
                if (Current == this)
                {
                    d(state);
                    return;
                }

                // Other threads post a wrapper that captures any exception, then block until the
                // game thread's next Pump runs it. The exception is rethrown here with its
                // original stack.
                Exception error = null;
                using (var done = new ManualResetEventSlim())
                {
                    Post(_ =>
                    {
                        try { d(state); }
                        catch (Exception e) { error = e; }
                        finally { done.Set(); }
                    }, null);
                    // Waits until Pump has run the wrapper. There is no timeout.
                    done.Wait();
                }
                if (error != null)
                {
                    ExceptionDispatchInfo.Capture(error).Throw();
                }
            }

            public void Pump()
            {
                // One item is dequeued under the lock and run outside it, so callbacks may post
                // more work. Items posted during pumping run in this same pass, because the loop
                // stops only when the queue is empty.
                while (true)
                {
                    (SendOrPostCallback d, object state) item;
                    lock (queue)
                    {
                        if (queue.Count == 0)
                        {
                            return;
                        }
                        item = queue.Dequeue();
                    }
                    item.d(item.state);
                }
            }
        }
    }
}
