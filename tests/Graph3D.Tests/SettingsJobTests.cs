/*
 * Drives the running app through its menus and panels and checks that settings, saved graphs,
 * sharing and the About page reach the game, the graphs and the saved settings file. All tests
 * share one AppFixture from the "App" collection, and views are found and changed through it.
 * Changes made by one test, such as an opened graph or a moved slider, carry over to the next,
 * which is why some tests end by restoring defaults or reopening Sample2. Helpers open the
 * settings tabs, move seek bars, read labels, pick list rows, open a saved graph and type formulas
 * on the keypad. Eventually waits for changes that reach the graph only some time after a tap.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Host;
using Android.Support.Design.Widget;
using Android.Views.InputMethods;
using Android.Widget;
using AuditApp.Android;
using Graph3D.Graphs;
using Graph3D.ViewModels;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xamarin.RangeSlider;
using Xunit;

namespace Graph3D.Tests
{
    /// <summary>
    /// The jobs of the settings, the saved graphs and the About page (J21-J34), through the menu
    /// and the panels' controls.
    /// </summary>
    [Collection("App")]
    public class SettingsJobTests
    {
        /// <summary>
        /// Row positions in the open list, which the tests also use as indices into
        /// Settings.Current.StoreItems.
        /// </summary>
        private const int Sample2 = 1, IntersectionSample = 4, SphereSectionSample = 12;

        private readonly AppFixture app;

        public SettingsJobTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>
        /// Opens the settings panel from the home menu and selects a tab by index; tab 0 holds the
        /// switches and opacity seek bars, tab 1 the axis ranges.
        /// </summary>
        private void Settings(int tab)
        {
            app.Tap("cmdHome", "tableRowSettings");
            var tabs = app.View<TabLayout>("moreViewTabLayout");
            app.Act(() => tabs.GetTabAt(tab).Select());
        }

        /// <summary>
        /// Moves the bar through PerformProgressChange; the tests then read the effect on the game
        /// and on the percent label.
        /// </summary>
        private void Progress(string id, int value)
        {
            var bar = app.View<SeekBar>(id);
            app.Act(() => bar.PerformProgressChange(value));
        }

        /// <summary>
        /// The text is copied out inside the Act callback into a local that starts as null, and
        /// that local is returned after Act comes back.
        /// </summary>
        private string Text(string id)
        {
            var view = app.View<TextView>(id);
            string text = null;
            app.Act(() => text = view.Text);
            return text;
        }

        /// <summary>
        /// The assertion inside the callback fails the test when PerformItemClick returns false,
        /// that is when no item click listener handled the row.
        /// </summary>
        private void Select(string id, int row)
        {
            var list = app.View<ListView>(id);
            app.Act(() => Assert.True(list.PerformItemClick(row)));
        }

        /// <summary>
        /// Leaves the chosen saved graph loaded in the game; OpenShowsTheGraphAndItsFormulas checks
        /// the same steps one by one.
        /// </summary>
        private void OpenItem(int row)
        {
            app.Tap("cmdHome", "tableRowOpen");
            Select("docList", row);
            app.Tap("cmdOpen");
        }

        /// <summary>Plots the keys in the calculator's mode, typed from f after AC.</summary>
        private void Plot(int mode, params string[] keys)
        {
            app.Tap("cmdHome", "tableRowFunction");
            var spinner = app.View<Spinner>("spinner_mode");
            app.Act(() => spinner.SetSelection(mode));
            // Prepend puts each key before the ones already there, so Plot(2, "button_const_y")
            // taps button_ac, rb_FN1, button_const_y and then button_save.
            app.Tap(keys.Prepend("rb_FN1").Prepend("button_ac").Append("button_save").ToArray());
        }

        /// <summary>Picks DEG, RAD or GRA in the calculator.</summary>
        private void Unit(int position)
        {
            app.Tap("cmdHome", "tableRowFunction");
            var spinner = app.View<Spinner>("spinner_rm");
            app.Act(() => spinner.SetSelection(position));
        }

        /// <summary>
        /// Polls the condition every 50 ms and fails the test once 20 seconds have passed; a
        /// condition that is already true returns at once without sleeping.
        /// </summary>
        private static void Eventually(Func<bool> condition)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void SwitchesReachTheGraph()
        {
            // The intersection sample opens as a Cart2DGraph, whose intersection and complex flags
            // these switches are expected to control.
            OpenItem(IntersectionSample);
            Settings(0);
            // The complex state is read first because the test flips it and then expects the graph
            // to show the opposite of this value, whatever it started as.
            bool complex = Graph3D.Settings.Current.Complex;
            app.Tap("switchIntersections", "switchComplex", "switchContour");

            // The settings object is asserted directly, but the graph is polled through Eventually
            // because its flags are expected to change only some time after the taps.
            Eventually(() => app.GraphF is Cart2DGraph g && !g.IntersectionEnabled && g.IsComplexEnabled != complex);
            Assert.True(Graph3D.Settings.Current.ContourEnabled);
            // Tapping the three switches again flips each back, so the graph returns to its
            // starting intersection and complex state.
            app.Tap("switchContour", "switchIntersections", "switchComplex");
            Assert.False(Graph3D.Settings.Current.ContourEnabled);
            Eventually(() => app.GraphF is Cart2DGraph g && g.IntersectionEnabled && g.IsComplexEnabled == complex);
            app.Tap("cmdSettingsCancel");
            // A 3D graph again, with its automatic z range (an equation of x gives ±1).
            OpenItem(Sample2);
        }

        [Fact]
        public void OpacitySlidersSetTheChosenGraphs()
        {
            Settings(0);
            // f's values are kept before switching to g, so the test can show later that moving
            // g's sliders left f untouched.
            float surfaceF = app.Game.SolidAlphaF;
            string textF = Text("textViewSurface");
            app.Tap("radioG");
            Progress("seekBarSurface", 53);
            Progress("seekBarWire", 0);
            Progress("seekBarGrid", 40);

            // Seek-bar positions read as percent: 53 gives 0.53, 0 gives 0 and 40 gives a caption
            // alpha of 0.4.
            Assert.Equal(0.53f, app.Game.SolidAlphaG, 3);
            Assert.Equal(0f, app.Game.WireAlphaG);
            Assert.Equal(0.4f, app.Game.CaptionAlpha);
            Assert.Equal("53 %", Text("textViewSurface"));
            app.Tap("radioF");
            Assert.Equal(surfaceF, app.Game.SolidAlphaF);
            Assert.Equal(textF, Text("textViewSurface"));
            // Defaults before cancel keep the changed opacities from carrying over to the tests
            // that follow.
            app.Tap("cmdSetDefaults", "cmdSettingsCancel");
        }

        /// <summary>The widest span in x of one segment of f's contour, made of this many vertices, as primitives of so many.</summary>
        private float WidestContourSegment(int vertices, int perPrimitive)
        {
            float widest = 0;
            // Send runs the callback on the game thread and waits for it, so widest is set before
            // the method returns and the vertex data is read on the thread that uses it.
            app.Game.GameThreadContext.Send(_ =>
            {
                var flags = BindingFlags.NonPublic | BindingFlags.Instance;
                // The private fields are read by reflection as declared on Cart3DGraph; the loop
                // reads only the first count * perPrimitive entries of the array.
                var all = (VertexPositionNormalColor[])typeof(Cart3DGraph).GetField("contourVertices", flags).GetValue(app.GraphF);
                int count = (int)typeof(Cart3DGraph).GetField("primitiveContourCount", flags).GetValue(app.GraphF);
                // Each pass takes one segment: with (6, 3), triangles of 3 vertices pair into
                // 6-vertex quads, so 4 triangles give 12 vertices and 2 segments; with (2, 2) each
                // line is its own segment.
                for (int i = 0; i < count * perPrimitive; i += vertices)
                {
                    // A segment of no length makes a quad of NaN, which draws nothing.
                    var xs = all.Skip(i).Take(vertices).Select(v => v.Position.X).Where(x => !float.IsNaN(x)).DefaultIfEmpty().ToArray();
                    // DefaultIfEmpty leaves a single 0 when all of a segment's x values are NaN,
                    // so Max minus Min is 0 instead of throwing on an empty array.
                    widest = Math.Max(widest, xs.Max() - xs.Min());
                }
            }, null);
            return widest;
        }

        [Fact]
        public void AxisRangesAndAutoZReachTheGame()
        {
            // z = y over x in ±4: each band under the surface, and each contour line, runs along x within its own cell, none back across the grid.
            Plot(2, "button_const_y");
            Settings(1);
            // On the range tab seekBar1 sets the x range; position 3 is expected to give x up to
            // 4, and position 7 later gives 50.
            Progress("seekBar1", 3);
            Eventually(() => app.GraphF is Cart3DGraph g && g.IsLoaded && g.Ranges["x"]?.To == 4);
            // The upper bound fails if any segment spans back across the grid; the lower bound
            // fails if every segment is empty or flat in x.
            Assert.InRange(WidestContourSegment(6, 3), 0.01f, 0.2f);
            app.Tap("cmdSettingsCancel");
            Settings(0);
            app.Tap("switchContour");
            // The same check then runs with two vertices per segment and per primitive, the layout
            // the test expects once contour lines are on.
            Eventually(() => app.GraphF is Cart3DGraph g && g.IsLoaded && g.IsContourEnabled);
            Assert.InRange(WidestContourSegment(2, 2), 0.01f, 0.2f);
            app.Tap("switchContour", "cmdSettingsCancel");
            Settings(1);

            Progress("seekBar1", 7);
            // This tap switches auto z off, which makes seekBar3, the z range, editable, as the
            // next assertion checks.
            app.Tap("switchAutoRange");
            Assert.True(app.View<SeekBar>("seekBar3").Enabled);
            Progress("seekBar3", 8);

            // Both ranges are polled because the game takes them up some time after the panel
            // changes.
            Eventually(() => app.Game.RangeX.To == 50 && app.Game.RangeZ.To == 100);
            // Defaults, taken while Z is manual, also put its saved value back and auto Z on.
            app.Tap("cmdSetDefaults");
            Assert.True(app.Game.AutoZRange);
            Assert.False(app.View<SeekBar>("seekBar3").Enabled);
            Assert.Equal(10, Graph3D.Settings.Current.RangeZ);
            app.Tap("cmdSettingsCancel");
        }

        [Fact]
        public void ThetaRangeReachesThePolarGraphAndAnOpenedOneShowsItsOwn()
        {
            Plot(2, "button_const_x");
            Settings(1);
            var slider = app.View<RangeSliderControl>("rangeSliderU");
            // The U slider is set to 0..1 while in Cart3D mode; the polar plot that follows is
            // expected to use it as its theta range.
            app.Act(() => slider.PerformRangeChange(0, 1));
            app.Tap("cmdSettingsCancel");
            Plot(3, "button_1");
            Assert.Equal(new Range(0, 1, FunctionType.Polar), app.Game.CurrentFunctionF.RangeTheta);
            // The panel, made in the Cart3D mode, shows the range as the new mode reads it.
            Settings(1);
            Assert.Equal("[0;π]", Text("textViewRangeU"));
            app.Tap("cmdSettingsCancel");

            OpenItem(SphereSectionSample);
            Settings(1);
            // An opened graph brings its own ranges, so the panel shows the sphere section's full
            // turn in u and half turn in v rather than the value set above.
            Assert.Equal("[0;2π]", Text("textViewRangeU"));
            Assert.Equal("[0;π]", Text("textViewRangeV"));
            // Defaults and then Sample2 reset the ranges and the graph for later tests.
            app.Tap("cmdSetDefaults", "cmdSettingsCancel");
            OpenItem(Sample2);
        }

        [Fact]
        public void DefaultsResetTheTabShown()
        {
            Settings(0);
            Progress("seekBarSurface", 50);
            // The legend switch is tapped before defaults so the test can see defaults turn it
            // back on along with the surface opacity.
            app.Tap("switchLegend", "cmdSetDefaults");
            // 17 % shows and the game's alpha is 0.17, the default, not the 50 set just before.
            Assert.Equal("17 %", Text("textViewSurface"));
            Assert.Equal(0.17f, app.Game.SolidAlphaF);
            Assert.True(app.View<Switch>("switchLegend").Checked);
            app.Tap("cmdSettingsCancel");
        }

        [Fact]
        public void ShareWritesAPhotoAndOffersIt()
        {
            OpenItem(Sample2);
            // Earlier output is dropped first, so Single below sees only lines written by this
            // share and fails unless there is exactly one SEND line.
            app.TakeOutput();
            app.Tap("cmdShare");

            string line = app.TakeOutput().Split('\n').Single(l => l.Contains("action.SEND type=image/jpeg"));
            string path = line.Substring(line.IndexOf("stream=file:///") + 15).Trim();
            // A JPEG file begins with the bytes FF D8, its start-of-image marker.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(path).Take(2));
            var window = app.Game.Window.ClientBounds;
            app.Game.GameThreadContext.Send(_ =>
            {
                using (var texture = Texture2D.FromFile(app.Game.GraphicsDevice, path))
                {
                    // The image is loaded on the game thread with the game's GraphicsDevice and
                    // must match the window's client size, so the photo covers the whole window.
                    Assert.Equal((window.Width, window.Height), (texture.Width, texture.Height));
                }
            }, null);
            // The photo is deleted so shared files do not pile up across runs.
            File.Delete(path);
        }

        [Fact]
        public void SaveKeepsAGraphOfGOnly()
        {
            // rb_FN2 switches to g right after AC and rb_FN1, so f stays empty and g gets x*x, as
            // the null check on f confirms.
            Plot(1, "rb_FN2", "button_const_x", "button_mul", "button_const_x");
            Assert.Null(app.Game.CurrentFunctionF);

            app.Tap("cmdAdd");
            var name = app.View<EditText>("etName");
            app.Act(() => name.Text = "");
            // With an empty name the save button is disabled and the Done key is not handled,
            // returning false.
            Assert.False(app.View<Button>("save").Enabled);
            app.Act(() => Assert.False(name.OnEditorAction(ImeAction.Done)));
            app.Act(() => name.Text = "Only g");
            app.Tap("save");
            app.Tap("cmdAdd");
            name = app.View<EditText>("etName");
            app.Act(() => name.Text = "Only g by Done");
            // Done with a name saves as well and returns true, so two items are added in all.
            app.Act(() => Assert.True(name.OnEditorAction(ImeAction.Done)));

            // Settings.Load reads the saved file again, so the check covers what was written, not
            // just what is held in memory.
            var saved = Graph3D.Settings.Load().StoreItems.TakeLast(2).ToArray();
            Assert.Equal(new[] { "Only g", "Only g by Done" }, saved.Select(i => i.Name));
            Assert.All(saved, i => Assert.True(i.ExpressionF == null && i.ExpressionG.FnType == FunctionType.FuncFX && i.Date != null));
        }

        [Fact]
        public void OpenShowsTheGraphAndItsFormulas()
        {
            app.Tap("cmdHome", "tableRowOpen");
            // The open button stays disabled until a row is picked.
            Assert.False(app.View<Button>("cmdOpen").Enabled);
            Select("docList", Sample2);
            app.Tap("cmdOpen");

            var item = Graph3D.Settings.Current.StoreItems[Sample2];
            // Assert.Same checks that the game draws the stored instance itself, not a copy.
            Assert.Same(item.ExpressionF, app.Game.CurrentFunctionF);
            Assert.Equal(CalculatorMode.Cart3D, ViewModelLocator.SharedLocator.Function.Mode);
            var parser = new xFunc.Maths.Parser();
            // Both formulas are parsed and printed again, so they compare equal even if their
            // texts differ in spacing or form.
            Assert.Equal(parser.Parse(item.ExpressionF.ZFunction).ToString(), parser.Parse(ViewModelLocator.SharedLocator.Function.ExpressionF.ToString()).ToString());
            Assert.Null(Device.FindVisible("docList"));
        }

        [Fact]
        public void DeleteAsksFirst()
        {
            OpenItem(Sample2);
            app.Tap("cmdAdd");
            var name = app.View<EditText>("etName");
            app.Act(() => name.Text = "To delete");
            // A copy of Sample2 is saved under a known name; since it is added last, it is found
            // at the last row.
            app.Tap("save", "cmdHome", "tableRowOpen");
            int last = Graph3D.Settings.Current.StoreItems.Count - 1;
            Select("docList", last);

            app.Tap("deleteBtn");
            // The negative button keeps the item; only the positive one deletes it, and the
            // deletion is checked in the reloaded file.
            app.Act(() => Device.Dialog.PerformButton("negative"));
            Assert.Equal("To delete", Graph3D.Settings.Current.StoreItems[last].Name);
            app.Tap("deleteBtn");
            app.Act(() => Device.Dialog.PerformButton("positive"));
            Assert.DoesNotContain(Graph3D.Settings.Load().StoreItems, i => i.Name == "To delete");
            // With the selected row gone, nothing is selected and Open is disabled again.
            Assert.False(app.View<Button>("cmdOpen").Enabled);
            app.Tap("cmdCancel");
        }

        [Fact]
        public void LastGraphIsKeptWhenTheAppCloses()
        {
            // The game saves the last graph as it closes.
            Action exiting = () => typeof(Game).GetMethod("OnExiting", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app.Game, new object[] { app.Game, new ExitingEventArgs() });
            Plot(1, "button_const_x", "button_add", "button_7");
            exiting();

            // Load reads the file written by OnExiting, so equal formulas show that the last graph
            // was saved.
            Assert.Equal(app.Game.CurrentFunctionF.ZFunction, Graph3D.Settings.Load().LastFunctionF.ZFunction);

            // A parametric curve drawn in DEG keeps its unit.
            Unit(0);
            Plot(5, "button_const_x", "rb_FN2", "button_const_x");
            exiting();
            var kept = Graph3D.Settings.Load().LastFunctionF;
            // RAD is put back before the assertion so that a failing check does not leave DEG for
            // later tests.
            Unit(1);
            Assert.Equal(xFunc.Maths.Expressions.AngleMeasurement.Deg, kept.AngleMeasurement);
        }

        [Fact]
        public void AboutSendsMailReviewsDonatesUnpaidAndShowsThePage()
        {
            app.Tap("cmdHome", "tableRowAbout");
            app.TakeOutput();
            // The four buttons are tapped in turn, one of them opens a dialog answered with the
            // positive button, and Settle is called before the output is read.
            app.Tap("feedbackBtn", "reviewBtn", "facebookBtn", "donateBtn");
            app.Act(() => Device.Dialog.PerformButton("positive"));
            AppFixture.Settle();

            string output = app.TakeOutput();
            // The output is expected to show a mail link, a store page, a web page and an unpaid
            // purchase.
            Assert.Contains("mailto:feedback@mathapp.example", output);
            Assert.Contains("market://details?id=", output);
            Assert.Contains("VIEW https://fb.me/example-page", output);
            Assert.Contains("cappuccino: not purchased", output);
            Assert.Matches(@"^v\d", Text("textVersionStamp"));
        }

        [Fact]
        public void ReviewPromptComesAfterThreeUsesAndThreeDays()
        {
            // The first use is set 3.1 days back, just past the three days in the test's name.
            long first = DateTime.UtcNow.AddDays(-3.1).Ticks;
            // The state file is written before Run so the audit reads this history, not the one
            // left by earlier runs.
            File.WriteAllLines(AndroidPlaystoreAudit.StateFile, new[] { first.ToString(), "2", "0", "False" });
            app.TakeOutput();
            app.Act(() => AndroidPlaystoreAudit.Instance.Run(Device.CurrentActivity));

            // The prompt offers a neutral remind-later button; the positive one then opens the
            // store page.
            Assert.Contains("[neutral: Remind me later]", app.TakeOutput());
            app.Act(() => Device.Dialog.PerformButton("positive"));
            Assert.Contains("market://details?id=", app.TakeOutput());
        }
    }
}
