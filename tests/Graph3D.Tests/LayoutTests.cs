using System;
using Android.App;
using Android.Host;
using Android.Widget;
using Graph3D.Android.Fragments;
using Graph3D.ViewModels;
using xFunc.Maths;
using xFunc.Maths.Expressions;
using Xunit;
using ResId = Graph3D.Android.Resource.Id;

namespace Graph3D.Tests
{
    /// <summary>
    /// Each fragment runs its own OnCreate and OnCreateView on its layout, which looks up every id
    /// it uses and casts it; lists take their rows from their adapters' layouts.
    /// </summary>
    [Collection("App")]
    public class LayoutTests
    {
        private readonly AppFixture app;

        public LayoutTests(AppFixture app)
        {
            this.app = app;
        }

        [Theory]
        [InlineData(typeof(AboutFragment), null)]
        [InlineData(typeof(ColorsFragment), null)]
        [InlineData(typeof(ConstantsFragment), "listView")]
        [InlineData(typeof(MatrixFragment), null)]
        [InlineData(typeof(OpenFragment), "docList")]
        [InlineData(typeof(RangesFragment), null)]
        [InlineData(typeof(ResultsFragment), "resultsList")]
        [InlineData(typeof(SaveFragment), null)]
        [InlineData(typeof(SettingsFragment), null)]
        [InlineData(typeof(VectorFragment), null)]
        public void FragmentCreatesItsView(Type type, string list)
        {
            // The table of values, as FunctionFragment.ShowResults makes it.
            var fragment = type == typeof(ResultsFragment)
                ? new ResultsFragment(new ResultsTableViewModel(new Processor().Parse("x^2"), AngleMeasurement.Radian))
                : (Fragment)Activator.CreateInstance(type);
            var activity = Device.CurrentActivity;
            app.TakeOutput();

            // Into the activity's content, as MainActivity adds its main fragment.
            app.Act(() => activity.FragmentManager.BeginTransaction().Add(global::Android.Resource.Id.Content, fragment).Commit());
            try
            {
                string output = app.TakeOutput();
                Assert.True(fragment.View != null && !output.Contains("[error]"), output);
                if (list != null)
                {
                    var rows = fragment.View.FindViewById<ListView>(Device.Id(list));
                    Assert.True(rows.ChildCount > 0 && rows.ChildCount == rows.Adapter.Count, list + " has no rows");
                }
            }
            finally
            {
                app.Act(() => fragment.View?.Parent?.RemoveView(fragment.View));
            }
        }

        [Fact]
        public void CalculatorListsEveryMode()
        {
            // The main fragment and the calculator are the app's own (they need the game); the
            // mode list's rows come from SpinnerItemHeader and SpinnerItem.
            app.Tap("cmdHome", "tableRowFunction");
            var spinner = app.View<Spinner>("spinner_mode");
            app.Act(() =>
            {
                Assert.True(spinner.Adapter.Count > 1);
                for (int i = 0; i < spinner.Adapter.Count; i++)
                {
                    var row = spinner.Adapter.GetDropDownView(i, null, spinner);
                    Assert.NotEmpty(row.FindViewById<TextView>(ResId.titleLabel).Text);
                    Assert.True(i == 0 || row.FindViewById<TextView>(ResId.descriptionLabel).Text.Length > 0);
                }
            });
        }
    }
}
