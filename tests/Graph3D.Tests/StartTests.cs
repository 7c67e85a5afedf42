using Android.Widget;
using Xunit;

namespace Graph3D.Tests
{
    [Collection("App")]
    public class StartTests
    {
        private readonly AppFixture app;

        public StartTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void StartShowsTheLastGraphAndTheCalculatorComputes()
        {
            Assert.Equal(Settings.Current.LastFunctionF.ZFunction, app.Game.CurrentFunctionF.ZFunction);

            app.Tap("cmdHome", "tableRowFunction");
            var mode = app.View<Spinner>("spinner_mode");
            app.Act(() => mode.SetSelection(0));
            app.Tap("button_ac", "button_2", "button_add", "button_3", "button_save");

            Assert.Equal("=5", app.View<TextView>("tv_result_value").Text);
        }
    }
}
