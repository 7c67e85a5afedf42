/*
 * Runs the main screen around the 3D graph. It inflates the layout, wires the menu rows, the
 * share, add, home, rotation and play buttons and the time seek bar, and switches which child
 * panel is shown. The calculator, settings, about, save and open fragments are created on first
 * use, added once through ChildFragmentManager, and after that only their visibility changes;
 * selectedFragment holds the one on screen so the next Show* call can hide it. Tablets put the
 * calculator in leftContainer and panels in rightContainer; phones use fragmentContainer and
 * childContainer. State arrives from MainViewModel property changes, MvvmLight messages and
 * Graph3DGame events; the messenger, view-model and mode-change subscriptions made in OnCreateView
 * are removed in OnDestroyView.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using GalaSoft.MvvmLight.Messaging;
using Android.Animation;
using Android.Views.Animations;
using Android.Content.Res;
using Android.Support.Design.Widget;
using Graph3D.ViewModels;
using Android.Text;
using Android.Text.Style;
using Android.Graphics;
using Android;
using System.Xml;
using Android.Net;

namespace Graph3D.Android.Fragments
{
    /// <summary>
    /// Acts as the root screen; the other panels are its child fragments.
    /// </summary>
    public class MainFragment : Fragment
    {
        /// <summary>
        /// Shared view-model instance from the locator, so it outlives any one view of this
        /// fragment.
        /// </summary>
        private MainViewModel viewModel;

        /// <summary>
        /// Copy of the game's dark-mode flag, kept by OnModeChanged; ShowShareButtons reads it to
        /// decide whether the rotation toggle appears.
        /// </summary>
        bool isDarkMode;
        /// <summary>
        /// Set in each OnCreateView and used throughout to pick containers and animations.
        /// </summary>
        bool isTabletMode;

        /// <summary>
        /// Child fragment whose view is currently shown. It is null until the first panel opens,
        /// and each Show* method hides this fragment's view before replacing it.
        /// </summary>
        Fragment selectedFragment;

        FunctionFragment functionView;
        SettingsFragment settingsView;
        AboutFragment aboutView;
        SaveFragment saveView;
        OpenFragment openView;

        ImageButton cmdShare;
        ImageButton cmdAdd;
        FrameLayout fragmentContainer;
        FrameLayout leftContainer;
        FrameLayout rightContainer;
        FrameLayout childContainer;
        TableLayout tableLayoutMenu;
        GridLayout gridMenu;
        GridLayout gridDisableView;
        View gridTimer;
        SeekBar seekBarTime;
        ImageButton tglPlay;
        ImageButton cmdHome;
        TextView tvTime;
        TextView tvLegend;
        CheckableImageButton tglRotation;
        Animation fadeInAnimation;
        Animation fadeOutAnimation;
        Animation slideMenuInAnimation;
        Animation slideMenuOutAnimation;
        Animation slideInAnimation;
        Animation slideOutAnimation;
        Animation slideUpAnimation;
        Animation slideDownAnimation;
        /// <summary>
        /// Set by ShowMenu and cleared by HideMenu; Home_Click reads it to decide which of the two
        /// to call.
        /// </summary>
        public bool IsMenuOpen { get; set; }
        /// <summary>
        /// True while no panel covers the graph; Home_Click restores the share buttons and timer on
        /// menu close only when it is set.
        /// </summary>
        bool isGraphMode = true;
        /// <summary>
        /// The handler delegates are kept in fields so OnDestroyView can remove the exact instances
        /// that were added.
        /// </summary>
        System.ComponentModel.PropertyChangedEventHandler viewModelChanged;
        EventHandler gameModeChanged;

        public MainFragment()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            // Taken before base.OnCreate so the field is set before any view is created.
            viewModel = ViewModelLocator.SharedLocator.Main;

            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // A null container means there is no parent to hold the view, so nothing is inflated
            // or wired.
            if (container == null)
            {
                return null;
            }

            isTabletMode = DeviceHelper.IsTablet(this.Activity);

            // attachToRoot is false because the fragment framework attaches the returned view
            // itself.
            var view = inflater.Inflate(Resource.Layout.FragmentMain, container, false);

            fragmentContainer = view.FindViewById<FrameLayout>(Resource.Id.fragmentContainer);
            leftContainer = view.FindViewById<FrameLayout>(Resource.Id.leftContainer);
            rightContainer = view.FindViewById<FrameLayout>(Resource.Id.rightContainer);
            childContainer = view.FindViewById<FrameLayout>(Resource.Id.childContainer);

            var tableRow = view.FindViewById<TableRow>(Resource.Id.tableRowFunction);
            // The Function row closes any panel and the menu. On a tablet the graph stays visible
            // beside the calculator, so the timer (when timeable) and share buttons come back; on
            // a phone the calculator takes the screen, so they are hidden.
            tableRow.Click += (s, e) =>
            {
                ShowCalculator();
                HideChildView();
                HideMenu();

                if (isTabletMode)
                {
                    if (viewModel.IsTimeable)
                    {
                        ShowTimer();
                    }
                    ShowShareButtons();
                }
                else
                {
                    HideTimer();
                    HideShare();
                }
            };
            // The Open, Settings and About rows follow one pattern: on a phone the calculator is
            // hidden because the panel takes the screen, while a tablet keeps it in the left pane.
            tableRow = view.FindViewById<TableRow>(Resource.Id.tableRowOpen);
            tableRow.Click += (s, e) =>
            {
                ShowOpen();
                if (!isTabletMode)
                {
                    HideCalculator();
                }
                HideMenu();
                HideTimer();
                HideShare();
            };
            tableRow = view.FindViewById<TableRow>(Resource.Id.tableRowSettings);
            tableRow.Click += (s, e) =>
            {
                ShowSettings();
                if (!isTabletMode)
                {
                    HideCalculator();
                }
                HideMenu();
                HideTimer();
                HideShare();
            };
            tableRow = view.FindViewById<TableRow>(Resource.Id.tableRowAbout);
            tableRow.Click += (s, e) =>
            {
                ShowAbout();
                if (!isTabletMode)
                {
                    HideCalculator();
                }
                HideMenu();
                HideTimer();
                HideShare();
            };

            tglRotation = view.FindViewById<CheckableImageButton>(Resource.Id.tglRotation);

            // The tint list is built from an XML color-state resource so the icon color follows
            // the button's checked state.
            XmlReader xml = Activity.Resources.GetXml(Resource.Drawable.tinttogglebutton);

            ColorStateList csl = ColorStateList.CreateFromXml(Activity.Resources, xml);
            tglRotation.ImageTintList = csl;
            // Starts in step with the game's current rotation state.
            tglRotation.Checked = Graph3DGame.Current.RotationState == RotationState.Running;

            tglRotation.Click += (s, e) =>
            {
                // The checked state is flipped explicitly at the same moment the game's rotation
                // is toggled, so the two stay matched click after click.
                tglRotation.Checked = !tglRotation.Checked;

                Graph3DGame.Current.ToggleRotation();
            };

            cmdShare = view.FindViewById<ImageButton>(Resource.Id.cmdShare);
            cmdShare.Click += delegate {
                // Only asks for storage permission here, under request code 1; the screenshot and
                // share happen in OnRequestPermissionsResult once permission is granted.
                RequestPermissions(new string[] { Manifest.Permission.WriteExternalStorage }, 1);
            };
            cmdAdd = view.FindViewById<ImageButton>(Resource.Id.cmdAdd);
            // Add clears every overlay, and hides the tablet's right pane at once without
            // animation. It then opens the save panel, which always lives in childContainer.
            cmdAdd.Click += delegate {
                HideCalculator();
                HideShare();
                HideTimer();
                HideChildView();

                rightContainer.Visibility = ViewStates.Gone;
                rightContainer.Clickable = false;

                ShowSave();
            };
            cmdHome = view.FindViewById<ImageButton>(Resource.Id.cmdHome);
            cmdHome.Click += Home_Click;

            RelativeLayout.LayoutParams marginParams = new RelativeLayout.LayoutParams(cmdHome.LayoutParameters);
            marginParams.LeftMargin = 0;
            marginParams.TopMargin = 0;
            marginParams.RightMargin = 0;
            marginParams.BottomMargin = 0;

            tableLayoutMenu = view.FindViewById<TableLayout>(Resource.Id.tableLayoutMenu);
            gridMenu = view.FindViewById<GridLayout>(Resource.Id.gridMenu);
            gridDisableView = view.FindViewById<GridLayout>(Resource.Id.gridDisableView);
            gridTimer = view.FindViewById<View>(Resource.Id.gridTimer);
            seekBarTime = view.FindViewById<SeekBar>(Resource.Id.seekBarTime);
            tvTime = view.FindViewById<TextView>(Resource.Id.tvTime);
            tglPlay = view.FindViewById<ImageButton>(Resource.Id.tglPlay);

            if (isTabletMode)
            {
                var timerParams = (RelativeLayout.LayoutParams)gridTimer.LayoutParameters;
                timerParams.RightMargin = DeviceHelper.ConvertDpToPixel(this.Activity, 10f);
                timerParams.BottomMargin = DeviceHelper.ConvertDpToPixel(this.Activity, 10f);
                timerParams.Width = DeviceHelper.ConvertDpToPixel(this.Activity, 420f);
                gridTimer.LayoutParameters = timerParams;

                var rotationParams = (RelativeLayout.LayoutParams)tglRotation.LayoutParameters;
                rotationParams.LeftMargin = DeviceHelper.ConvertDpToPixel(this.Activity, 460f);
                rotationParams.BottomMargin = DeviceHelper.ConvertDpToPixel(this.Activity, 10f);
                tglRotation.LayoutParameters = rotationParams;
            }

            // Toggles playback, then copies the game's IsPlaying into the view-model and picks the
            // pause or play icon from it.
            tglPlay.Click += (s, e) =>
            {
                Graph3DGame.Current.TogglePlayTime();
                viewModel.IsTimerEnabled = Graph3DGame.Current.IsPlaying;
                tglPlay.SetImageResource(Graph3DGame.Current.IsPlaying ? Resource.Drawable.icon_pause_black : Resource.Drawable.icon_play_black);
            };
            // Rescales progress from 0–100 onto the game's 0–1 time range. The same bounds are
            // reversed in the TimeValue handler. Setting Progress from code also raises this
            // event, so a TimeValue update is written back to CurrentTimeVar.
            seekBarTime.ProgressChanged += (s, e) =>
            {
                Graph3DGame.Current.CurrentTimeVar = Helper.MapRange(e.Progress, 0f, 100f, 0f, 1f);
            };

            // Cleared until a legend arrives through UpdateLegendLabel.
            tvLegend = view.FindViewById<TextView>(Resource.Id.textView1);
            tvLegend.Text = string.Empty;

            // gridDisableView is the dimming overlay shown while the menu is open; tapping it goes
            // through Home_Click, which closes the menu.
            gridDisableView.Click += delegate
            {
                Home_Click(gridDisableView, System.EventArgs.Empty);
            };
            
            // The menu starts hidden and unclickable; the slide animations below toggle both
            // properties.
            gridMenu.Clickable = false;
            gridMenu.Visibility = ViewStates.Gone;

            // Calculator fade in/fade out
            fadeInAnimation = AnimationUtils.LoadAnimation(container.Context, Resource.Animation.fadein);
            // With FillAfter false the transform is dropped when the animation ends, so visibility
            // is set in the start and end handlers: shown on start when fading in, gone on end
            // when fading out.
            fadeInAnimation.FillAfter = false;
            fadeInAnimation.AnimationStart += (a, b) => {
                fragmentContainer.Visibility = ViewStates.Visible;
                fragmentContainer.Clickable = true;
            };
            fadeOutAnimation = AnimationUtils.LoadAnimation(container.Context, Resource.Animation.fadeout);
            fadeOutAnimation.FillAfter = false;
            fadeOutAnimation.AnimationEnd += (a, b) => {
                fragmentContainer.Visibility = ViewStates.Gone;
                fragmentContainer.Clickable = false;
            };

            // Menu slide in/slide out
            slideMenuInAnimation = AnimationUtils.LoadAnimation (container.Context, Resource.Animation.slide_menu_in);
            slideMenuInAnimation.FillAfter = false;
            slideMenuInAnimation.AnimationStart += (a, b) => {
                gridMenu.Clickable = true;
                gridMenu.Visibility = ViewStates.Visible;
            };
            slideMenuOutAnimation = AnimationUtils.LoadAnimation (container.Context, Resource.Animation.slide_menu_out);
            slideMenuOutAnimation.FillAfter = false;
            slideMenuOutAnimation.AnimationEnd += (a, b) => {
                gridMenu.Clickable = false;
                gridMenu.Visibility = ViewStates.Gone;
            };

            // Child view slide in/slide out
            slideInAnimation = AnimationUtils.LoadAnimation(container.Context, Resource.Animation.slide_in);
            slideInAnimation.FillAfter = false;
            slideInAnimation.AnimationStart += (a, b) =>
            {
                rightContainer.Clickable = true;
                rightContainer.Visibility = ViewStates.Visible;
            };

            slideDownAnimation = AnimationUtils.LoadAnimation(container.Context, Resource.Animation.slide_down);
            // Unlike the other animations, slide up and down keep their end transform (FillAfter
            // with FillEnabled), so childContainer stays where the animation leaves it.
            slideDownAnimation.FillAfter = true;
            slideDownAnimation.FillBefore = true;
            slideDownAnimation.FillEnabled = true;
            slideDownAnimation.AnimationEnd += (a, b) =>
            {
                childContainer.Clickable = false;
                childContainer.Visibility = ViewStates.Gone;

                // After sliding down, the selected panel's view is also made gone. The calculator
                // is excluded because it lives in fragmentContainer, and Show/HideCalculator
                // manage its visibility.
                if (selectedFragment != null && selectedFragment.View != null && !(selectedFragment is FunctionFragment))
                {
                    selectedFragment.View.Visibility = ViewStates.Gone;
                }
            };
            slideUpAnimation = AnimationUtils.LoadAnimation(container.Context, Resource.Animation.slide_up);
            slideUpAnimation.FillAfter = true;
            slideUpAnimation.FillBefore = true;
            slideUpAnimation.FillEnabled = true;
            slideUpAnimation.AnimationStart += (a, b) =>
            {
                childContainer.Clickable = true;
                childContainer.Visibility = ViewStates.Visible;
            };

            slideOutAnimation = AnimationUtils.LoadAnimation(container.Context, Resource.Animation.slide_out);
            slideOutAnimation.FillAfter = false;
            slideOutAnimation.AnimationEnd += (a, b) =>
            {
                rightContainer.Clickable = false;
                rightContainer.Visibility = ViewStates.Gone;
            };

            // Handles MvvmLight string messages. "HideBrowse" closes the current panel.
            // "KeyboardChanged" dismisses the save panel once the keyboard has closed and brings
            // the graph controls back.
            Messenger.Default.Register<string>(this, (a) =>
            {
                switch (a)
                {
                    case "HideBrowse":
                        HideChildView();
                        break;
                    case "KeyboardChanged":
                        // If the host is not a MainActivity, or has no activity, the keyboard is
                        // treated as hidden.
                        var isKeyboardVisible = (this.Activity as MainActivity)?.IsKeyboardVisible ?? false;
                        if (!isKeyboardVisible && selectedFragment is SaveFragment)
                        {
                            HideSaveView();
                            ShowShareButtons();

                            if (isTabletMode)
                            {
                                ShowCalculator();
                            }

                            if (viewModel.IsTimeable)
                            {
                                ShowTimer();
                            }
                        }
                        break;
                }
            });

            // The label is rebuilt and shown only when the legend flag is set and a legend exists.
            Messenger.Default.Register<NotificationMessage<Legend>>(this, (a) =>
            {
                var notification = a.Notification;
                if (notification == "LegendChanged")
                {
                    UpdateLegendLabel();
                    tvLegend.Visibility = viewModel.IsLegendVisible && viewModel.Legend != null ? ViewStates.Visible : ViewStates.Gone;
                }
            });

            Messenger.Default.Register<BackPressedMessage>(this, (a) =>
            {
                // Every back press is consumed here. Open, about and settings close their panel
                // while it is shown. Anything else, including save and the calculator, sends the
                // app to the background instead of finishing the activity.
                a.IsHandled = true;
                // Panels live in rightContainer on a tablet and in childContainer on a phone, so
                // the check looks at the container that actually holds them.
                if ((selectedFragment is OpenFragment || selectedFragment is AboutFragment || selectedFragment is SettingsFragment)
                    && (isTabletMode ? rightContainer : childContainer).Visibility == ViewStates.Visible)
                {
                    HideChildView();
                    ShowShareButtons();
                    if (viewModel.IsTimeable)
                    {
                        ShowTimer();
                    }
                    isGraphMode = true;
                }
                else
                {
                    Activity.MoveTaskToBack(true);
                }
            });

            // The assignment stores the delegate in a field and subscribes it in one expression,
            // so OnDestroyView can remove it.
            viewModel.PropertyChanged += viewModelChanged = (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case "TimeValue":
                        var time = viewModel.TimeValue;
                        // Maps the 0–1 time onto the bar's 0–100 range. The int cast drops any
                        // fraction, so the bar moves in whole steps of one hundredth.
                        seekBarTime.Progress = (int)Helper.MapRange(time, 0f, 1f, 0f, 100f);
                        tvTime.Text = viewModel.TimeTitle;
                        break;
                    // Shows or hides the timer as soon as timeability changes, whatever panel is
                    // open.
                    case "IsTimeable":
                        if (viewModel.IsTimeable)
                        {
                            ShowTimer();
                        }
                        else 
                        {
                            HideTimer();
                        }
                        break;
                    case "IsTimerEnabled":
                        // The icon follows the game's IsPlaying, not the view-model property that
                        // raised the event.
                        tglPlay.SetImageResource(Graph3DGame.Current.IsPlaying ? Resource.Drawable.icon_pause_black : Resource.Drawable.icon_play_black);
                        break;
                    case "Legend":
                        UpdateLegendLabel();
                        break;
                    case "IsLegendVisible":
                        tvLegend.Visibility = viewModel.IsLegendVisible ? ViewStates.Visible : ViewStates.Gone;
                        break;
                } 
            };

            // Setup time seekbar
            seekBarTime.Max = 100;

            // Restores saved state once the game reports it is initialized. Exceptions are written
            // to the console and swallowed, so a failed restore does not leave the event handler.
            Graph3DGame.Current.Initialized += (a, b) =>
            {
                try
                {
                    viewModel.Restore();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }
            };

            // Restyles the buttons whenever the game switches between dark and light mode.
            Graph3DGame.Current.ModeChanged += gameModeChanged = (a, b) => {
                OnModeChanged(Graph3DGame.Current.IsDarkMode);
            };

            // Starting state: the right pane is hidden, and the timer is Invisible, which keeps
            // its layout space, rather than Gone.
            rightContainer.Visibility = ViewStates.Gone;
            rightContainer.Clickable = false;

            gridTimer.Visibility = ViewStates.Invisible;

            // The calculator is added on every device up front, but only a tablet shows it at
            // start; a phone keeps fragmentContainer gone.
            LoadCalculator();

            if (isTabletMode)
            {
                ShowCalculator();
            }
            else
            {
                fragmentContainer.Visibility = ViewStates.Gone;
                fragmentContainer.Clickable = false;
            }

            // Dark mode
            OnModeChanged(Graph3DGame.Current.IsDarkMode);

            // Legend
            tvLegend.Visibility = viewModel.IsLegendVisible && viewModel.Legend != null ? ViewStates.Visible : ViewStates.Gone;

            // Refresh graph
            viewModel.Refresh();

            return view;
        }

        public override void OnDestroyView()
        {
            // The messenger, the view model and the game outlive this view; a view created again
            // subscribes anew.
            Messenger.Default.Unregister(this);
            // Removes the same delegate instances that OnCreateView stored.
            viewModel.PropertyChanged -= viewModelChanged;
            Graph3DGame.Current.ModeChanged -= gameModeChanged;
            base.OnDestroyView();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] global::Android.Content.PM.Permission[] grantResults)
        {
            // Request code 1 is the share request. Only the first result is checked because only
            // one permission is asked for.
            if (requestCode == 1)
            {
                if (grantResults.Length > 0 && grantResults[0] == global::Android.Content.PM.Permission.Granted)
                {
                    // Share screenshot
                    Activity.RunOnUiThread(() =>
                    {
                        try
                        {
                            // The photo goes into a subfolder of the public Pictures directory,
                            // which is created if it does not exist.
                            var pictures = global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryPictures);
                            var folder = System.IO.Path.Combine(pictures.AbsolutePath, "Visual Math 4D");
                            if (!System.IO.Directory.Exists(folder))
                            {
                                System.IO.Directory.CreateDirectory(folder);
                            }

                            // The file name uses local time to the second, in the form
                            // Photo_yyyyMMdd_HHmmss.jpg.
                            var fileName = System.IO.Path.Combine(folder, "Photo_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg");
                            Graph3DGame.Current.SavePhoto(fileName);

                            var intent = new Intent(Intent.ActionSend);
                            intent.SetType("image/jpeg");
                            intent.PutExtra(Intent.ExtraSubject, "Created by Visual Math 4D");
                            // The shared stream is a file URI built from the absolute path, and
                            // read permission is granted to the receiving app.
                            intent.PutExtra(Intent.ExtraStream, global::Android.Net.Uri.Parse("file:///" + fileName));
                            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                            StartActivity(Intent.CreateChooser(intent, "Share photo"));
                        }
                        catch (Exception ex)
                        {
                            // A failure anywhere in creating the folder, saving or starting the
                            // chooser shows a generic error dialog with a single OK button.
                            Console.WriteLine(ex.Message);
                            var dialog = new AlertDialog.Builder(Activity).Create();
                            dialog.SetMessage(Graph3D.Resources.AppResources.Error);
                            dialog.SetButton("OK", (c, ev) => { });
                            dialog.Show();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Builds the legend text from the f, g and h graph infos and colors each max and min
        /// marker. A null legend hides the label instead.
        /// </summary>
        private void UpdateLegendLabel()
        {
            var legend = viewModel.Legend;
            if (legend == null)
            {
                tvLegend.Visibility = ViewStates.Gone;
                return;
            }

            tvLegend.SetTextColor(viewModel.IsDarkMode ? global::Android.Graphics.Color.White : global::Android.Graphics.Color.Black);

            var legendStr = string.Empty;
            // A missing GraphInfo adds an empty string, so only the graphs that exist appear; with
            // f alone the text is "\nf∧(x)≈…\nf∨(x)≈…\n".
            legendStr += GetLegendString("f", legend.GraphFLeft);
            legendStr += GetLegendString("g", legend.GraphGLeft);
            legendStr += GetLegendString("h", legend.GraphHLeft);

            var ss = new SpannableString(legendStr);

            // Each ∧ (max) and ∨ (min) marker gets its own color span.
            var values = new string[] { "∧", "∨" };
            foreach (var v in values)
            {
                var index = 0;
                do
                {
                    // The search starts at index + 1, so the first search begins at position 1.
                    // Every non-empty legend starts with "\n", so no marker is skipped; each later
                    // search resumes one past the last hit until IndexOf returns -1.
                    index = legendStr.IndexOf(v, index + 1, StringComparison.Ordinal);
                    if (index > -1)
                    {
                        // ∧ is green and ∨ is red: full intensity in dark mode, half-intensity
                        // (127) on a light background.
                        var color = v == "∧" ? viewModel.IsDarkMode ? global::Android.Graphics.Color.Green : new global::Android.Graphics.Color(0, 127, 0) : viewModel.IsDarkMode ? global::Android.Graphics.Color.Red : new global::Android.Graphics.Color(127, 0, 0);
                        // The span covers only the single marker character.
                        ss.SetSpan(new ForegroundColorSpan(color), index, index + 1, SpanTypes.ExclusiveExclusive);
                    }
                } while (index != -1);
            }
            tvLegend.TextFormatted = ss;
        }

        /// <summary>
        /// Produces a two-line max/min block for one graph, with its argument names chosen by
        /// function type; a type not listed leaves empty parentheses. With "g", FuncFXY, max 2.5
        /// and min -1 it yields "\ng∧(x,y)≈2.50\ng∨(x,y)≈-1.00\n"; adjacent blocks join with a
        /// blank line.
        /// </summary>
        private string GetLegendString(string name, Legend.GraphInfo graphInfo)
        {
            if (graphInfo == null)
            {
                return string.Empty;
            }

            string variables = string.Empty;
            switch (graphInfo.FnType)
            {
                case FunctionType.FuncFX: // f(x)
                    variables = "x";
                    break;
                case FunctionType.FuncFXY: // f(x, y)
                    variables = "x,y";
                    break;
                case FunctionType.FuncUV: // f(u,v)
                    variables = "u,v";
                    break;
                case FunctionType.Param2D: // f(t)
                    variables = "u";
                    break;
                case FunctionType.Polar: // f(θ)
                    variables = "θ";
                    break;
                case FunctionType.Sphere: // f(θ,φ)
                    variables = "θ,φ";
                    break;
            }

            // "0.00" rounds to two decimals using the current culture's separator.
            var max = name + "∧(" + variables + ")≈" + graphInfo.MaxValue.ToString("0.00");
            var min = name + "∨(" + variables + ")≈" + graphInfo.MinValue.ToString("0.00");
            return "\n" + max + "\n" + min + "\n";
        }

        /// <summary>
        /// With the menu open it closes the menu, and brings back the share buttons and timer only
        /// if no panel covers the graph. With the menu closed it opens the menu and hides those
        /// controls.
        /// </summary>
        private void Home_Click(object sender, System.EventArgs e)
        {
            if (IsMenuOpen)
            {
                HideMenu();
                if (isGraphMode)
                {
                    ShowShareButtons();
                    if (viewModel.IsTimeable)
                    {
                        ShowTimer();
                    }
                }
            }
            else
            {
                ShowMenu();
                HideTimer();
                HideShare();
            }
        }

        /// <summary>
        /// Fades the dimming overlay from transparent to opaque, linearly over 100 ms, with the
        /// drawing cache on only during the fade.
        /// </summary>
        void DisableView()
        {
            gridDisableView.Alpha = 0f;
            gridDisableView.Visibility = ViewStates.Visible;

            var anim = ValueAnimator.OfFloat(0f, 1f);
            anim.SetDuration(100L);
            anim.SetInterpolator(new LinearInterpolator());
            anim.Update += (s, e) =>
            {
                gridDisableView.Alpha = (float)e.Animation.AnimatedValue;
            };
            anim.AnimationStart += (s, e) =>
            {
                gridDisableView.DrawingCacheEnabled = true;
            };
            anim.AnimationEnd += (s, e) =>
            {
                gridDisableView.DrawingCacheEnabled = false;
            };

            anim.Start();
        }

        /// <summary>
        /// Reverses DisableView. On the end it sets the overlay to gone and resets alpha to 0, so
        /// the next DisableView starts from transparent.
        /// </summary>
        void EnableView()
        {
            gridDisableView.Alpha = 1f;
            gridDisableView.Visibility = ViewStates.Visible;

            var anim = ValueAnimator.OfFloat(1f, 0f);
            anim.SetDuration(100L);
            anim.SetInterpolator(new LinearInterpolator());
            anim.Update += (s, e) =>
            {
                gridDisableView.Alpha = (float)e.Animation.AnimatedValue;
            };
            anim.AnimationStart += (s, e) =>
            {
                gridDisableView.DrawingCacheEnabled = true;
            };
            anim.AnimationEnd += (s, e) =>
            {
                gridDisableView.DrawingCacheEnabled = false;
                gridDisableView.Visibility = ViewStates.Gone;
                gridDisableView.Alpha = 0;
            };

            anim.Start();
        }

        /// <summary>
        /// Marks the menu open, slides it in and dims the rest of the screen.
        /// </summary>
        private void ShowMenu()
        {
            IsMenuOpen = true;

            this.gridMenu.StartAnimation(slideMenuInAnimation);

            this.DisableView();
        }

        /// <summary>
        /// Picks the pane and animation by device: a right-side slide-in on a tablet, a slide-up of
        /// childContainer on a phone.
        /// </summary>
        private void ShowChildView()
        {
            if (isTabletMode)
            {
                rightContainer.StartAnimation(slideInAnimation);
            }
            else
            {
                childContainer.StartAnimation(slideUpAnimation);
            }
        }

        /// <summary>
        /// The save panel is always added to childContainer, so it always slides up, on tablets
        /// too.
        /// </summary>
        private void ShowSaveView()
        {
            childContainer.StartAnimation(slideUpAnimation);
        }

        private void HideChildView()
        {
            if (isTabletMode)
            {
                rightContainer.StartAnimation(slideOutAnimation);
            }
            else
            {
                childContainer.StartAnimation(slideDownAnimation);
            }
        }

        private void HideSaveView()
        {
            childContainer.StartAnimation(slideDownAnimation);
        }

        /// <summary>
        /// Marks the menu closed, slides it out and removes the dimming overlay.
        /// </summary>
        private void HideMenu()
        {
            IsMenuOpen = false;

            this.gridMenu.StartAnimation(slideMenuOutAnimation);

            this.EnableView();
        }

        /// <summary>
        /// Hides and disables the share, add and rotation buttons together.
        /// </summary>
        void HideShare()
        {
            cmdShare.Visibility = ViewStates.Gone;
            cmdShare.Clickable = false;
            cmdAdd.Visibility = ViewStates.Gone;
            cmdAdd.Clickable = false;
            tglRotation.Visibility = ViewStates.Gone;
            tglRotation.Clickable = false;
        }

        /// <summary>
        /// The rotation toggle comes back only in dark mode; the share and add buttons always do.
        /// </summary>
        void ShowShareButtons()
        {
            cmdShare.Visibility = ViewStates.Visible;
            cmdShare.Clickable = true;
            cmdAdd.Visibility = ViewStates.Visible;
            cmdAdd.Clickable = true;
            tglRotation.Visibility = isDarkMode ? ViewStates.Visible : ViewStates.Gone;
            tglRotation.Clickable = isDarkMode;
        }

        /// <summary>
        /// Does nothing if the calculator already exists. Its Hide handler removes the calculator
        /// and its expression on a phone; on both device types it restores the timer (when
        /// timeable) and share buttons and returns to graph mode.
        /// </summary>
        void LoadCalculator()
        {
            if (functionView == null)
            {
                functionView = new FunctionFragment();
                functionView.Hide += (a, b) =>
                {
                    if (isTabletMode == false)
                    {
                        functionView.View.Visibility = ViewStates.Gone;
                        functionView.View.Clickable = false;
                        fragmentContainer.Visibility = ViewStates.Gone;

                        // The IsTimeable check below reads the fragment's MainViewModel, not this
                        // one.
                        var functionViewModel = ViewModelLocator.SharedLocator.Function;
                        functionViewModel.HideExpression();
                        Graph3DGame.Current.IsExpressionEnabled = false;
                    }

                    if (viewModel.IsTimeable)
                    {
                        ShowTimer();
                    }

                    ShowShareButtons();
                    isGraphMode = true;
                };

                FragmentTransaction transaction = ChildFragmentManager.BeginTransaction();
                // The calculator goes into leftContainer on a tablet and fragmentContainer on a
                // phone, under the tag "functionView".
                transaction.Add(DeviceHelper.IsTablet(this.Activity) ? Resource.Id.leftContainer : Resource.Id.fragmentContainer, functionView, "functionView");
                // Commit runs later, so functionView.View can still be null right after this; the
                // Show methods check for that.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Makes the calculator visible and turns on expression editing in both the game and the
        /// function view-model. It also hides the timer, paints the home icon white until the next
        /// mode change, and leaves graph mode.
        /// </summary>
        void ShowCalculator()
        {
            LoadCalculator();
            if (isTabletMode == false)
            {
                // On a phone the previous panel is hidden and the selection moves to the
                // calculator only when that panel has a view; otherwise selectedFragment is
                // unchanged.
                if (selectedFragment?.View != null)
                {
                    selectedFragment.View.Visibility = ViewStates.Gone;
                    selectedFragment.View.Clickable = false;
                    selectedFragment = functionView;
                }
            }

            if (functionView.View != null)
            {
                functionView.View.Visibility = ViewStates.Visible;
                functionView.View.Clickable = true;
            }

            Graph3DGame.Current.IsExpressionEnabled = true;
            var functionViewModel = ViewModelLocator.SharedLocator.Function;
            functionViewModel.ShowExpression();

            HideTimer();
            leftContainer.Visibility = ViewStates.Visible;
            fragmentContainer.Visibility = ViewStates.Visible;
            cmdHome.SetColorFilter(global::Android.Graphics.Color.White);
            isGraphMode = false;
        }

        /// <summary>
        /// Requires LoadCalculator to have run and its transaction to have committed, since it uses
        /// functionView.View directly.
        /// </summary>
        void HideCalculator()
        {
            functionView.View.Clickable = false;
            functionView.View.Visibility = ViewStates.Gone;

            var functionViewModel = ViewModelLocator.SharedLocator.Function;
            functionViewModel.HideExpression();
            Graph3DGame.Current.IsExpressionEnabled = false;
        }

        /// <summary>
        /// Creates the settings panel on first use, with a Hide handler that closes the panel and
        /// restores the graph controls. It then hides the previous selection, shows the settings
        /// view if it has been created yet, and slides the pane in.
        /// </summary>
        void ShowSettings()
        {
            if (settingsView == null)
            {
                settingsView = new SettingsFragment();
                settingsView.Hide += (a, b) =>
                {
                    HideChildView();
                    ShowShareButtons();

                    if (viewModel.IsTimeable)
                    {
                        ShowTimer();
                    }

                    isGraphMode = true;
                };

                FragmentTransaction transaction = ChildFragmentManager.BeginTransaction();
                transaction.Add(isTabletMode ? Resource.Id.rightContainer : Resource.Id.childContainer, settingsView);
                transaction.Commit();
            }

            if (selectedFragment?.View != null)
            {
                selectedFragment.View.Visibility = ViewStates.Gone;
                selectedFragment.View.Clickable = false;
            }

            if (settingsView.View != null)
            {
                settingsView.View.Visibility = ViewStates.Visible;
                settingsView.View.Clickable = true;
            }

            selectedFragment = settingsView;

            ShowChildView();
        }

        /// <summary>
        /// The save panel always uses childContainer and opens the keyboard. Its Hide handler
        /// closes the keyboard before sliding down, and on a tablet brings back the calculator that
        /// the add button hid.
        /// </summary>
        void ShowSave()
        {
            if (saveView == null)
            {
                saveView = new SaveFragment();
                saveView.Hide += (a, b) =>
                {
                    saveView.HideKeyboard();
                    HideSaveView();

                    ShowShareButtons();
                    if (isTabletMode)
                    {
                        ShowCalculator();
                    }

                    if (viewModel.IsTimeable)
                    {
                        ShowTimer();
                    }
                    isGraphMode = true;
                };

                FragmentTransaction transaction = ChildFragmentManager.BeginTransaction();
                transaction.Add(Resource.Id.childContainer, saveView);
                transaction.Commit();
            }

            if (selectedFragment?.View != null)
            {
                selectedFragment.View.Visibility = ViewStates.Gone;
                selectedFragment.View.Clickable = false;
            }

            if (saveView.View != null)
            {
                saveView.View.Visibility = ViewStates.Visible;
                saveView.View.Clickable = true;
            }

            selectedFragment = saveView;
            ShowSaveView();
            saveView.ShowKeyboard();

            isGraphMode = false;
        }

        /// <summary>
        /// The about panel has no close event; it is dismissed by back press or another menu
        /// choice.
        /// </summary>
        void ShowAbout()
        {
            if (aboutView == null)
            {
                aboutView = new AboutFragment();

                FragmentTransaction transaction = ChildFragmentManager.BeginTransaction();
                transaction.Add(isTabletMode ? Resource.Id.rightContainer : Resource.Id.childContainer, aboutView);
                transaction.Commit();
            }

            if (selectedFragment?.View != null)
            {
                selectedFragment.View.Visibility = ViewStates.Gone;
                selectedFragment.View.Clickable = false;
            }

            if (aboutView.View != null)
            {
                aboutView.View.Visibility = ViewStates.Visible;
                aboutView.View.Clickable = true;
            }

            selectedFragment = aboutView;

            ShowChildView();
            isGraphMode = false;
        }

        /// <summary>
        /// Canceled only closes the panel and restores the share buttons. Opened also brings back
        /// the timer when the loaded graph is timeable. The open view-model is refreshed on every
        /// show.
        /// </summary>
        void ShowOpen()
        {
            if (openView == null)
            {
                openView = new OpenFragment();
                openView.Canceled += (a, b) => {
                    HideChildView();
                    ShowShareButtons();
                    isGraphMode = true;
                };
                openView.Opened += (a, b) => {
                    HideChildView();
                    ShowShareButtons();

                    if (viewModel.IsTimeable)
                    {
                        ShowTimer();
                    }
                    isGraphMode = true;
                };
                FragmentTransaction transaction = ChildFragmentManager.BeginTransaction();
                transaction.Add(isTabletMode ? Resource.Id.rightContainer : Resource.Id.childContainer, openView);
                transaction.Commit();
            }

            if (selectedFragment?.View != null)
            {
                selectedFragment.View.Visibility = ViewStates.Gone;
                selectedFragment.View.Clickable = false;
            }

            if (openView.View != null)
            {
                openView.View.Visibility = ViewStates.Visible;
                openView.View.Clickable = true;
            }

            selectedFragment = openView;

            var openViewModel = ViewModelLocator.SharedLocator.Open;
            openViewModel.Refresh();

            ShowChildView();
            isGraphMode = false;
        }

        /// <summary>
        /// Invisible rather than Gone, so the timer's space in the layout is kept.
        /// </summary>
        void HideTimer()
        {
            gridTimer.Clickable = false;
            gridTimer.Visibility = ViewStates.Invisible;
        }

        void ShowTimer()
        {
            gridTimer.Clickable = true;
            gridTimer.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Stores the mode and recolors the icons: the home icon is white on a tablet or in dark
        /// mode, otherwise dark gray. The rotation toggle is visible only in dark mode; the bool |
        /// gives the same result as ||.
        /// </summary>
        void OnModeChanged(bool darkMode)
        {
            isDarkMode = darkMode;
            cmdHome.SetColorFilter(isTabletMode | darkMode ? global::Android.Graphics.Color.White : global::Android.Graphics.Color.DarkGray);
            cmdAdd.SetColorFilter(darkMode ? global::Android.Graphics.Color.White : global::Android.Graphics.Color.DarkGray);
            cmdShare.SetColorFilter(darkMode ? global::Android.Graphics.Color.White : global::Android.Graphics.Color.DarkGray);
            tglRotation.Visibility = darkMode ? ViewStates.Visible : ViewStates.Gone;
        }
    }
}
