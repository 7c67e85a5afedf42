/*
 * Builds the about screen by inflating its layout, wiring the feedback, review, donate and
 * social-page buttons to handlers, and showing the installed version. Donating opens a dialog
 * whose two paid choices each start an in-app billing purchase for a fixed product id. Each
 * purchase connects to the billing service, buys, and then disconnects.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;
using Microsoft.Phone.Tasks;
using Android.Graphics;
using System.Threading.Tasks;
using Plugin.InAppBilling;
using Plugin.InAppBilling.Abstractions;
using Android.App;
using static Graph3D.ViewModels.ViewModelLocator;

namespace Graph3D.Android.Fragments
{
    public class AboutFragment : Fragment
    {
        /// <summary>
        /// Product ids sent to the billing service; they must match the in-app products registered
        /// for the app in the store.
        /// </summary>
        private const string INAPP_PURCHASEMENT_CAPPUCCINO = "com.RalriTo.VisualGraph3D.cappuccino";
        private const string INAPP_PURCHASEMENT_COFFEE = "com.RalriTo.VisualGraph3D.coffee";

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container,
            Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.frag_about, container, false);

            view.FindViewById<Button>(Resource.Id.feedbackBtn).Click += (a, b) => { Feedback(); };
            view.FindViewById<Button>(Resource.Id.reviewBtn).Click += (a, b) => { Review(); };
            view.FindViewById<Button>(Resource.Id.donateBtn).Click += (a, b) => { Donate(); };
            view.FindViewById<ImageButton>(Resource.Id.facebookBtn).Click += (a, b) => { GoToFacebook(); };

            var textView = view.FindViewById<TextView>(Resource.Id.textVersionStamp);

            // If no package info comes back, concatenating the null result leaves just "v" on
            // screen.
            textView.Text = "v" + Context.PackageManager.GetPackageInfo(Context.PackageName, 0)?.VersionName;

            return view;
        }

        private void GoToFacebook()
        {
            var uri = global::Android.Net.Uri.Parse("https://fb.me/example-page");

            var intent = new Intent(Intent.ActionView, uri);

            StartActivity(intent);
        }

        /// <summary>
        /// Opens the app's store listing. Any exception from showing it is caught and ignored, so
        /// the button then does nothing visible.
        /// </summary>
        private void Review()
        {
            try
            {
                var marketplaceDetailTask = new MarketplaceDetailTask();

                marketplaceDetailTask.ContentIdentifier = "com.RalriTo.VisualGraph3D";
                marketplaceDetailTask.ContentType = MarketplaceContentType.Applications;

                marketplaceDetailTask.Show();
            }
            catch
            {
            }
        }

        private void Feedback()
        {
            var emailComposeTask = new EmailComposeTask();

            emailComposeTask.To = "feedback@mathapp.example";
            emailComposeTask.Subject = "Visual Math 4D";
            emailComposeTask.Body = "... very nice App! ;)";
            emailComposeTask.Show();
        }

        private void Donate()
        {
            // Uses the hosting activity as the dialog context. The positive and neutral buttons
            // start different purchases, and Cancel only closes the dialog.
            var alertDialogBuilder = new AlertDialog.Builder(this.Activity);
            alertDialogBuilder.SetTitle("Donate");
            alertDialogBuilder.SetMessage("If you like this app, then you can buy me a coffee. I'd like that.");
            alertDialogBuilder.SetPositiveButton("Cappuccino", (senderAlert, args) => Donate(INAPP_PURCHASEMENT_CAPPUCCINO));
            alertDialogBuilder.SetNeutralButton("Coffee", (senderAlert, args) => Donate(INAPP_PURCHASEMENT_COFFEE));
            alertDialogBuilder.SetNegativeButton("Cancel", (senderAlert, args) =>
            {
                // nothing
            });

            Dialog dialog = alertDialogBuilder.Create();
            dialog.Show();
        }

        /// <summary>
        /// Each step runs only if the one before succeeded: billing must be supported on the
        /// device, the connection must open, and then the purchase is requested as a one-time
        /// in-app item. Exceptions at any step are caught and ignored.
        /// </summary>
        private async Task Donate(string productId)
        {
            try
            {
                if (CrossInAppBilling.IsSupported)
                {
                    var connected = await CrossInAppBilling.Current.ConnectAsync();
                    if (connected)
                    {
                        var purchase = await CrossInAppBilling.Current.PurchaseAsync(productId, ItemType.InAppPurchase, "apppayload");
                        if (purchase != null)
                        {
                            var purchaseId = purchase.Id;
                            var token = purchase.PurchaseToken;
                            var state = purchase.State;
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Runs whether the purchase succeeded, failed or was skipped, so the billing
                // connection is closed after every attempt.
                await CrossInAppBilling.Current.DisconnectAsync();
            }
        }
    }
}
