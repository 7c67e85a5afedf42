/*
 * Builds and draws the framed, banded box around a 3D plot, and draws the axis captions and
 * numeric tick labels for both that 3D view and a flat 2D view. Grid3D keeps a list of Plane
 * pieces that CreateGrid rebuilds from scratch. It does this first in Initialize and again
 * whenever IsCube changes the box's half-height between 5 and 10. Both Draw methods read the
 * rotation, caption alpha, axis ranges and a glyph-model table from Graph3DGame.Current on every
 * call. Each draws its grid geometry first, then sets blend and depth states before drawing text.
 * Labels are drawn one character at a time, each character a separate model looked up by that
 * character.
 */
#region Using Directives

using System.Collections.Generic;

using GalaSoft.MvvmLight;

using Graph3D.Components;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using System;
using System.Globalization;
using Plane = Graph3D.Components.Plane;

#endregion

namespace Graph3D
{
    public class Grid3D : DrawableGameComponent
    {
        /// <summary>
        /// Backing field for IsCube; the setter compares against it so the grid is rebuilt only
        /// when the value actually changes.
        /// </summary>
        private bool isCube;
        /// <summary>
        /// White as a vector, passed as the tint of every caption and label glyph in the 3D view.
        /// </summary>
        private Vector3 captionColor = Color.White.ToVector3();

        public Grid3D(Game game)
            : base(game)
        {
            // Created empty here so that CreateGrid, which iterates this list, works even if
            // IsCube is set before Initialize runs.
            Components = new List<Plane>();
        }

        public bool AutoRange { get; set; }

        public int UpperValue { get; set; }

        public int LowerValue { get; set; }

        public bool IsCube
        {
            get
            {
                return isCube;
            }
            set
            {
                if (isCube != value)
                {
                    isCube = value;
                    // True rebuilds with half-height 5, so the box spans -5..5 in every direction;
                    // false rebuilds with 10, so it spans -10..10 vertically. Initialize makes the
                    // same choice.
                    CreateGrid(isCube ? 5 : 10);
                }
            }
        }

        /// <summary>
        /// Every plane that makes up the box. CreateGrid owns them and disposes the old set before
        /// building a new one; Draw renders them in list order.
        /// </summary>
        public List<Plane> Components { get; private set; }

        public override void Initialize()
        {
            base.Initialize();
            CreateGrid(IsCube ? 5 : 10);
        }

