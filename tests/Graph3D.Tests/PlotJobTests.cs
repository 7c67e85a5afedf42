/*
 * Drives the Android UI through AppFixture as a user would: it taps views by id, types key
 * sequences into the calculator's f, g and h slots, presses = (button_save) and waits for the
 * legend of the new graph. It then checks the built graph objects, game state, views or photo
 * pixels. Type selects the calculator mode and clears the enabled slots before typing. Plot adds
 * the wait for a legend whose F type matches the mode. ToggleInSettings flips one switch, and
 * tests that flip a switch flip it back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Host;
using Android.Support.Design.Widget;
using Android.Views;
using Android.Widget;
using Graph3D.Graphs;
using Graph3D.ViewModels;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Xunit;

namespace Graph3D.Tests
{
    /// <summary>
    /// Plotting from the keypad with = and the main screen's controls (jobs J14 to J20).
    /// </summary>
    [Collection("App")]
    public class PlotJobTests
    {
        private readonly AppFixture app;

        public PlotJobTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>
        /// Opens the calculator in a mode, clears f, g and h and types each slot's keys.
        /// </summary>
        private void Type(CalculatorMode mode, params string[] slots)
        {
            // The spinner position is the CalculatorMode value, so the enum's order has to match
            // the list's rows.
            app.Tap("cmdHome", "tableRowFunction");
            var spinner = app.View<Spinner>("spinner_mode");
            app.Act(() => spinner.SetSelection((int)mode));
            // Each slot from h down to f whose radio button is enabled is selected and cleared
            // with AC.
            for (int i = 3; i >= 1; i--)
            {
                if (app.View<RadioButton>("rb_FN" + i).Enabled)
                {
                    app.Tap("rb_FN" + i, "button_ac");
                }
            }
            // Slot i is typed into rb_FN(i + 1). Keys are separated by spaces; "right" is the
            // cursor key, and every other key taps the view named button_ plus the key.
            for (int i = 0; i < slots.Length; i++)
            {
                app.Tap("rb_FN" + (i + 1));
                foreach (var key in slots[i].Split(' '))
                {
                    if (key == "right")
                    {
                        // The cursor keys act on press and release (they repeat while held).
                        var view = app.View<View>("button_right");
                        app.Act(() => view.PerformTouch(MotionEventActions.Down, 0, 0));
                        app.Act(() => view.PerformTouch(MotionEventActions.Up, 0, 0));
                    }
                    else
                    {
                        app.Tap("button_" + key);
                    }
                }
            }
        }

        /// <summary>
        /// Types the slots, presses = and waits for the legend of the new graph.
        /// </summary>
        private Legend.GraphInfo Plot(CalculatorMode mode, params string[] slots)
        {
            Type(mode, slots);
            var old = app.Main.Legend;
            app.Tap("button_save");
            var until = DateTime.Now.AddMinutes(1);
            // CalculatorMode is cast to FunctionType, so the two enums' values must line up for
            // the wait to end. After one minute the Assert fails instead of waiting further.
            while (app.Main.Legend == old || app.Main.Legend?.GraphFLeft?.FnType != (FunctionType)mode)
            {
                Assert.True(DateTime.Now < until, "no legend for " + mode);
                Thread.Sleep(20);
            }
            AppFixture.Settle();
            return app.Main.Legend.GraphFLeft;
        }

        private bool IsVisible(string id)
        {
            View view = null;
            // FindVisible runs on the UI thread; a null result means no visible view with that id.
            app.Act(() => view = Device.FindVisible(id));
            return view != null;
        }

        /// <summary>
        /// Opens settings, selects the first tab, taps the switch and leaves with
        /// cmdSettingsCancel. The tests that call this expect the switch to take effect anyway.
        /// </summary>
        private void ToggleInSettings(string id)
        {
            app.Tap("cmdHome", "tableRowSettings");
            var tabs = app.View<TabLayout>("moreViewTabLayout");
            app.Act(() => tabs.GetTabAt(0).Select());
            app.Tap(id, "cmdSettingsCancel");
        }

        [Fact]
        public void EqualsPlotsTheTypedSphereInsideItsZRange()
        {
            // Automatic range must already be on for the sphere's Z range to be checked.
            Assert.True(Settings.Current.AutoRange);

            var info = Plot(CalculatorMode.Sphere, "2");

            // r = 2 reaches z = ±2; the auto Z range keeps it whole.
            Assert.Equal(2, info.MaxValue, 1);
            Assert.Equal(-2, info.MinValue, 1);
            // After =, the calculator closes, so its mode spinner is no longer visible, and a
            // sphere puts the game in dark mode.
            Assert.False(IsVisible("spinner_mode"));
            Assert.True(app.Game.IsDarkMode);

            // A frame waits while a build, which locks the graph, resets and refills its vertices.
            var sphere = (SphereGraph)app.GraphF;
            // The test thread holds the graph's lock. Up to five callbacks are posted to the game
            // thread, each given one second; waits becomes true once one of them fails to run in
            // time.
            lock (sphere)
            {
                bool waits = false;
                for (int i = 0; i < 5 && !waits; i++)
                {
                    var frame = new ManualResetEventSlim();
                    app.Game.GameThreadContext.Post(_ => frame.Set(), null);
                    waits = !frame.Wait(1000);
                }
                Assert.True(waits, "the frames went on during the build");
            }
        }

        [Fact]
        public void AFormulaThatDoesNotParseOrAMissingSlotIsAnInvalidExpression()
        {
            var before = app.Game.CurrentFunctionF;
            app.TakeOutput();
            // Cart2D gets only "add", which does not parse, and Param2D gets only x in its first
            // slot, leaving the second missing. TakeOutput was called just before to discard
            // earlier output.
            foreach (var (mode, slots) in new[] { (CalculatorMode.Cart2D, new[] { "add" }), (CalculatorMode.Param2D, new[] { "const_x" }) })
            {
                Type(mode, slots);
                app.Tap("button_save");
                Assert.Contains("[dialog] Invalid Expression", app.TakeOutput());
                app.Act(() => Device.Dialog.PerformButton("positive"));
            }
            // Neither failed attempt may replace the current F function.
            Assert.Same(before, app.Game.CurrentFunctionF);

            // A valid formula then closes the calculator.
            Plot(CalculatorMode.Cart2D, "const_x");
        }
        [Fact]
        public void TappingAnIntersectionOfTheTypedEquationSelectsIt()
        {
            // The assertions below read these keys as the equation cos x + x² − 5 = sin x; "right"
            // leaves the cosine's argument before the rest is typed.
            Plot(CalculatorMode.Cart2D, "functiontrig cos const_x right add const_x pow2 sub 5 functionoperators ooroot functiontrig sin const_x");

            var graph = (Cart2DGraph)app.GraphF;
            // Exactly two crossings are expected, each lying on both sides of the equation to one
            // decimal.
            Assert.Equal(2, graph.Intersections.Count);
            foreach (var point in graph.Intersections)
            {
                Assert.Equal(Math.Sin(point.XValue), point.YValue, 1);
                Assert.Equal(Math.Cos(point.XValue) + point.XValue * point.XValue - 5, point.YValue, 1);
            }

            // A finger on the second marker gives the ray the game makes of it.
            var target = graph.Intersections[1];
            app.Game.GameThreadContext.Send(_ =>
            {
                var game = app.Game;
                var viewport = game.GraphicsDevice.Viewport;
                // The marker's mapped location, at z = 0, is projected to the screen, then
                // unprojected at depths 0 and 1 to get the near and far points of a normalized
                // pick ray.
                var screen = viewport.Project(new Vector3(target.MappedLocation, 0), game.currentPerspective, game.currentView, game.currentWorld);
                var near = viewport.Unproject(new Vector3(screen.X, screen.Y, 0), game.currentPerspective, game.currentView, game.currentWorld);
                var far = viewport.Unproject(new Vector3(screen.X, screen.Y, 1), game.currentPerspective, game.currentView, game.currentWorld);
                graph.TouchDown(new TouchLocation(1, TouchLocationState.Pressed, new Vector2(screen.X, screen.Y)), new Ray(near, Vector3.Normalize(far - near)));
            }, null);
            Assert.Same(target, graph.SelectedIntersection);
        }

        [Fact]
        public void WithComplexValuesOnTheImaginaryPartIsDrawnInTheInvertedColour()
        {
            // Complex values are switched on only if they were off, and switched back off in the
            // finally block.
            bool wasOn = Settings.Current.Complex;
            if (!wasOn)
            {
                ToggleInSettings("switchComplex");
            }
            string path = Path.Combine(Path.GetTempPath(), "Complex_" + Guid.NewGuid() + ".jpg");
            try
            {
                // e^(ix): cos x in red, sin x in cyan.
                Plot(CalculatorMode.Cart2D, "euler functioncomplex imaginaryunit const_x");
                app.Game.SavePhoto(path);

                int cyan = 0;
                app.Game.GameThreadContext.Send(_ =>
                {
                    using (var texture = Texture2D.FromFile(app.Game.GraphicsDevice, path))
                    {
                        var pixels = new Color[texture.Width * texture.Height];
                        texture.GetData(pixels);
                        // A pixel counts as cyan when green and blue each exceed red by more than
                        // 80; more than 200 such pixels are required.
                        cyan = pixels.Count(c => c.G > c.R + 80 && c.B > c.R + 80);
                    }
                }, null);
                Assert.True(cyan > 200, cyan + " cyan pixels");
            }
            finally
            {
                File.Delete(path);
                if (!wasOn)
                {
                    ToggleInSettings("switchComplex");
                }
            }
        }

        [Fact]
        public void PlayMovesTAndTheSeekBarSetsIt()
        {
            // sin x + t uses the time variable, so the timer controls appear and the label starts
            // at t=0.00.
            Plot(CalculatorMode.Cart2D, "functiontrig sin const_x right add const_var");
            Assert.True(IsVisible("gridTimer"));
            var time = app.View<TextView>("tvTime");
            Assert.Equal("t=0.00", time.Text);

            app.Tap("tglPlay");
            // Playing for one second must move t away from 0.
            Thread.Sleep(1000);
            // The stop comes while the frames' t still wait for the UI thread: they settle, not echo for ever.
            var play = app.View<View>("tglPlay");
            // The 200 ms sleep blocks the UI thread, so updates of t from the game's frames queue
            // up before the click stops the play.
            app.Act(() =>
            {
                Thread.Sleep(200);
                play.PerformClick();
            });
            Assert.False(app.Game.IsPlaying);
            Assert.NotEqual("t=0.00", time.Text);

            var seekBar = app.View<SeekBar>("seekBarTime");
            // Progress 50 gives t = 0.5, and the label shows it to two decimals.
            app.Act(() => seekBar.PerformProgressChange(50));
            Assert.Equal(0.5f, app.Game.CurrentTimeVar);
            Assert.Equal("t=0.50", time.Text);
        }

        [Fact]
        public void TheRotationToggleTurnsA3DGraph()
        {
            Plot(CalculatorMode.Cart3D, "const_x mul const_y");
            var toggle = app.View<CheckableImageButton>("tglRotation");
            // The toggle is switched off first if it is on, so the graph starts paused.
            if (toggle.Checked)
            {
                app.Tap("tglRotation");
            }
            Assert.Equal(RotationState.Paused, app.Game.RotationState);
            float angle = app.Game.CurrentRotationX;
            Thread.Sleep(300);
            // While paused, rotation X must not change during 300 ms.
            Assert.Equal(angle, app.Game.CurrentRotationX);

            app.Tap("tglRotation");
            Thread.Sleep(300);

            Assert.True(toggle.Checked);
            // After one tap the toggle is on and rotation X has grown within 300 ms.
            Assert.True(app.Game.CurrentRotationX > angle);
        }

        [Fact]
        public void TheLegendShowsMinAndMaxUntilItIsSwitchedOff()
        {
            Assert.True(Settings.Current.Legend);
            Plot(CalculatorMode.Cart2D, "functiontrig sin const_x");
            // For sin x, the legend text is a newline, the maximum line (∧) at 1.00 and the
            // minimum line (∨) at -1.00, each followed by a newline.
            Assert.Equal("\nf∧(x)≈1.00\nf∨(x)≈-1.00\n", app.View<TextView>("textView1").Text);

            // Switching the legend off hides textView1, and the second toggle turns it back on, as
            // the test found it.
            ToggleInSettings("switchLegend");
            Assert.False(IsVisible("textView1"));
            ToggleInSettings("switchLegend");
            Assert.True(IsVisible("textView1"));
        }
    }
}
