/*
 * Checks the launched app's main page: the fixed Devices, Manual and Settings tabs, the Browser
 * and Player tabs present exactly when their settings say so, every service running and the
 * autoscan the fixture waited for.
 */
using System.Linq;
using GarreTra.Pages;
using Xamarin.Forms;
using Xunit;

namespace GarreTra.Tests
{
    [Collection(AppCollection.Name)]
    public class AppStartTests
    {
        private readonly AppFixture app;

        public AppStartTests(AppFixture app) => this.app = app;

        [Fact]
        public void Launched_app_shows_its_tabs_runs_every_service_and_began_the_autoscan()
        {
            var main = Assert.IsType<MainPage>(app.App.MainPage);
            var tabs = main.Children.Select(p => p.Title).ToArray();

            // Browser and Player are filtered out before comparing because their presence depends
            // on settings, which the next two asserts check.
            Assert.Equal(new[] { "Devices", "Manual", "Settings" }, tabs.Where(t => t != "Browser" && t != "Player"));
            Assert.Equal(app.App.Settings.ShowWebBrowser, tabs.Contains("Browser"));
            Assert.Equal(app.App.Settings.ShowPlayer, tabs.Contains("Player"));
            Assert.True(app.App.AllServicesRunning);
            Assert.True(app.AutoscanBegan);
        }
    }
}