        /// <summary>
        /// Rebuilds the box for a vertical half-height of size, with the horizontal extent fixed at
        /// -5..5 on X and Z. For size 5 it makes 12 frame strips, 40 wall bands and 4 corner posts,
        /// 56 planes in all; for size 10 it makes 12 + 80 + 4 = 96. The frame loop steps by size,
        /// so size must be positive for it to end.
        /// </summary>
        public void CreateGrid(int size)
        {
            float lineWidth;
            float lineLength;

            Color lineColor;
            Color evenColor;
            Color oddColor;
            bool useOdd;

            // Old planes are disposed before the list is cleared, so a rebuild does not drop
            // planes that were never disposed.
            foreach (var item in Components)
            {
                item.Dispose();
            }

            Components.Clear();

            lineWidth = 0.04f;
            lineLength = 11;

            // Translucent white (alpha 0.3), shared by the frame strips and the corner posts.
            lineColor = new Color(1.0f, 1.0f, 1.0f, 0.3f);

            // Frame rings at the bottom, middle and top of the box: y takes -size, 0 and size. The
            // inner loops walk x from -5 to 5, but only the two end values add a plane. Each
            // height gets strips along X at z = -5 and z = 5, then strips along Z at x = -5 and x
            // = 5, each 0.04 tall and centred on y.
            for (int y = -size; y <= size; y += size)
            {
                for (int x = -5; x <= 5; x++)
                {
                    if (x == -5 || x == 5)
                    {
                        // Set on the first pass (x = -5), so every strip, including those in the
                        // second inner loop, is 10 long and spans -5..5.
                        lineLength = 10;

                        Components.Add(
                            new Plane(
                                Game,
                                new Vector3(-lineLength / 2, lineWidth / 2 + y, x),
                                new Vector3(lineLength / 2, lineWidth / 2 + y, x),
                                new Vector3(-lineLength / 2, -lineWidth / 2 + y, x),
                                new Vector3(lineLength / 2, -lineWidth / 2 + y, x),
                                lineColor));
                    }
                }

                for (int x = -5; x <= 5; x++)
                {
                    if (x == -5 || x == 5)
                    {
                        Components.Add(
                            new Plane(
                                Game,
                                new Vector3(x, lineWidth / 2 + y, -lineLength / 2),
                                new Vector3(x, lineWidth / 2 + y, lineLength / 2),
                                new Vector3(x, -lineWidth / 2 + y, -lineLength / 2),
                                new Vector3(x, -lineWidth / 2 + y, lineLength / 2),
                                lineColor));
                    }
                }
            }

            // useOdd flips after each band so the wall colours alternate up the box. The first
            // band, with useOdd false, gets oddColor, the lighter 60 grey.
            useOdd = false;

            // Dark greys at alpha 120 of 255, about 47% opaque; the two differ only in shade.
            evenColor = new Color(40, 40, 40, 120);
            oddColor = new Color(60, 60, 60, 120);

            // One band per unit of height: y runs from -size to size - 1, so size 5 gives 10
            // bands. Each band covers y + 0.02 to y + 0.98, leaving a 0.04 gap at each
            // whole-number height, the same thickness as a frame strip. Each band has four wall
            // pieces, at z = -5, z = 5, x = -5 and x = 5.
            for (int y = -size; y < size; y++)
            {
                for (int x = -5; x <= 5; x++)
                {
                    if (x == -5 || x == 5)
                    {
                        lineLength = 10;

                        // Only the bands switch on AlphaBlending. Reference is set to a point on
                        // the wall at the band's lower height: (0, y, z) for the Z walls here, (x,
                        // y, 0) for the X walls below.
                        Components.Add(
                            new Plane(
                                Game,
                                new Vector3(-lineLength / 2, lineWidth / 2 + y, x),
                                new Vector3(lineLength / 2, lineWidth / 2 + y, x),
                                new Vector3(-lineLength / 2, -lineWidth / 2 + y + 1, x),
                                new Vector3(lineLength / 2, -lineWidth / 2 + y + 1, x),
                                useOdd ? evenColor : oddColor)
                            { AlphaBlending = true, Reference = new Vector3(0.0f, y, x) });
                    }
                }

                for (int x = -5; x <= 5; x++)
                {
                    if (x == -5 || x == 5)
                    {
                        Components.Add(
                            new Plane(
                                Game,
                                new Vector3(x, lineWidth / 2 + y, -lineLength / 2),
                                new Vector3(x, lineWidth / 2 + y, lineLength / 2),
                                new Vector3(x, -lineWidth / 2 + y + 1, -lineLength / 2),
                                new Vector3(x, -lineWidth / 2 + y + 1, lineLength / 2),
                                useOdd ? evenColor : oddColor)
                            { AlphaBlending = true, Reference = new Vector3(x, y, 0.0f) });
                    }
                }

                useOdd = !useOdd;
            }

            // Four vertical posts at the box corners (x = ±5, z = ±5), each 0.04 wide along X and
            // spanning the full height from -size to size. -lineLength / 2 is -5, and the + 10
            // below moves a post to x = 5.
            lineWidth = 0.04f;
            lineLength = 10;

            Components.Add(new Plane(Game,
                new Vector3(-lineLength / 2 - lineWidth / 2, size, -5),
                new Vector3(-lineLength / 2 + lineWidth / 2, size, -5),
                new Vector3(-lineLength / 2 - lineWidth / 2, -size, -5),
                new Vector3(-lineLength / 2 + lineWidth / 2, -size, -5),
                lineColor));

            Components.Add(new Plane(Game,
                new Vector3(-lineLength / 2 - lineWidth / 2, size, 5),
                new Vector3(-lineLength / 2 + lineWidth / 2, size, 5),
                new Vector3(-lineLength / 2 - lineWidth / 2, -size, 5),
                new Vector3(-lineLength / 2 + lineWidth / 2, -size, 5),
                lineColor));

            Components.Add(new Plane(Game,
                new Vector3(-lineLength / 2 - lineWidth / 2 + 10, size, -5),
                new Vector3(-lineLength / 2 + lineWidth / 2 + 10, size, -5),
                new Vector3(-lineLength / 2 - lineWidth / 2 + 10, -size, -5),
                new Vector3(-lineLength / 2 + lineWidth / 2 + 10, -size, -5),
                lineColor));

            Components.Add(new Plane(Game,
                new Vector3(-lineLength / 2 - lineWidth / 2 + 10, size, 5),
                new Vector3(-lineLength / 2 + lineWidth / 2 + 10, size, 5),
                new Vector3(-lineLength / 2 - lineWidth / 2 + 10, -size, 5),
                new Vector3(-lineLength / 2 + lineWidth / 2 + 10, -size, 5),
                lineColor));

            // Planes are initialized once per rebuild, after all of them exist; a plane added to
            // Components elsewhere would need its own Initialize call.
            foreach (var item in Components)
            {
                item.Initialize();
            }
        }

