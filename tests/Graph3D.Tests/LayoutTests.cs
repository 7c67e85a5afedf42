using Android.Widget;
using Xunit;
using ResId = Graph3D.Android.Resource.Id;

namespace Graph3D.Tests
{
    /// <summary>
    /// The calculator's mode list takes its rows from its adapter's layouts.
    /// </summary>
    [Collection("App")]
    public class LayoutTests
    {
        private readonly AppFixture app;

        public LayoutTests(AppFixture app)
        {
            this.app = app;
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
