// Stand-in for what the Forms renderers of Android do for pages, headless: each page the application
// shows (its MainPage, the pages inside it, and pages added to it later) is platform-enabled, so that
// its alerts go out; the MainPage appears when shown and disappears when replaced, and in a multi page
// (TabbedPage) the current page appears and the previous one disappears on a tab change. Alerts
// (Page.DisplayAlert) are printed and answered by the host's setting (AndroidHost.AcceptAlerts).
using System.Collections.Generic;
using System.Linq;
using Android;
using Android.App;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    internal static class HeadlessPlatform
    {
        private static readonly HashSet<Page> tracked = new HashSet<Page>();
        private static readonly Dictionary<MultiPage<Page>, Page> currentPages = new Dictionary<MultiPage<Page>, Page>();
        private static Application application;

        internal static void Show(Application app, Activity activity)
        {
            application = app;
            MessagingCenter.Subscribe<Page, AlertArguments>(activity, Page.AlertSignalName, (page, alert) => AndroidHost.AnswerAlert(alert));
            app.PropertyChanging += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    app.MainPage?.SendDisappearing();
            };
            app.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    ShowMainPage();
            };
            ShowMainPage();
        }

        private static void ShowMainPage()
        {
            var page = application.MainPage;
            if (page == null)
                return;
            AndroidHost.Print($"main page {Describe(page)}");
            Enable(page);
            page.SendAppearing();
        }

        private static void Enable(Page page)
        {
            page.IsPlatformEnabled = true;
            if (!tracked.Add(page))
                return;
            page.ChildAdded += (sender, e) =>
            {
                if (e.Element is Page child)
                    Enable(child);
            };
            if (page is MultiPage<Page> multiPage)
            {
                currentPages[multiPage] = multiPage.CurrentPage;
                multiPage.CurrentPageChanged += (sender, e) => OnCurrentPageChanged(multiPage);
            }
            foreach (var child in ((IElementController)page).LogicalChildren.OfType<Page>())
                Enable(child);
        }

        private static void OnCurrentPageChanged(MultiPage<Page> multiPage)
        {
            currentPages.TryGetValue(multiPage, out var previous);
            var current = multiPage.CurrentPage;
            currentPages[multiPage] = current;
            if (application.MainPage != multiPage)
                return;
            AndroidHost.Print($"tab {Describe(current)}");
            previous?.SendDisappearing();
            current?.SendAppearing();
        }

        private static string Describe(Page page) =>
            page is MultiPage<Page> multiPage
                ? $"{page.GetType().Name} [{string.Join(", ", multiPage.Children.Select(Name))}] on {Name(multiPage.CurrentPage)}"
                : Name(page);

        private static string Name(Page page) => page == null ? "none" : page.Title ?? page.GetType().Name;
    }
}
