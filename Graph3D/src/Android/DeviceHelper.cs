/*
 * Offers Android screen helpers: display metrics, dp and pixel conversion, forcing landscape, a
 * tablet test and soft keyboard control. Most methods read a fresh DisplayMetrics from the default
 * display on each call, and nothing is cached.
 */
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using System;

namespace Graph3D.Android
{
    public static class DeviceHelper
    {
        /// <summary>
        /// Fills a new DisplayMetrics from the window manager's default display. It throws
        /// ArgumentNullException when context is null.
        /// </summary>
        public static DisplayMetrics GetMetrics(Context context)
        {
            if (context == null)
                throw new ArgumentNullException();

            IWindowManager wm = context.GetSystemService(Context.WindowService).JavaCast<IWindowManager>();
            Display display = wm.DefaultDisplay;

            var metrics = new DisplayMetrics();
            display.GetMetrics(metrics);
            return metrics;
        }

        public static int GetDisplayWidth(Context context)
        {
            return GetMetrics(context).WidthPixels;
        }
        
        public static int GetDisplayHeight(Context context)
        {
            return GetMetrics(context).HeightPixels;
        }

        /// <summary>
        /// The density ratio is DensityDpi / 160. For example, at 480 dpi the ratio is 3, so 30 px
        /// becomes 10 dp. Math.Round rounds a .5 result to the nearest even integer.
        /// </summary>
        public static int ConvertPixelsToDp(Context ctx, float px)
        {
            DisplayMetrics displayMetrics = GetMetrics(ctx);

            float dp = px / ((int) displayMetrics.DensityDpi / (float) 160);

            return (int) Math.Round(dp);
        }

        public static int ConvertDpToPixel(Context ctx, float dp)
        {
            DisplayMetrics displayMetrics = GetMetrics(ctx);

            // This is the inverse of ConvertPixelsToDp: at 480 dpi, 10 dp times 3 gives 30 px.
            float px = dp * ((int) displayMetrics.DensityDpi / (float) 160);

            return (int) Math.Round(px);
        }

        /// <summary>
        /// The context must be an Activity. Any other Context fails the cast with
        /// InvalidCastException.
        /// </summary>
        public static void RequestLandscape(Context context)
        {
            ((global::Android.App.Activity)context).RequestedOrientation = global::Android.Content.PM.ScreenOrientation.Landscape;
        }

        /// <summary>
        /// Extension method. The context must be an Activity, because the cast reaches its
        /// WindowManager.
        /// </summary>
        public static bool IsTablet(this Context context)
        {
            Display display = ((global::Android.App.Activity)context).WindowManager.DefaultDisplay;
            DisplayMetrics metrics = new DisplayMetrics();

            display.GetMetrics(metrics);

            // Each side in inches is its pixel count divided by the dpi.
            double x = ((double) metrics.WidthPixels / (int) metrics.DensityDpi);
            double y = ((double) metrics.HeightPixels / (int) metrics.DensityDpi);

            // The diagonal is the hypotenuse of the two sides. For example, 1200x1920 at 320 dpi
            // gives 3.75 and 6 inches, a diagonal of about 7.08, so the device counts as a tablet.
            double screenInches = System.Math.Sqrt(System.Math.Pow(x, 2) + System.Math.Pow(y, 2));
            return screenInches >= 7.0;
        }

        /// <summary>
        /// Hides the soft keyboard for the given activity window.
        /// </summary>
        /// <param name="activity">The activity window with which the Android keyboard is associated.</param>
        public static void HideSoftKeyboard(global::Android.App.Activity activity)
        {
            if (activity == null)
                throw new ArgumentNullException();

            View currentFocusedView = activity.CurrentFocus;

            // With no focused view there is no window token, so the method does nothing.
            if (currentFocusedView != null)
            {
                var inputMethodManager = (InputMethodManager)activity.GetSystemService(Context.InputMethodService);
                inputMethodManager.HideSoftInputFromWindow(currentFocusedView.WindowToken, HideSoftInputFlags.None);
            }
        }

        /// <summary>
        /// Shows the soft keyboard for the given activity, regardless of lifecycle status.
        /// </summary>
        /// <param name="activity">The activity window with which the Android keyboard is associated.</param>
        public static void ShowSoftKeyboard(global::Android.App.Activity activity, View view)
        {
            if (activity == null || view == null)
                throw new ArgumentNullException();

            var inputMethodManager = (InputMethodManager)activity.GetSystemService(Context.InputMethodService);

            // Focus is requested first so that ShowSoftInput targets a view that can take input.
            view.RequestFocus();
            inputMethodManager.ShowSoftInput(view, 0);
        }
    }
}
