/*
 * Exercises the side menu and the formula editor through the views. Taps, short cursor presses,
 * spinner changes and number-picker changes each run in their own AppFixture.Act, so the UI thread
 * settles between steps. Most checks read the view model's formula text directly. Checks that need
 * a computed value poll with Soon, because the result comes from a task. These tests share the app
 * with the calculator tests, so each one opens the panel, picks a mode and clears the formula, and
 * most clear it again at the end.
 */
using System.Linq;
using System.Threading;
using Android.Host;
using Android.Views;
using Android.Widget;
using Graph3D.Android;
using Graph3D.ViewModels;
using xFunc.Maths;
using Xunit;

namespace Graph3D.Tests
{
    /// <summary>
    /// The side menu and the formula editor (jobs J0-J7), driven through the views as the host does.
    /// </summary>
    [Collection("App")]
    public class EditorJobTests
    {
        /// <summary>
        /// Shared by the "App" collection, so these tests run one at a time against the same
        /// screen.
        /// </summary>
        private readonly AppFixture app;

        public EditorJobTests(AppFixture app)
        {
            this.app = app;
        }

        private static FunctionViewModel Function => ViewModelLocator.SharedLocator.Function;

        /// <summary>The result line, once it starts with the given text (it is computed on a task).</summary>
        private string Result(string start)
        {
            // `as TextView` with `?.` reads null while the result view is not shown, and Soon
            // keeps polling until it appears.
            return Soon(() => (Device.FindVisible("tv_result_value") as TextView)?.Text, r => r.StartsWith(start));
        }

        private string Soon(System.Func<string> read, System.Func<string, bool> done)
        {
            string value = null;
            // Makes up to 50 reads, each after the UI thread settles. A value that never satisfies
            // done is still returned, so the caller's assertion shows what was there.
            for (int i = 0; i < 50 && (value == null || !done(value)); i++)
            {
                app.Act(() => value = read());
            }
            return value;
        }

        private void OpenCalculator(int mode)
        {
            app.Tap("cmdHome", "tableRowFunction");
            Select("spinner_mode", mode);
            // AC leaves an empty formula in the chosen mode.
            app.Tap("button_ac");
        }

        private void Select(string id, int position)
        {
            var spinner = app.View<Spinner>(id);
            app.Act(() => spinner.SetSelection(position));
        }

        /// <summary>Taps keys; "&gt;" and "&lt;" are short presses of the cursor-right and -left keys.</summary>
        private void Keys(params string[] ids)
        {
            foreach (var id in ids)
            {
                // Each key is its own tap, with settling between taps, so a key may rely on views
                // opened by the key before it, such as a picker's cmdAdd.
                if (id != ">" && id != "<")
                {
                    app.Tap(id);
                    continue;
                }
                // ">" and "<" send a down and an up at once: a short press moves the cursor one
                // step, without the repeat of a held key.
                var key = app.View<View>(id == ">" ? "button_right" : "button_left");
                app.Act(() =>
                {
                    key.PerformTouch(MotionEventActions.Down, 0, 0);
                    key.PerformTouch(MotionEventActions.Up, 0, 0);
                });
            }
        }

        [Fact]
        public void SideMenuOpensEachPanelAndBackClosesIt()
        {
            foreach (var (row, id) in new[] { ("tableRowOpen", "docList"), ("tableRowSettings", "moreViewTabLayout"), ("tableRowAbout", "feedbackBtn") })
            {
                // Opens a panel from the side menu and checks that its view is on screen.
                app.Tap("cmdHome", row);
                app.View<View>(id);
                // The first back press closes the panel. With nothing left open, the second sends
                // the activity to the back, which the host prints.
                app.Act(() => Device.CurrentActivity.OnBackPressed());
                app.Act(() => Assert.Null(Device.FindVisible(id)));
                app.TakeOutput();
                app.Act(() => Device.CurrentActivity.OnBackPressed());
                Assert.Contains("[activity] moved to back", app.TakeOutput());
                // The menu closed by its overlay gives the graph's controls back, as Home does.
                app.Tap("cmdHome", "gridDisableView");
                app.View<View>("cmdAdd");
            }
        }

        [Fact]
        public void ModeRelabelsTheTabsAndTheVariableKeys()
        {
            OpenCalculator(3);
            // In mode 3 the first tab reads f(θ) and the y key is disabled.
            Assert.Equal("f(θ)", app.View<RadioButton>("rb_FN1").Text);
            Assert.False(app.View<View>("button_const_y").Enabled);
            Keys("button_const_x");
            Assert.Equal("θ", Function.ExpressionF.ToString());

            Select("spinner_mode", 6);
            Assert.Equal("z(u,v)", app.View<RadioButton>("rb_FN3").Text);
            // Changing the mode empties the formula.
            Assert.Equal(string.Empty, Function.ExpressionF.ToString());
            Keys("button_const_x", "button_add", "button_const_y");
            Assert.Equal("u+v", Function.ExpressionF.ToString());
            app.Tap("button_ac");
        }

