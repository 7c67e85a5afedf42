/*
 * Checks that the app, as started by the shared fixture, shows the f formula that the saved
 * settings keep as the last graph.
 */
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
        public void StartShowsTheLastGraph()
        {
            Assert.Equal(Settings.Current.LastFunctionF.ZFunction, app.Game.CurrentFunctionF.ZFunction);
        }
    }
}
