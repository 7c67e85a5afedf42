/*
 * Drives the one running game shared through AppFixture. Each test changes what the game shows
 * (the current function, the time t, the contour switch, the rotation) and then polls the main
 * screen's Legend until a new one for the expected function type appears, because graphs are built
 * while the test thread waits. Show and WaitForLegend give that handshake; Photo and CountAround
 * turn a saved photo into pixel counts, some around the screen position of a point of the graph;
 * MouseFinger replays touch frames for the gesture test. Changes that must run on the game thread
 * go through GameThreadContext.Send, and several tests restore the panel, rotation or contour
 * switch they changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AndroidHost;
using Graph3D.ViewModels;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using xFunc.Maths.Expressions;
using Xunit;

namespace Graph3D.Tests
{
    /// <summary>
    /// Being in the "App" collection, the class shares one AppFixture with the other classes there,
    /// and xUnit runs that collection's tests one at a time, which these tests need because they
    /// all change the same game.
    /// </summary>
    [Collection("App")]
    public class GameTests
    {
        private const AngleMeasurement Rad = AngleMeasurement.Radian;
        private readonly AppFixture fixture;

        public GameTests(AppFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Adds every FunctionType value, so the theory below runs once per enum member, including
        /// any member that Create handles in its default branch.
        /// </summary>
        public static TheoryData<FunctionType> FunctionTypes()
        {
            var data = new TheoryData<FunctionType>();
            foreach (FunctionType type in Enum.GetValues(typeof(FunctionType)))
            {
                data.Add(type);
            }
            return data;
        }

        /// <summary>
        /// The type comes from FnType or from the constructor or factory used. Because
        /// WaitForLegend returns only when the legend reports the same type, a mismatch here shows
        /// up as a timeout. Any type not listed, such as a contour type, gets the contour function
        /// x*y.
        /// </summary>
        private static Function Create(FunctionType type)
        {
            switch (type)
            {
                case FunctionType.FuncFX: return new Function("x^2-1", Rad) { FnType = type };
                case FunctionType.FuncFXY: return new Function("x*y", Rad);
                case FunctionType.Polar: return new Function("1+θ", Rad) { FnType = type };
                case FunctionType.Sphere: return new Function("3", Rad) { FnType = type };
                case FunctionType.Param2D: return new Function("x", "x^2", Rad);
                case FunctionType.FuncUV: return new Function("x", "y", "x*y", Rad);
                case FunctionType.Vector2D: return Function.CreateVector2D("y", "x", Rad);
                case FunctionType.Vector3D: return Function.CreateVector3D("y", "x", "z", Rad);
                case FunctionType.Implicit2D: return Function.CreateImplicit2D("x^2+y^2==4", Rad);
                case FunctionType.Implicit3D: return Function.CreateImplicit3D("x^2+y^2+z^2==16", Rad);
                default: return Function.CreateContour2D("x*y", Rad);
            }
        }

        /// <summary>
        /// Shows f alone and waits for the legend of its built graph.
        /// </summary>
        private Legend.GraphInfo Show(Function f)
        {
            // The old legend is captured before f changes, so that WaitForLegend can tell the new
            // build from the previous one.
            var old = fixture.Main.Legend;
            fixture.Game.CurrentFunctionF = f;
            // Clearing g and h leaves f as the only graph, so the legend's GraphFLeft describes f.
            fixture.Game.CurrentFunctionG = null;
            fixture.Game.CurrentFunctionH = null;
            return WaitForLegend(old, f.FnType);
        }

        /// <summary>
        /// Polls every 20 ms for up to one minute. It returns once the legend is a different object
        /// from old and its left F graph has the given type, and otherwise throws TimeoutException.
        /// A new legend of another type, from a build still finishing, is passed over.
        /// </summary>
        private Legend.GraphInfo WaitForLegend(Legend old, FunctionType type)
        {
            var until = DateTime.Now.AddMinutes(1);
            while (DateTime.Now < until)
            {
                var legend = fixture.Main.Legend;
                // The comparison is by reference, so a rebuilt legend counts as new even if its
                // values match the old one. A null legend keeps the loop waiting.
                if (legend != old && legend?.GraphFLeft?.FnType == type)
                {
                    return legend.GraphFLeft;
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException("no legend for " + type);
        }

        [Theory]
        [MemberData(nameof(FunctionTypes))]
        public void EachFunctionTypeBuildsItsGraph(FunctionType type)
        {
            var info = Show(Create(type));

            Assert.True(double.IsFinite(info.MinValue) && double.IsFinite(info.MaxValue), info.MinValue + " " + info.MaxValue);
            Assert.True(info.MinValue <= info.MaxValue);
            // Dark mode is expected on exactly for the five 3D types named here and off for every
            // other type.
            Assert.Equal(type == FunctionType.FuncFXY || type == FunctionType.FuncUV || type == FunctionType.Sphere ||
                type == FunctionType.Vector3D || type == FunctionType.Implicit3D, fixture.Game.IsDarkMode);
            // The shown function must be the same instance that the settings keep as the last F.
            Assert.Same(fixture.Game.CurrentFunctionF, Settings.Current.LastFunctionF);
        }

        [Fact]
        public void SettingTheTimeRebuildsAGraphThatUsesT()
        {
            // After ResetTime, x*t is expected to be zero everywhere, so the first legend's
            // maximum is 0.
            fixture.Game.ResetTime();
            var f = new Function("x*t", Rad) { FnType = FunctionType.FuncFX };
            Assert.Equal(0, Show(f).MaxValue);
            Assert.True(fixture.Game.ContainsTimeVariable());

            var old = fixture.Main.Legend;
            // Changing only the time rebuilds the graph. At t = 0.5 the maximum of x*t must exceed
            // 1, which needs x to reach past 2.
            fixture.Game.CurrentTimeVar = 0.5f;
            var info = WaitForLegend(old, FunctionType.FuncFX);

            Assert.True(info.MaxValue > 1, info.MaxValue.ToString());
            // x*t is odd in x, so the assertion expects a range symmetric about 0, with the
            // minimum equal to minus the maximum to 6 digits.
            Assert.Equal(-info.MaxValue, info.MinValue, 6);

            // The contour switch cancels the rebuild for a new t and builds again: the legend is the last build's.
            fixture.Game.ResetTime();
            Assert.Equal(0, Show(new Function("x*y*t", Rad)).MaxValue);
            bool contour = fixture.Game.IsContourEnabled;
            old = fixture.Main.Legend;
            // Both properties are set inside one game-thread callback, so no frame runs between
            // the time change and the contour switch.
            fixture.Game.GameThreadContext.Send(_ =>
            {
                fixture.Game.CurrentTimeVar = 0.5f;
                fixture.Game.IsContourEnabled = !contour;
            }, null);
            info = WaitForLegend(old, FunctionType.FuncFXY);
            // The contour switch is put back only after the legend has been read.
            fixture.Game.IsContourEnabled = contour;

            Assert.True(info.MaxValue > 1, info.MaxValue.ToString());
            Assert.Equal(-info.MaxValue, info.MinValue, 6);
        }

        /// <summary>
        /// A photo of the game, as the share button takes it, at the start's zoom.
        /// </summary>
        private Color[] Photo(out int width)
        {
            // Scale 0.4 with a zero offset is the zoom that the photo summary calls the start's.
            var game = fixture.Game;
            string path = Path.Combine(Path.GetTempPath(), "Game_" + Guid.NewGuid() + ".jpg");
            // The calculator's panel, which an earlier test may leave open, would cover the graph's
            // top; it is drawn again after the photograph.
            bool panel = false;
            // The panel's visibility is read and the panel hidden in the same callback that sets
            // the zoom, so the value restored later is the one the panel had before.
            game.GameThreadContext.Send(_ => { game.Scale = 0.4f; game.Offset = Vector2.Zero; panel = game.IsExpressionEnabled; game.IsExpressionEnabled = false; }, null);
            game.SavePhoto(path);
            Color[] pixels = null;
            int w = 0;
            game.GameThreadContext.Send(_ =>
            {
                game.IsExpressionEnabled = panel;
                // The JPEG is read back as a texture on the game thread, since loading it needs
                // the GraphicsDevice. The pixels come back row by row, so the width is also
                // returned for indexing them.
                using (var texture = Texture2D.FromFile(game.GraphicsDevice, path))
                {
                    w = texture.Width;
                    pixels = new Color[w * texture.Height];
                    texture.GetData(pixels);
                }
            }, null);
            // The temporary file has a GUID name and is deleted once it has been read.
            File.Delete(path);
            width = w;
            return pixels;
        }

        /// <summary>
        /// Counts the matching pixels within 4 of where the 3D graphs draw the point (x, y, z).
        /// </summary>
        private int CountAround(Color[] pixels, int width, double x, double y, double z, Func<Color, bool> match)
        {
            // Maps the graph point into scene space from the game's ranges: x to -5…5, z (the
            // height) to scene Y in -10…10, and y to scene Z running from 5 down to -5. For
            // example, y at RangeY.From lands at scene Z 5.
            var game = fixture.Game;
            // Linear map from r to a…b: v = r.From gives a and v = r.To gives b. With r = -5…5 and
            // a…b = -5…5, v = 4.5 gives (9.5 / 10) * 10 - 5 = 4.5.
            Func<double, Range, float, float, float> map = (v, r, a, b) => (float)((v - r.From) / (r.To - r.From) * (b - a) + a);
            var point = new Vector3(map(x, game.RangeX, -5, 5), map(z, game.RangeZ, -10, 10), map(y, game.RangeY, 5, -5));
            Vector3 screen = default;
            // Projects with the game's current perspective, view and world matrices, read on the
            // game thread, into window pixels. The count then covers the 9 × 9 square of pixels
            // centred there.
            game.GameThreadContext.Send(_ => screen = game.GraphicsDevice.Viewport.Project(point, game.currentPerspective, game.currentView, game.currentWorld), null);
            int count = 0;
            for (int i = (int)screen.X - 4; i <= (int)screen.X + 4; i++)
            {
                for (int j = (int)screen.Y - 4; j <= (int)screen.Y + 4; j++)
                {
                    count += match(pixels[j * width + i]) ? 1 : 0;
                }
            }
            return count;
        }

        /// <summary>
        /// A pixel counts as red when its red channel exceeds both green and blue by more than 80.
        /// </summary>
        private static bool IsRed(Color c) => c.R > c.G + 80 && c.R > c.B + 80;

        [Fact]
        public void AParametricCurveIsDrawnWhereItsLastBuildIsDefined()
        {
            // Undefined for u < 5t: at t = 0 the first samples fail, and the curve starts at u = 0.
            fixture.Game.ResetTime();
            Show(new Function("x", "sqrt(x-5*t)", Rad));
            // The count covers every red pixel of the whole photo, not only the curve's
            // surroundings.
            int whole = Photo(out _).Count(IsRed);
            Assert.True(whole > 50, whole + " red pixels");

            // At t = 0.5 it starts at u = 2.5: the longer curve before it is not drawn as well.
            var old = fixture.Main.Legend;
            fixture.Game.CurrentTimeVar = 0.5f;
            WaitForLegend(old, FunctionType.Param2D);
            int shorter = Photo(out _).Count(IsRed);
            // Dropping the part of the curve for u < 2.5 must remove more than a fifth of the red
            // pixels.
            Assert.True(shorter < whole * 0.8, shorter + " of " + whole + " red pixels");
        }

        [Fact]
        public void APolarCurveIsDrawnOverItsWholeRange()
        {
            // r = θ/4 over 0…8π, then over 0…10π, one more turn further out.
            Show(new Function("θ/4", Rad) { FnType = FunctionType.Polar, RangeTheta = new Range(0, 8, FunctionType.Polar) });
            // The count is taken from a fresh photo at the start zoom, so both counts are
            // comparable.
            int turns4 = Photo(out _).Count(IsRed);
            Show(new Function("θ/4", Rad) { FnType = FunctionType.Polar, RangeTheta = new Range(0, 10, FunctionType.Polar) });
            int turns5 = Photo(out _).Count(IsRed);
            // The extra turn, being the outermost and longest, must add more than 20% red pixels.
            Assert.True(turns5 > turns4 * 1.2, turns5 + " against " + turns4 + " red pixels");
        }

        [Fact]
        public void A3DGraphIsDrawnOverItsWholeRangeWhereItsLastBuildIsDefined()
        {
            // Matches the surface colour: red above 140 and blue at least 4 below red.
            Func<Color, bool> lit = c => c.R > 140 && c.B < c.R - 3;
            var rotation = fixture.Game.RotationState;
            // Pausing keeps the view from turning between the build and the photo; the finally
            // block restores the previous state.
            fixture.Game.RotationState = RotationState.Paused;
            // Seen from the start's angles, not where earlier tests left the turn, the empty halves
            // below hide behind nothing.
            fixture.Game.GameThreadContext.Send(_ =>
            {
                // The two rotation angles are set through reflection on the game thread, giving
                // the same view for every photo of this test.
                typeof(Graph3DGame).GetProperty(nameof(Graph3DGame.CurrentRotationX)).SetValue(fixture.Game, 0f);
                typeof(Graph3DGame).GetProperty(nameof(Graph3DGame.CurrentRotationY)).SetValue(fixture.Game, -40f);
            }, null);
            try
            {
                // The plane z = 2 over u, v in -5…5, undefined for u > 5 - 10t.
                fixture.Game.ResetTime();
                Show(new Function("x", "y", "2+0*sqrt(5-10*t-x)", Rad));
                var pixels = Photo(out int width);
                // At t = 0, sqrt(5 - x) is defined for every u up to 5, so the corner point (4.5,
                // 4.5, 2) must be lit.
                Assert.True(CountAround(pixels, width, 4.5, 4.5, 2, lit) > 10);

                // At t = 0.5 only its half u <= 0 is drawn, not the rest of the plane before it.
                var old = fixture.Main.Legend;
                fixture.Game.CurrentTimeVar = 0.5f;
                WaitForLegend(old, FunctionType.FuncUV);
                pixels = Photo(out width);
                Assert.True(CountAround(pixels, width, -2.5, 0, 2, lit) > 10);
                // At t = 0.5, 5 - 10t - x is -x, which is negative for u > 0. No lit pixel may
                // remain at u = 2.5, where the t = 0 build had drawn the plane.
                Assert.Equal(0, CountAround(pixels, width, 2.5, 0, 2, lit));

                // Without v it is the curve (u, 0, 2), red to its end.
                Show(new Function("x", "0", "2", Rad));
                pixels = Photo(out width);
                // With a constant second component only a curve remains, and more than 3 red
                // pixels must show near its end at u = 4.5.
                Assert.True(CountAround(pixels, width, 4.5, 0, 2, IsRed) > 3);

                // z = √(5 - 10t - x) likewise loses its half x > 0 at t = 0.5.
                fixture.Game.ResetTime();
                Show(new Function("sqrt(5-10*t-x)", Rad));
                old = fixture.Main.Legend;
                fixture.Game.CurrentTimeVar = 0.5f;
                WaitForLegend(old, FunctionType.FuncFXY);
                pixels = Photo(out width);
                // At t = 0.5 the height at x = -2.5 is √(5 - 5 + 2.5) = √2.5. A looser test for
                // red (above 100) is used for this surface's colours.
                Assert.True(CountAround(pixels, width, -2.5, 0, Math.Sqrt(2.5), c => c.R > 100) > 10);
                Assert.Equal(0, CountAround(pixels, width, 2.5, 0, Math.Sqrt(2.5), c => c.R > 100));
            }
            finally
            {
                fixture.Game.RotationState = rotation;
            }
        }

        [Fact]
        public async Task FingersTurnPanAndZoomTheGraph()
        {
            var game = fixture.Game;
            // The MouseFinger is added as a game component for this test only and removed in the
            // finally block.
            var finger = new MouseFinger(game);
            game.GameThreadContext.Send(_ => game.Components.Add(finger), null);
            try
            {
                Show(Create(FunctionType.FuncFXY));
                float turn = game.CurrentRotationY;
                // On the 3D graph, a 20 px drag upward must turn rotation Y by 10, so the
                // assertion expects half a unit per pixel.
                await Drag(finger, new Vector2(0, -20));
                Assert.Equal(turn + 10, game.CurrentRotationY, 3);

                // On a 2D graph a drag pans instead: 10 px to the right must move Offset only in
                // X, and in the positive direction.
                Show(Create(FunctionType.FuncFX));
                var offset = game.Offset;
                await Drag(finger, new Vector2(10, 0));
                var pan = game.Offset - offset;
                Assert.True(pan.X > 0 && pan.Y == 0, pan.ToString());

                float scale = game.Scale;
                // The pinch is centred on the point the drags start from; the assertion ties its
                // 100 and 200 to doubling the scale.
                await finger.Pinch(new Vector2(270, 480), 100, 200);
                Assert.Equal(scale * 2, game.Scale, 3);

                // Finger 2 lifts; finger 3's next move, 10 px, pans as far as the drag above.
                offset = game.Offset;
                // Each array is one touch frame. Finger 3's first Moved frame keeps its position,
                // so only its later 10 px step can pan.
                await finger.Play(
                    new[] { (2, TouchLocationState.Pressed, new Vector2(220, 480)), (3, TouchLocationState.Pressed, new Vector2(320, 480)) },
                    new[] { (2, TouchLocationState.Released, new Vector2(220, 480)), (3, TouchLocationState.Moved, new Vector2(320, 480)) },
                    new[] { (3, TouchLocationState.Moved, new Vector2(330, 480)) },
                    new[] { (3, TouchLocationState.Released, new Vector2(330, 480)) });
                // The pan must match the earlier drag's to 5 digits, even though the scale has
                // doubled since then.
                Assert.Equal(pan.X, (game.Offset - offset).X, 5);
            }
            finally
            {
                game.GameThreadContext.Send(_ => game.Components.Remove(finger), null);
            }
        }

        /// <summary>
        /// Press, move and release arrive in three separate frames, starting from (270, 480).
        /// </summary>
        private static Task Drag(MouseFinger finger, Vector2 by)
        {
            var from = new Vector2(270, 480);
            return finger.Play(
                new[] { (1, TouchLocationState.Pressed, from) },
                new[] { (1, TouchLocationState.Moved, from + by) },
                new[] { (1, TouchLocationState.Released, from + by) });
        }
    }
}
