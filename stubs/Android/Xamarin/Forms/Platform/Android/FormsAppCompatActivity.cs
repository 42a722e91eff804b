// Stand-in for Xamarin.Forms.Platform.Android.FormsAppCompatActivity: the activity that shows a Forms
// Application, headless. LoadApplication hands the Application to the headless platform (pages shown,
// alerts answered); the activity lifecycle drives the Application's: the first OnStart sends Start,
// OnStop sends Sleep, and an OnStart after a stop sends Resume. An intent that views a link (the
// launching one and each new one) is passed to the Application as an app link. The back button goes to
// the shown page first, and does the activity's default only if the page does not handle it.
using Android.App;
using Android.Content;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        private Application application;
        private bool started;
        private bool stopped;

        protected void LoadApplication(Application application)
        {
            this.application = application;
            HeadlessPlatform.Show(application, this);
            SendAppLink(Intent);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (!started)
            {
                started = true;
                application?.SendStart();
            }
            else if (stopped)
            {
                application?.SendResume();
            }
            stopped = false;
        }

        protected override void OnStop()
        {
            base.OnStop();
            stopped = true;
            application?.SendSleep();
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            SendAppLink(intent);
        }

        public override void OnBackPressed()
        {
            if (application?.MainPage?.SendBackButtonPressed() == true)
                return;
            base.OnBackPressed();
        }

        private void SendAppLink(Intent intent)
        {
            if (intent?.Action != Intent.ActionView || intent.Data == null)
                return;
            application?.SendOnAppLinkRequestReceived(new System.Uri(intent.Data.ToString()));
        }
    }
}
