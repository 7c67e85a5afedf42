/*
 * Starts the app as a game activity. It sets up services and keyboard tracking, creates a
 * Graph3DGame, shows the game's view and runs it. On tablets it first asks for landscape and skips
 * all setup until an OnCreate finds landscape already requested. When the game reports
 * Initialized, a full-screen frame is added over the game view and a MainFragment is placed in it,
 * so the fragment UI sits above the rendering. Keyboard changes and back presses are passed on
 * through the MvvmLight messenger instead of being handled here.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using GalaSoft.MvvmLight.Ioc;
using Graph3D.Interfaces;
using Android.Graphics;
using GalaSoft.MvvmLight.Messaging;
using Android.Util;
using Graph3D.Android.Services;
using Plugin.InAppBilling;
using AuditApp.Android;
using Android.Net;
using Environment = Android.OS.Environment;

namespace Graph3D.Android
{
    [Activity(Label = "Visual Math 4D"
        , MainLauncher = true
        , Icon = "@drawable/icon"
        , Theme = "@style/MyTheme.Splash"
        , NoHistory = false
        , AlwaysRetainTaskState = false
        , ScreenOrientation = ScreenOrientation.SensorPortrait
        , WindowSoftInputMode = SoftInput.AdjustPan
        , LaunchMode = global::Android.Content.PM.LaunchMode.SingleInstance
    )]
    public class MainActivity : Microsoft.Xna.Framework.AndroidGameActivity
    {
        private bool isKeyboardVisible;

        public bool IsKeyboardVisible
        {
            get { return isKeyboardVisible; }
            set
            {
                // Only an actual change sends KeyboardChanged, so repeated layout passes with the
                // same state send nothing.
                if (isKeyboardVisible != value)
                {
                    isKeyboardVisible = value;
                    Messenger.Default.Send<string>("KeyboardChanged");
                }
            }
        }
        protected override void OnCreate( Bundle savedInstanceState)
        {
 
            base.OnCreate(savedInstanceState);
            
            // Returning below skips everything after it, including creating the game, so that
            // OnCreate shows nothing.
            if (DeviceHelper.IsTablet(this))
            {
                if (this.RequestedOrientation != ScreenOrientation.Landscape)
                {
                    DeviceHelper.RequestLandscape(this);
                    return;
                }
            }

            // The check stops a later OnCreate from registering IFeedbackService a second time.
            if (SimpleIoc.Default.IsRegistered<IFeedbackService>() == false)
            {
                SimpleIoc.Default.Register<IFeedbackService>(() => new FeedbackService());
            }

            // Keep the soft keyboard hidden when the window gets focus
            this.Window.SetSoftInputMode(SoftInput.StateAlwaysHidden | SoftInput.AdjustPan);

            // Listen for window resize ( keyboard input )
            View rootView = Window.DecorView.FindViewById(global::Android.Resource.Id.Content);
            if (rootView != null)
            {
                rootView.ViewTreeObserver.GlobalLayout += (s, e) =>
                {
                    var r = new Rect();
                    Window.DecorView.GetWindowVisibleDisplayFrame(r);

                    // Threshold for keyboard to appear on screen
                    int threshold = 100;

                    DisplayMetrics dm = rootView.Resources.DisplayMetrics;

                    // The gap between the content view's bottom and the visible frame's bottom is
                    // the height covered by the keyboard.
                    int heightDiff = rootView.Bottom - r.Bottom;

                    // The cut-off is 100 density-independent pixels. For example, with density 2.0
                    // the cut-off is 200 pixels, so a keyboard covering 600 pixels gives true and
                    // a 48-pixel gap gives false.
                    IsKeyboardVisible = (heightDiff > (threshold * dm.Density));
                };
            }

            Graph3DGame game = new Graph3DGame();
            game.IsPhone = DeviceHelper.IsTablet(this) == false;

            game.Initialized += (object sender, EventArgs e) =>
            {
                Title = string.Empty;
                ActionBar?.Hide();

                FrameLayout frame = new FrameLayout(this);
                // The frame needs an id so the fragment transaction below can name it as the
                // container.
                frame.Id = 1001;                // Random Id
            
                this.AddContentView(frame, new ViewGroup.LayoutParams(
                    Resources.DisplayMetrics.WidthPixels,
                    Resources.DisplayMetrics.HeightPixels ));

                // Show the main fragment in the frame
                string tag = "xyz";
                FragmentTransaction transaction = FragmentManager.BeginTransaction();
                var mainFragment = new Fragments.MainFragment();
                transaction.Add(frame.Id, mainFragment, tag);
                transaction.Commit();
            };

            // The game exposes its Android view as a service. That view is set as the content
            // before Run, so the frame added later on Initialized lies on top of it.
            var view = (View)game.Services.GetService(typeof(View));

            SetContentView(view);
            AndroidPlaystoreAudit.Instance.Run(this);
            game.Run();
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // In-app purchase results arrive here and are forwarded to the billing plugin.
            InAppBillingImplementation.HandleActivityResult(requestCode, resultCode, data);
        }

        public override void OnBackPressed()
        {
            // Base is not called, so Back does not close the activity. Subscribers to
            // BackPressedMessage decide what it does.
            Messenger.Default.Send(new BackPressedMessage());
        }
    }
}