        [Fact]
        public void EachTabEditsItsOwnFunctionAfterAModeWithoutH()
        {
            OpenCalculator(5);
            Select("spinner_mode", 1);
            // Each tab button switches which function the keys edit. Returning to FN1 continues
            // after its 2, so F reads 25, while G got 4 and H got 3.
            Keys("button_2", "rb_FN3", "button_3", "rb_FN2", "button_4", "rb_FN1", "button_5");
            Assert.Equal("25", Function.ExpressionF.ToString());
            Assert.Equal("4", Function.ExpressionG.ToString());
            Assert.Equal("3", Function.ExpressionH.ToString());
            app.Tap("button_ac");
        }

        [Fact]
        public void KeypadTemplatesCursorAndDeleteBuildTheFormula()
        {
            OpenCalculator(0);
            Keys("button_2", "button_3");
            var left = app.View<View>("button_left");
            // One left press puts the cursor between 2 and 3, so backspace deletes the 2 and the 4
            // lands before the 3, giving 43.
            app.Act(() =>
            {
                left.PerformTouch(MotionEventActions.Down, 0, 0);
                left.PerformTouch(MotionEventActions.Up, 0, 0);
            });
            Keys("button_backspace", "button_4", "button_save");
            Assert.Equal("=43", Result("=43"));

            // Π goes with the third delete; the cursor stays after the 7.
            Keys("button_ac", "button_7", "button_functionsigma", "button_product", "button_backspace", "button_backspace", "button_backspace", "button_3", "button_save");
            Assert.Equal("=73", Result("=73"));

            // A counter whose name was deleted leaves the next sum and derivative their letters.
            Keys("button_ac", "button_functionsigma", "button_product", "button_backspace", "button_backspace", ">", ">",
                "button_functionsigma", "button_sum", "button_functionsigma", "button_derivative");
            // In the expected text the product's counter is left empty, while the nested sum keeps
            // k and the derivative keeps x.
            Assert.Equal("product(, (sum(, (derivative(, x)), , 1, k)), , 1, )", Function.ExpressionF.ToString());

            // A held cursor key repeats on the UI thread, between its other work, never during it.
            Keys(new[] { "button_ac" }.Concat(Enumerable.Repeat("button_1", 15)).ToArray());
            // Down without Up holds the key; the 700 ms wait lets the repeat start.
            app.Act(() => left.PerformTouch(MotionEventActions.Down, 0, 0));
            Thread.Sleep(700);
            app.Act(() =>
            {
                // Both reads and the 600 ms sleep run in one UI-thread action, so a repeat cannot
                // move the cursor between them and the index must match.
                int index = InputExtensions.GetCursorIndex(Function.ExpressionF);
                Thread.Sleep(600);
                Assert.Equal(index, InputExtensions.GetCursorIndex(Function.ExpressionF));
            });
            // Releasing the key ends the repeat before the next step.
            app.Act(() => left.PerformTouch(MotionEventActions.Up, 0, 0));

            // The degree sign is drawn by the game too (the formula font lacked it).
            Keys("button_ac", "button_2", "button_functioncomplex", "button_rad", "button_9", "button_0", "button_functioncomplex", "button_deg", "button_save");
            // The rad and deg keys go into the formula, and the whole entry evaluates to 2i.
            Assert.Equal("=2i", Result("=2i"));

            // x² after 2x3 squares the 3 alone; after the 12 of 12+√4+√9 it keeps both roots.
            Keys("button_ac", "button_2", "button_const_x", "button_3", "button_pow2");
            // x² squares only the item just before the cursor, here the 3.
            Assert.Equal("2x3^2", Function.ExpressionF.ToString());
            Keys("button_ac", "button_1", "button_2", "button_add", "button_sqrt", "button_4", ">", "button_add", "button_sqrt", "button_9", ">",
                "<", "<", "<", "<", "<", "<", "<", "<", "button_pow2", "button_save");
            // Eight left presses reach the end of 12, so x² squares it: 12² + √4 + √9 = 144 + 2 +
            // 3 = 149.
            Assert.Equal("=149", Result("=149"));
            app.Tap("button_ac");
        }

