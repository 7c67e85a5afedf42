/*
 * Drives the calculator screen end to end through the shared app. Each test opens the function
 * panel in a mode, types keys as taps on visible views, presses `=`, then reads back the result
 * line, the results table or the edited formula. Every UI step goes through AppFixture.Act, which
 * waits for the UI thread to idle before and after, so each read sees the finished state. Results
 * are computed on a task, so Result, Rows and WaitFor poll instead of reading once.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Android.Host;
using Android.Views;
using Android.Widget;
using Graph3D.Android;
using Graph3D.Android.Adapters;
using Graph3D.ViewModels;
using Xunit;

namespace Graph3D.Tests
{
    /// <summary>
    /// The Calculator jobs (J8-J13) through the keypad, the action popup and the result views.
    /// </summary>
    [Collection("App")]
    public class CalculateJobTests
    {
        /// <summary>
        /// One app instance serves the whole "App" collection. xUnit runs the tests of a collection
        /// one at a time, and whatever one test leaves on screen is where the next one starts.
        /// </summary>
        private readonly AppFixture app;

        public CalculateJobTests(AppFixture app)
        {
            this.app = app;
        }

        private FunctionViewModel Function => ViewModelLocator.SharedLocator.Function;

        /// <summary>Opens the calculator in the given mode with an empty formula.</summary>
        private void Open(int mode = 0)
        {
            // cmdHome opens the side menu and tableRowFunction opens the function panel, whichever
            // screen the previous test left.
            app.Tap("cmdHome", "tableRowFunction");
            var spinner = app.View<Spinner>("spinner_mode");
            // SetSelection runs inside Act, so the mode change, with its relabelling of tabs and
            // keys, finishes before any key is tapped.
            app.Act(() => spinner.SetSelection(mode));
            Keys("button_ac");
            // Discards earlier output, so assertions on TakeOutput only see what this test
            // printed.
            app.TakeOutput();
        }

        /// <summary>Taps the keys one after another.</summary>
        private void Keys(params string[] ids)
        {
            // All keys are clicked inside one Act, so the UI thread does not settle between them.
            // Each id is looked up again because an earlier key may change which views are
            // visible.
            app.Act(() =>
            {
                foreach (var id in ids)
                {
                    // `?.` yields null when the id is not on screen, and Assert.True fails on a
                    // null bool?, so a missing key reports its id.
                    Assert.True(Device.FindVisible(id)?.PerformClick(), id + " did not take the tap");
                }
            });
        }

        /// <summary>A short press of a cursor key (a long one repeats).</summary>
        private void Cursor(string id)
        {
            var key = app.View<View>(id);
            app.Act(() =>
            {
                // Down and Up back to back count as one short press; holding Down longer makes the
                // key repeat.
                key.PerformTouch(MotionEventActions.Down, 0, 0);
                key.PerformTouch(MotionEventActions.Up, 0, 0);
            });
        }

        private void Menu(int itemId)
        {
            // fv_Mode opens the action popup, whose item is then clicked through the menu the
            // device keeps for it.
            Keys("fv_Mode");
            app.Act(() => Assert.True(Device.Menu.PerformMenuItemClick(itemId)));
        }

        private string Text(string id)
        {
            var view = app.View<TextView>(id);
            string text = null;
            app.Act(() => text = view.Text);
            return text;
        }

        /// <summary>Types the keys on an empty formula, then `=`.</summary>
        private string Compute(params string[] keys)
        {
            // button_ac goes first so the keys start on an empty formula. For example,
            // ("button_1", "button_div2", "button_0") becomes AC, 1, ÷, 0.
            Keys(keys.Prepend("button_ac").ToArray());
            return Result();
        }

        /// <summary>`=`, then the result line once it is computed.</summary>
        private string Result()
        {
            Keys("button_save");
            // The result is ready once the view model has stopped calculating and holds a
            // ResultValue.
            WaitFor(() => !Function.IsCalculating && Function.ResultValue != null);
            return Text("tv_result_value");
        }

        /// <summary>Checks the condition on the UI thread until it holds, for up to 20 s.</summary>
        private void WaitFor(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            bool ready = false;
            // After 20 s the loop ends without throwing, and the caller's next assertion then
            // fails on whatever is shown.
            while (!ready && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                // Each check runs in its own Act, so the UI thread settles between checks and no
                // extra sleep is needed.
                app.Act(() => ready = done());
            }
        }

        private string[] Rows()
        {
            // Several roots open the table once the solve's task ends.
            WaitFor(() => Device.FindVisible("resultsList") != null);
            var list = app.View<ListView>("resultsList");
            var adapter = (ResultsAdapter)list.Adapter;
            // Each row joins x, y and z with spaces, and Trim drops the trailing space left by an
            // empty part, giving "x=2.00 y=f(x)=4" or "x₁=-1".
            return Enumerable.Range(0, adapter.Count)
                .Select(i => string.Join(" ", adapter[i].FormattedX, adapter[i].FormattedY, adapter[i].FormattedZ).Trim()).ToArray();
        }

        private string Formula()
        {
            string text = null;
            app.Act(() => text = Function.ExpressionF.ToString());
            return text;
        }

        [Fact]
        public void ComputeShowsSpecialValuesSeriesAndIntegrals()
        {
            Open();
            Assert.Equal("=∞", Compute("button_1", "button_div2", "button_0"));
            Assert.Equal("=n.def.", Compute("button_0", "button_div2", "button_0"));
            Assert.Equal("=True", Compute("button_2", "button_functionoperators", "button_nlog", "button_3"));
            // 9^20 is about 1.2158×10^19. The mantissa goes to the result line and the exponent 19
            // to a view of its own.
            Assert.Equal("=1.215766545905693", Compute("button_9", "button_pow", "button_2", "button_0"));
            Assert.Equal("19", Text("tv_result_exponent"));

            // Σ from k=1 to 4 of k²: the cursor starts in the lower bound.
            Keys("button_ac", "button_functionsigma", "button_sum", "button_1");
            // Right moves from the lower bound to the upper one; the second right press moves on
            // to the summand.
            Cursor("button_right");
            Keys("button_4");
            Cursor("button_right");
            Keys("button_functionvariables", "button_k", "button_pow2");
            // 1 + 4 + 9 + 16 = 30.
            Assert.Equal("=30", Result());

            // ∫ from 0 to 2 of x dx: the cursor starts in the upper bound; the result is marked ≈.
            Keys("button_ac", "button_functionsigma", "button_integral", "button_2");
            // Two left presses move from the upper bound to the lower one, and three right presses
            // then pass both bounds into the integrand. The integral of x from 0 to 2 is 2.
            Cursor("button_left");
            Cursor("button_left");
            Keys("button_0");
            Cursor("button_right");
            Cursor("button_right");
            Cursor("button_right");
            Keys("button_const_x");
            Assert.StartsWith("≈2.000000", Result());
        }

        [Fact]
        public void ComputeRejectsAnUnparsableFormulaAndShowsEvaluationErrors()
        {
            Open();
            Keys("button_2", "button_add", "button_save");
            // The dangling + makes the parse fail. The error appears as a dialog printed to the
            // fixture's output, and its positive button closes it so later keys reach the keypad.
            Assert.Contains("[dialog] Invalid Expression [", app.TakeOutput());
            app.Act(() => Device.Dialog.PerformButton("positive"));

            Assert.Equal("=3", Compute("button_3"));
            // k has no value here, so evaluation fails and the line shows Error instead of a
            // number.
            Assert.Equal("Error", Compute("button_functionvariables", "button_k", "button_add", "button_1"));
            // After the failed evaluation there is no answer value, even though the evaluation
            // before it gave 3.
            Assert.Null(Function.AnsValue);
        }

        [Fact]
        public void ComplexResultSwitchesBetweenRectangularAndPolar()
        {
            Open();
            Assert.Equal("=3+4i", Compute("button_3", "button_add", "button_4", "button_functioncomplex", "button_imaginaryunit"));
            // A complex result shows the rectangular/polar switch.
            Assert.Equal(ViewStates.Visible, app.View<View>("rg_complex_mode").Visibility);

            Keys("rb_Polar");
            // |3+4i| = √(9+16) = 5, and atan(4/3) ≈ 53.1301°.
            Assert.Equal("=5∠53.1301°", Text("tv_result_value"));
            Keys("rb_Rectangular");
            Assert.Equal("=3+4i", Text("tv_result_value"));
        }

        [Fact]
        public void SquareRootOfANegativeNumberIsImaginary()
        {
            Open();
            // √(-4) = 2i, which in polar form is 2 at 90°.
            Assert.Equal("=2i", Compute("button_sqrt", "button_sub", "button_4"));
            Keys("rb_Polar");
            Assert.Equal("=2∠90°", Text("tv_result_value"));
            // Switches back to rectangular so later tests start from it.
            Keys("rb_Rectangular");
        }

        [Fact]
        public void FreeVariablesGiveATableOfValues()
        {
            Open();
            Keys("button_const_x", "button_pow2", "button_save");
            // With a free variable, `=` opens a table of sample values instead of a single result;
            // at x = 2, x² = 4.
            Assert.Contains("x=2.00 y=f(x)=4", Rows());
            // cmdSettingsCancel closes the table.
            Keys("cmdSettingsCancel");

            Keys("button_ac", "button_const_x", "button_mul", "button_const_y", "button_save");
            // At x = 2 and y = -3, x·y = -6.
            Assert.Contains("x=2.00 y=-3.00 z=f(x,y)=-6", Rows());
            Keys("cmdSettingsCancel");
        }

        [Fact]
        public void SolveFindsNoneOneTwoOrSeveralRoots()
        {
            // Solve in a graph mode takes the formula into the Calculator.
            Open(1);
            Keys("button_const_x", "button_pow2", "button_sub", "button_4");
            Menu(Resource.Id.menu_solve);
            // Solve has switched the mode spinner back to position 0.
            Assert.Equal(0, app.View<Spinner>("spinner_mode").SelectedItemPosition);
            // x² - 4 = 0 at x = 2 and x = -2, which is shown as ±.
            Assert.Equal("x=±2", Result());

            Keys("button_ac", "button_const_x", "button_sub", "button_2");
            Menu(Resource.Id.menu_solve);
            Assert.Equal("x=2", Result());

            Keys("button_ac", "button_const_x", "button_pow2", "button_add", "button_1");
            Menu(Resource.Id.menu_solve);
            // x² + 1 has no real root.
            Assert.Equal("This Expression is not solvable!", Result());

            Keys("button_ac", "button_const_x", "button_pow", "button_3");
            // The right press leaves the exponent, so "- x" follows x³ instead of joining the 3.
            Cursor("button_right");
            Keys("button_sub", "button_const_x");
            Menu(Resource.Id.menu_solve);
            // x³ - x has the three roots -1, 0 and 1, which go to the table that opens after `=`.
            Keys("button_save");
            Assert.Equal(new[] { "x₁=-1", "x₂=0", "x₃=1" }, Rows());
            Keys("cmdSettingsCancel");
        }

        [Fact]
        public void SimplifyRewritesTheFormulaAndLeavesABrokenOne()
        {
            Open();
            // 2, 3 and x multiplied together, then times 1 plus 0, fold to 6x.
            Keys("button_2", "button_mul", "button_lr_or", "button_3", "button_mul", "button_const_x", "button_rr_or",
                "button_mul", "button_1", "button_add", "button_0");
            Menu(Resource.Id.menu_simplify);
            Assert.Equal("6x", Formula());

            Keys("button_ac", "button_const_x", "button_sub");
            Menu(Resource.Id.menu_simplify);
            // "x-" does not parse, so simplify leaves the formula as typed.
            Assert.Equal("x-", Formula());
        }

        [Fact]
        public void DeriveOffersTheVariablesOfTheMode()
        {
            Open();
            Keys("button_const_x", "button_pow2");
            Menu(Resource.Id.menu_deriveX);
            // d/dx of x² is 2x.
            Assert.Equal("2x", Formula());

            // Polar: the x key gives θ and the menu offers d/dθ.
            Open(3);
            Keys("button_functiontrig", "button_sin", "button_const_x");
            Menu(Resource.Id.menu_deriveTheta);
            Assert.Equal("cos(θ)", Formula());

            // Param3D: the keys give u and v and the menu offers d/du.
            Open(6);
            Keys("button_const_x", "button_pow2", "button_mul", "button_const_y");
            Menu(Resource.Id.menu_deriveU);
            // d/du of u²·v is 2u·v, with v held constant.
            Assert.Equal("2u*v", Formula());
            // The popup printed for mode 6 lists no d/dx item.
            Assert.DoesNotContain("menu_deriveX", app.TakeOutput());
            // Returns to mode 0 for the tests that follow.
            Open();
        }
    }
}