        /// <summary>
        /// Draws the box planes with the given matrices, then each axis twice, on opposite sides. Y
        /// labels run along the scene's Z direction at x = ±5.8, X labels run along the scene's X
        /// direction at z = ±5.8, and Z labels climb the scene's vertical axis at two opposite
        /// corners.
        /// </summary>
        public void Draw(GameTime gameTime, Matrix world, Matrix view, Matrix projection)
        {
            // The half-height of the box in units, 5 or 10.
            // It sets the range of the vertical-axis label loops.
            var halfHeight = this.IsCube ? 5 : 10;

            // Read once per call from the running game; the three ranges are the numeric spans
            // that each axis's labels map onto.
            var currentRotationY = Graph3DGame.Current.CurrentRotationY;
            var currentRotationX = Graph3DGame.Current.CurrentRotationX;

            var captionAlpha = Graph3DGame.Current.CaptionAlpha;

            var rangeX = Graph3DGame.Current.RangeX;
            var rangeY = Graph3DGame.Current.RangeY;
            var rangeZ = Graph3DGame.Current.RangeZ;

            var models = Graph3DGame.Current.Models;

            // Box planes draw first, each with a final argument of 1; the device states set below
            // apply to the text that follows.
            foreach (var item in Components)
            {
                item.Draw(gameTime, world, view, projection, 1f);
            }

            // CullNone keeps glyphs visible from either side as the view rotates, and AlphaBlend
            // lets captionAlpha fade them.
            GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            GraphicsDevice.BlendState = BlendState.AlphaBlend;
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;

            // Glyph transforms apply left to right: rotation about X by CurrentRotationY / 100,
            // rotation about Y by CurrentRotationX, then world, a uniform 0.004 scale and
            // placement at x = 7. Every caption and label below uses the same rotation pair.
            models['Y'].Draw(
                Matrix.CreateRotationX(currentRotationY / 100) * Matrix.CreateRotationY(currentRotationX) *
                world *
                Matrix.CreateScale(0.004f) *
                Matrix.CreateTranslation(7.0f, 0.0f, 0.0f),
                view,
                projection,
                captionColor,
                captionAlpha);

            // Holds the last label actually drawn on the current side; it drives both duplicate
            // skipping and width thinning, and is reset to null before each side.
            string lastLabel = null;

            // Eleven ticks at integer positions -5..5 along Z. MapRange receives the source bounds
            // as 5, -5, the reverse of the X labels' -5, 5.
            for (int c = -5; c <= 5; c++)
            {
                var mappedValue = Helper.MapRange(c, 5, -5, (float)rangeY.From, (float)rangeY.To);

                // Ticks whose mapped value is NaN or infinite are skipped without touching
                // lastLabel.
                if (float.IsNaN(mappedValue) || float.IsInfinity(mappedValue))
                {
                    continue;
                }

                // Width thinning: after a label longer than two characters, not counting minus
                // signs, the next tick is skipped and lastLabel is cleared, so the tick after that
                // draws. Example: "-150" strips to "150", three characters, so the following tick
                // stays blank; "-15" strips to "15", and the next tick draws normally.
                if (lastLabel != null && lastLabel.Replace("-", "").Length > 2)
                {
                    lastLabel = null;
                    continue;
                }

                // One decimal place when the range's upper bound is below 5, whole numbers
                // otherwise. Example: 2.46 rounds to 2.5 and prints "2.5" under "0.0"; 12.34
                // rounds to 12.3 and prints "12" under "0". The invariant culture keeps the labels
                // to digits, '-' and '.', which are the keys looked up in models.
                var s = rangeY.To < 5 ? "0.0" : "0";
                var lbl = Math.Round(mappedValue, 1).ToString(s, CultureInfo.InvariantCulture);

                // Adjacent ticks that round to the same text are drawn once. lastLabel stays
                // unchanged, so a whole run of equal values is skipped.
                if (lbl == lastLabel)
                {
                    continue;
                }

                // Negative values start one glyph step to the left, so the minus sign hangs left
                // of the tick and the first digit sits where a positive value's first digit would.
                var p = mappedValue < 0.0f ? -110 : 0;

                foreach (var item in lbl)
                {
                    // p is an offset in glyph-model units applied before the 0.0025 scale. With a
                    // world matrix that does not scale, each 110 step is 110 × 0.0025 = 0.275
                    // units between characters.
                    models[item].Draw(
                        Matrix.CreateTranslation(p, 0, 0) *
                        Matrix.CreateRotationX(currentRotationY / 100) * Matrix.CreateRotationY(currentRotationX) * 
                        world *
                        Matrix.CreateScale(0.0025f) *
                        Matrix.CreateTranslation(5.8f, 0.0f, c),
                        view,
                        projection,
                        captionColor,
                        captionAlpha);

                    p += 110;
                }

                lastLabel = lbl;
            }

            // The same Y caption and labels on the opposite side, at x = -7 and x = -5.8. The loop
            // matches the one above except for placement.
            models['Y'].Draw(
                Matrix.CreateRotationX(currentRotationY / 100) * Matrix.CreateRotationY(currentRotationX) *
                world *
                Matrix.CreateScale(0.004f) *
                Matrix.CreateTranslation(-7.0f, 0.0f, 0.0f),
                view,
                projection,
                captionColor,
                captionAlpha);

            lastLabel = null;

            for (int c = -5; c <= 5; c++)
            {
                var mappedValue = Helper.MapRange(c, 5, -5, (float)rangeY.From, (float)rangeY.To);

                if (float.IsNaN(mappedValue) || float.IsInfinity(mappedValue))
                {
                    continue;
                }

                if (lastLabel != null && lastLabel.Replace("-", "").Length > 2)
                {
                    lastLabel = null;
                    continue;
                }

                var s = rangeY.To < 5 ? "0.0" : "0";
                var lbl = Math.Round(mappedValue, 1).ToString(s, CultureInfo.InvariantCulture);

                if (lbl == lastLabel)
                {
                    continue;
                }

                var p = mappedValue < 0.0f ? -110 : 0;

                foreach (var item in lbl)
                {
                    models[item].Draw(
                        Matrix.CreateTranslation(p, 0, 0) *
                        Matrix.CreateRotationX(currentRotationY / 100) * Matrix.CreateRotationY(currentRotationX) *
                        world *
                        Matrix.CreateScale(0.0025f) *
                        Matrix.CreateTranslation(-5.8f, 0.0f, c),
                        view,
                        projection,
                        captionColor,
                        captionAlpha);

                    p += 110;
                }

                lastLabel = lbl;
            }

            // X caption and labels on the z = 7 / 5.8 side. Here MapRange gets -5, 5 in ascending
            // order, and the tick index places the glyphs along X.
            models['X'].Draw(
                Matrix.CreateRotationX(currentRotationY / 100) * Matrix.CreateRotationY(currentRotationX) *
                world *
                Matrix.CreateScale(0.004f) *
                Matrix.CreateTranslation(0.0f, 0.0f, 7.0f),
                view,
                projection,
                captionColor,
                captionAlpha);

            lastLabel = null;

            for (int c = -5; c <= 5; c++)
            {
                var mappedValue = Helper.MapRange(c, -5, 5, (float)rangeX.From, (float)rangeX.To);

                if (float.IsNaN(mappedValue) || float.IsInfinity(mappedValue))
                {
                    continue;
                }

                if (lastLabel != null && lastLabel.Replace("-", "").Length > 2)
                {
                    lastLabel = null;
                    continue;
                }

                var s = rangeX.To < 5 ? "0.0" : "0";
                var lbl = Math.Round(mappedValue, 1).ToString(s, CultureInfo.InvariantCulture);

                if (lbl == lastLabel)
                {
                    continue;
                }

                var p = mappedValue < 0.0f ? -110 : 0;

                foreach (var item in lbl)
                {
                    models[item].Draw(
                        Matrix.CreateTranslation(p, 0, 0) *
                        Matrix.CreateRotationX(currentRotationY / 100) * Matrix.CreateRotationY(currentRotationX) *
                        world *
                        Matrix.CreateScale(0.0025f) *
                        Matrix.CreateTranslation(c, 0.0f, 5.8f),
                        view,
                        projection,
                        captionColor,
                        captionAlpha);

                    p += 110;
                }

                lastLabel = lbl;
            }

            // The opposite X side, at z = -7 and z = -5.8.
            models['X'].Draw(
                Matrix.CreateRotationX(currentRotationY / 100) * Matrix.CreateRotationY(currentRotationX) *
                world *
                Matrix.CreateScale(0.004f) *
                Matrix.CreateTranslation(0.0f, 0.0f, -7.0f),
                view,
                projection,
                captionColor,
                captionAlpha);

            lastLabel = null;

            for (int c = -5; c <= 5; c++)
            {
                var mappedValue = Helper.MapRange(c, -5, 5, (float)rangeX.From, (float)rangeX.To);

                if (float.IsNaN(mappedValue) || float.IsInfinity(mappedValue))
                {
                    continue;
                }

                if (lastLabel != null && lastLabel.Replace("-", "").Length > 2)
                {
                    lastLabel = null;
                    continue;
                }

                var s = rangeX.To < 5 ? "0.0" : "0";
                var lbl = Math.Round(mappedValue, 1).ToString(s, CultureInfo.InvariantCulture);

                if (lbl == lastLabel)
                {
                    continue;
                }

                var p = mappedValue < 0.0f ? -110 : 0;

                foreach (var item in lbl)
                {
                    models[item].Draw(
                        Matrix.CreateTranslation(p, 0, 0) *
                        Matrix.CreateRotationX(currentRotationY / 100) * Matrix.CreateRotationY(currentRotationX) *
                        world *
                        Matrix.CreateScale(0.0025f) *
                        Matrix.CreateTranslation(c, 0.0f, -5.8f),
                        view,
                        projection,
                        captionColor,
                        captionAlpha);

                    p += 110;
                }

                lastLabel = lbl;
            }

            // Z caption beside the corner at x = -8, z = -6; its labels stack vertically at x =
            // -6.8, one per unit of height.
            models['Z'].Draw(
                Matrix.CreateRotationX(currentRotationY / 100) * Matrix.CreateRotationY(currentRotationX) *
                world *
                Matrix.CreateScale(0.004f) *
                Matrix.CreateTranslation(-8.0f, 0.0f, -6.0f),
                view,
                projection,
                captionColor,
                captionAlpha);

            lastLabel = null;

            // The vertical labels cover -halfHeight..halfHeight, one per unit of box height, to match the
            // bands built in CreateGrid. There is no width thinning here.
            for (int c = -halfHeight; c <= halfHeight; c++)
            {
                // MapRange uses -halfHeight, halfHeight, so the label scale follows the box
                // height; with halfHeight 10 there are 21 ticks.
                var mappedValue = Helper.MapRange(c, -halfHeight, halfHeight, (float)rangeZ.From, (float)rangeZ.To);

                if (float.IsNaN(mappedValue) || float.IsInfinity(mappedValue))
                {
                    continue;
                }

                // The threshold here is 10 rather than 5: labels get one decimal when rangeZ.To is
                // below 10.
                var s = rangeZ.To < 10 ? "0.0" : "0";
                var lbl = Math.Round(mappedValue, 1).ToString(s, CultureInfo.InvariantCulture);

                if (lbl == lastLabel)
                {
                    continue;
                }

                var p = mappedValue < 0.0f ? -110 : 0;

                foreach (var item in lbl)
                {
                    models[item].Draw(
                        Matrix.CreateTranslation(p, 0, 0) *
                        Matrix.CreateRotationX(currentRotationY / 100) * Matrix.CreateRotationY(currentRotationX) *
                        world *
                        Matrix.CreateScale(0.0025f) *
                        Matrix.CreateTranslation(-6.8f, c, -6.0f),
                        view,
                        projection,
                        captionColor,
                        captionAlpha);

                    p += 110;
                }

                lastLabel = lbl;
            }

            // Mirror of the Z caption and labels at the opposite corner, x = 8 / 6.8 and z = 6.
            models['Z'].Draw(
                Matrix.CreateRotationX(currentRotationY / 100) * Matrix.CreateRotationY(currentRotationX) *
                world *
                Matrix.CreateScale(0.004f) *
                Matrix.CreateTranslation(8.0f, 0.0f, 6.0f),
                view,
                projection,
                captionColor,
                captionAlpha);

            lastLabel = null;

            for (int c = -halfHeight; c <= halfHeight; c++)
            {
                var mappedValue = Helper.MapRange(c, -halfHeight, halfHeight, (float)rangeZ.From, (float)rangeZ.To);

                if (float.IsNaN(mappedValue) || float.IsInfinity(mappedValue))
                {
                    continue;
                }

                var s = rangeZ.To < 10 ? "0.0" : "0";
                var lbl = Math.Round(mappedValue, 1).ToString(s, CultureInfo.InvariantCulture);

                if (lbl == lastLabel)
                {
                    continue;
                }

                var p = mappedValue < 0.0f ? -110 : 0;

                foreach (var item in lbl)
                {
                    models[item].Draw(
                        Matrix.CreateTranslation(p, 0, 0) *
                        Matrix.CreateRotationX(currentRotationY / 100) * Matrix.CreateRotationY(currentRotationX) *
                        world *
                        Matrix.CreateScale(0.0025f) *
                        Matrix.CreateTranslation(6.8f, c, 6.0f),
                        view,
                        projection,
                        captionColor,
                        captionAlpha);

                    p += 110;
                }

                lastLabel = lbl;
            }
        }
    }