        [Fact]
        public void AngleUnitAppliesToTrigonometry()
        {
            OpenCalculator(0);
            // spinner_rm sets the angle unit; positions 0 and 2 give different values for the same
            // sin(90).
            Select("spinner_rm", 0);
            Keys("button_functiontrig", "button_sin", "button_9", "button_0", "button_save");
            Assert.Equal("=1", Result("=1"));
            Select("spinner_rm", 2);
            // Only the unit changes: `=` is pressed again on the same formula.
            Keys("button_save");
            Assert.StartsWith("=0.98768", Result("=0.98768"));
            // Resets the unit to position 1 for later tests.
            Select("spinner_rm", 1);
            app.Tap("button_ac");
        }

        [Fact]
        public void ConstantFromTheListIsInserted()
        {
            OpenCalculator(0);
            Keys("button_2", "button_mul", "button_constants");
            var list = app.View<ListView>("listView");
            // G's row shows the value that G computes.
            app.Act(() => Assert.StartsWith("≈6.67408 ", list.GetChildAt(5).FindViewById<TextView>(Resource.Id.constant_value).Text));
            // Item 0's value, doubled, gives the 6.28318… read after cmdHide closes the list.
            app.Act(() => list.PerformItemClick(0));
            Keys("cmdHide", "button_save");
            Assert.StartsWith("=6.28318", Result("=6.28318"));
            app.Tap("button_ac");
        }

        [Fact]
        public void InverseMatrixFromThePickerIsComputed()
        {
            OpenCalculator(0);
            // The picker's unchanged size takes four cells, filled row by row: {{4,7},{2,6}}. Its
            // determinant is 4·6 - 7·2 = 10, so the inverse is {{6,-7},{-2,4}}/10.
            Keys("button_functionMatrixAndVectors", "button_inv", "cmdAdd", "button_4", ">", "button_7", ">", "button_2", ">", "button_6", "button_save");
            // The formula is read instead of the result line; Soon waits until the computed matrix
            // has replaced it.
            Assert.Equal("{{(0.6), (-0.7)}, {(-0.2), (0.4)}}", Soon(() => Function.ExpressionF.ToString(), f => f.StartsWith("{")));

            // Delete in the first cell of a matrix before √9 takes the matrix away and leaves the root.
            Keys("button_ac", "button_sqrt", "button_9", "<", "<", "button_functionMatrixAndVectors", "button_matrix", "cmdAdd", "button_backspace", "button_save");
            // Two left presses put the cursor before √9. Backspace in the new matrix's first cell
            // removes the matrix and leaves √9 = 3.
            Assert.Equal("=3", Result("=3"));

            // Delete after a matrix of 2 rows and 3 columns goes into its last cell.
            Keys("button_ac", "button_functionMatrixAndVectors", "button_matrix");
            var rows = app.View<NumberPicker>("numberPickerRows");
            var columns = app.View<NumberPicker>("numberPickerColumns");
            // 2 rows and 3 columns give six cells, filled 1 to 6. The right press after 6 leaves
            // the matrix, the first backspace enters its last cell, and the second deletes the 6,
            // which 7 then replaces.
            app.Act(() => { rows.PerformValueChange(2); columns.PerformValueChange(3); });
            Keys("cmdAdd", "button_1", ">", "button_2", ">", "button_3", ">", "button_4", ">", "button_5", ">", "button_6", ">", "button_backspace", "button_backspace", "button_7", "button_save");
            Assert.Equal("{{1, 2, 3}, {4, 5, 7}}", Soon(() => Function.ExpressionF.ToString(), f => f.StartsWith("{")));
            app.Tap("button_ac");
        }

        [Fact]
        public void VectorFromThePickerIsComputed()
        {
            OpenCalculator(0);
            Keys("button_functionMatrixAndVectors", "button_vector");
            var size = app.View<NumberPicker>("numberPickerSize");
            // With size 3, {1,2,3}·3 = {3,6,9}, again read from the formula once `=` has replaced
            // it.
            app.Act(() => size.PerformValueChange(3));
            Keys("cmdAdd", "button_1", ">", "button_2", ">", "button_3", ">", "button_mul", "button_3", "button_save");
            Assert.Equal("{3, 6, 9}", Soon(() => Function.ExpressionF.ToString(), f => f.StartsWith("{3")));
            app.Tap("button_ac");
        }

        [Fact]
        public void PiecewiseFunctionTakesTheTrueCondition()
        {
            OpenCalculator(0);
            Keys("button_functionoperators", "button_multicondition", "cmdAdd",
                "button_1", ">", "button_2", "button_functionoperators", "button_nlog", "button_1", ">",
                "button_5", ">", "button_2", "button_functionoperators", "button_opow", "button_1", "button_save");
            // The keys give value 1 with a condition typed through nlog, then value 5 with one
            // typed through opow; only the second condition holds, so the result is 5.
            Assert.Equal("=5", Result("=5"));
            app.Tap("button_ac");
        }
    }
}