    /// <summary>
    /// Draws a flat grid surface with X and Y captions and tick labels for 2D plots. As a plain
    /// GameComponent, it is not drawn by the framework: callers must invoke this Draw with explicit
    /// matrices, after Initialize has created the surface.
    /// </summary>
    public class Grid2D : GameComponent
    {
        private GridSurface2D gridSurface2D;
        /// <summary>
        /// Dark grey tint; captions use it as is, and labels use 80% of it, which is darker still.
        /// </summary>
        private readonly Vector3 captionColor = new Color(0.2f, 0.2f, 0.2f).ToVector3();

        public Grid2D(Game game)
            : base(game)
        {
            Scale = 1.0f;
            // The device is captured once here, so it must already exist when the component is
            // constructed.
            GraphicsDevice = game.GraphicsDevice;
        }

        public float Scale { get; set; }

        public GraphicsDevice GraphicsDevice { get; private set; }

        public override void Initialize()
        {
            base.Initialize();
            
            // The surface is created here rather than in the constructor; Draw before Initialize
            // would find gridSurface2D null.
            gridSurface2D = new GridSurface2D();
            gridSurface2D.Initialize();
        }

        public void Draw(GameTime gameTime, Matrix world, Matrix view, Matrix projection)
        {
            var currentRotationY = Graph3DGame.Current.CurrentRotationY;
            var currentRotationX = Graph3DGame.Current.CurrentRotationX;

            var captionAlpha = Graph3DGame.Current.CaptionAlpha;

            var rangeX = Graph3DGame.Current.RangeX;
            var rangeY = Graph3DGame.Current.RangeY;

            var models = Graph3DGame.Current.Models;

            // Surface first, then text with DepthStencilState.None, so labels are drawn on top
            // regardless of depth.
            gridSurface2D.Draw(gameTime, world, view, projection, 1f);

            GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            GraphicsDevice.BlendState = BlendState.AlphaBlend;
            GraphicsDevice.DepthStencilState = DepthStencilState.None;

            // X caption at (3, -0.75) in the plane, scaled by 0.0016; no camera rotation is
            // applied in 2D.
            models['X'].Draw(
                world *
                Matrix.CreateScale(0.0016f) *
                Matrix.CreateTranslation(3.0f, -0.75f, 0),
                view,
                projection,
                captionColor,
                captionAlpha);

            string lastLabel = null;

            // Twenty-one ticks at x = -10..10, while MapRange is given -5, 5 as the source bounds.
            for (int c = -10; c <= 10; c++)
            {
                var mappedValue = Helper.MapRange(c, -5, 5, (float)rangeX.From, (float)rangeX.To);

                if (float.IsNaN(mappedValue) || float.IsInfinity(mappedValue))
                {
                    continue;
                }

                // The same width thinning as the 3D labels; the Y labels below do not thin.
                if (lastLabel != null && lastLabel.Replace("-", "").Length > 2)
                {
                    lastLabel = null;
                    continue;
                }

                // This threshold uses <= 5, so a rangeX.To of exactly 5 still gets one decimal.
                var s = rangeX.To <= 5 ? "0.0" : "0";
                var lbl = Math.Round(mappedValue, 1).ToString(s, CultureInfo.InvariantCulture);

                if (lbl == lastLabel)
                {
                    continue;
                }

                var p = mappedValue < 0.0f ? -110 : 0;

                // The origin's label moves 200 glyph units right, which is 200 × 0.0015 = 0.3
                // units with a world matrix that does not scale.
                if (c == 0)
                {
                    p += 200;
                }

                foreach (var item in lbl)
                {
                    // Labels sit at y = -0.35, centred on their tick's x.
                    models[item].Draw(
                        Matrix.CreateTranslation(p, 0, 0) *
                        world *
                        Matrix.CreateScale(0.0015f) *
                        Matrix.CreateTranslation(c, -0.35f, 0),
                        view,
                        projection,
                        (captionColor * 0.8f),
                        captionAlpha);

                    p += 110;
                }

                lastLabel = lbl;
            }

            // Y caption near the top, at (-0.45, 5.3).
            models['Y'].Draw(
                world *
                Matrix.CreateScale(0.0016f) *
                Matrix.CreateTranslation(-0.45f, 5.3f, 0),
                view,
                projection,
                captionColor,
                captionAlpha);

            lastLabel = null;

            for (int c = -10; c <= 10; c++)
            {
                // The origin tick is skipped on this axis, so the zero label comes from the X axis
                // alone.
                if (c == 0)
                {
                    continue;
                }

                var mappedValue = Helper.MapRange(c, -5, 5, (float)rangeY.From, (float)rangeY.To);

                if (float.IsNaN(mappedValue) || float.IsInfinity(mappedValue))
                {
                    continue;
                }
                
                var s = rangeY.To <= 5 ? "0.0" : "0";
                var lbl = Math.Round(mappedValue, 1).ToString(s, CultureInfo.InvariantCulture);

                if (lbl == lastLabel)
                {
                    continue;
                }

                var p = mappedValue < 0.0f ? -110 : 0;

                foreach (var item in lbl)
                {
                    // Labels sit at x = 0.3, lowered 0.1 from their tick height.
                    models[item].Draw(
                        Matrix.CreateTranslation(p, 0, 0) *
                        world *
                        Matrix.CreateScale(0.0015f) *
                        Matrix.CreateTranslation(0.3f, c - 0.1f, 0),
                        view,
                        projection,
                        (captionColor * 0.8f),
                        captionAlpha);

                    p += 110;
                }

                lastLabel = lbl;
            }
        }
    }
}
