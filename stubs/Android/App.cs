// Stand-in for Android.App: the application, activities, fragments and their transactions
// (run on the UI thread after Commit), and dialogs (printed when shown, answered by the host);
// also MonoGame's Microsoft.Xna.Framework.AndroidGameActivity, which is an Activity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.Content;
using Android.Content.PM;
using Android.Host;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool NoHistory { get; set; }
        public bool AlwaysRetainTaskState { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; } = ScreenOrientation.Unspecified;
        public SoftInput WindowSoftInputMode { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public Type ManageSpaceActivity { get; set; }
    }

    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1,
    }

    public class Application : Context
    {
        public Application()
        {
        }

        public Application(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public virtual void OnCreate()
        {
        }
    }

    public class ActionBar : Java.Lang.Object
    {
        public bool IsShowing { get; private set; } = true;

        /// <summary>
        /// In this stub, Hide only clears IsShowing, whereas Android removes the bar from the
        /// screen.
        /// </summary>
        public void Hide()
        {
            IsShowing = false;
        }
    }

    /// <summary>
    /// An activity with its window. The host creates it and calls PerformCreate; its lifecycle
    /// methods run where the host calls them, its UI work on the UI thread (Device).
    /// </summary>
    public class Activity : Context
    {
        FragmentManager fragmentManager;
        ScreenOrientation? requestedOrientation;

        public Activity()
        {
            Window = new Window(this);
            Device.CurrentActivity = this;
        }

        public Window Window { get; }

        public string Title { get; set; }

        public ActionBar ActionBar { get; } = new ActionBar();

        public FragmentManager FragmentManager => fragmentManager ?? (fragmentManager = new FragmentManager(this, null));

        public IWindowManager WindowManager => (IWindowManager)GetSystemService(WindowService);

        public View CurrentFocus => Focused;

        internal View Focused { get; set; }

        public bool IsFinishing { get; private set; }

        /// <summary>The orientation asked for; at first the one of the [Activity] attribute.</summary>
        public ScreenOrientation RequestedOrientation
        {
            get => requestedOrientation ?? GetType().GetCustomAttribute<ActivityAttribute>()?.ScreenOrientation ?? ScreenOrientation.Unspecified;
            set => requestedOrientation = value;
        }

        /// <summary>What the system does to start the activity: calls OnCreate.</summary>
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        /// <summary>
        /// In this stub, Finish only sets IsFinishing and prints a line. Unlike Android, the
        /// activity's later lifecycle callbacks are never run.
        /// </summary>
        public void Finish()
        {
            IsFinishing = true;
            Device.Print("[activity] finish");
        }

        /// <summary>
        /// In this stub, MoveTaskToBack only prints a line and always returns true, whatever
        /// nonRoot is.
        /// </summary>
        public bool MoveTaskToBack(bool nonRoot)
        {
            Device.Print("[activity] moved to back");
            return true;
        }

        public void SetContentView(View view)
        {
            Window.Content.RemoveAllViews();
            if (view != null)
            {
                Window.Content.AddView(view, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
            }
        }

        public void AddContentView(View view, ViewGroup.LayoutParams layoutParams)
        {
            Window.Content.AddView(view, layoutParams);
        }

        public void RunOnUiThread(Action action)
        {
            if (Device.IsUiThread)
            {
                action();
            }
            else
            {
                Device.Post(action);
            }
        }
    }

    public class Fragment : Java.Lang.Object
    {
        FragmentManager childFragmentManager;

        public Fragment()
        {
        }

        public Activity Activity { get; internal set; }

        public Context Context => Activity;

        public Content.Res.Resources Resources => Activity?.Resources ?? throw new InvalidOperationException("IllegalStateException: Fragment not attached to an activity");

        /// <summary>Null until OnCreateView has run.</summary>
        public View View { get; internal set; }

        public FragmentManager ChildFragmentManager => childFragmentManager ?? (childFragmentManager = new FragmentManager(Activity, this));

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;

        public virtual void OnActivityCreated(Bundle savedInstanceState)
        {
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnResume()
        {
        }

        public virtual void OnDestroyView()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        public void StartActivity(Intent intent) => Activity.StartActivity(intent);

        /// <summary>Every permission is granted: the answer comes through OnRequestPermissionsResult on the UI thread.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Device.Post(() => OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Permission.Granted).ToArray()));
        }
    }

    /// <summary>The activity's or a fragment's fragments; a container id is looked up in the activity's window or the parent fragment's view.</summary>
    public class FragmentManager : Java.Lang.Object
    {
        readonly Activity activity;
        readonly Fragment parent;
        readonly List<(Fragment fragment, int containerId, string tag)> added = new List<(Fragment, int, string)>();

        internal FragmentManager(Activity activity, Fragment parent)
        {
            this.activity = activity;
            this.parent = parent;
        }

        Activity Owner => activity ?? parent.Activity;

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        internal void Add(int containerId, Fragment fragment, string tag)
        {
            var root = parent != null ? parent.View : Owner.Window.DecorView;
            var container = root?.FindViewById(containerId) as ViewGroup
                ?? throw new InvalidOperationException($"IllegalArgumentException: No view found for id 0x{containerId:x} ({Device.IdName(containerId) ?? containerId.ToString()}) for fragment {fragment.GetType().Name}");
            AddTo(container, fragment, tag);
        }

        /// <summary>Runs the fragment's lifecycle: OnCreate, OnCreateView (its view goes into the container), OnActivityCreated, OnStart, OnResume.</summary>
        internal void AddTo(ViewGroup container, Fragment fragment, string tag)
        {
            fragment.Activity = Owner;
            fragment.OnCreate(null);
            var view = fragment.OnCreateView(LayoutInflater.From(Owner), container, null);
            fragment.View = view;
            if (view != null)
            {
                view.Parent?.RemoveView(view);
                container.AddView(view);
            }
            added.Add((fragment, container.Id, tag));
            fragment.OnActivityCreated(null);
            fragment.OnStart();
            fragment.OnResume();
        }

        /// <summary>Runs the end of the fragment's lifecycle, as a removal does: OnDestroyView (its view leaves the container), OnDestroy.</summary>
        internal void Remove(Fragment fragment)
        {
            fragment.OnDestroyView();
            fragment.View?.Parent?.RemoveView(fragment.View);
            fragment.View = null;
            fragment.OnDestroy();
            added.RemoveAll(a => a.fragment == fragment);
        }

        internal void RemoveIn(int containerId)
        {
            foreach (var entry in added.Where(a => a.containerId == containerId).ToList())
            {
                Remove(entry.fragment);
            }
        }
    }

    /// <summary>Collects its operations; Commit queues them on the UI thread, as Android runs commits later.</summary>
    public class FragmentTransaction : Java.Lang.Object
    {
        static int commits;

        readonly FragmentManager manager;
        readonly List<Action> operations = new List<Action>();

        internal FragmentTransaction(FragmentManager manager)
        {
            this.manager = manager;
        }

        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag)
        {
            operations.Add(() => manager.Add(containerViewId, fragment, tag));
            return this;
        }

        public FragmentTransaction Add(int containerViewId, Fragment fragment) => Add(containerViewId, fragment, null);

        public FragmentTransaction Replace(int containerViewId, Fragment fragment)
        {
            operations.Add(() =>
            {
                manager.RemoveIn(containerViewId);
                manager.Add(containerViewId, fragment, null);
            });
            return this;
        }

        /// <summary>
        /// Commit returns a running count of all commits in this stub. Android returns the
        /// back-stack entry id, or a negative number when the transaction was not added to the back
        /// stack.
        /// </summary>
        public int Commit()
        {
            var work = operations.ToList();
            Device.Post(() => work.ForEach(operation => operation()));
            return ++commits;
        }
    }

    public class Dialog : Java.Lang.Object
    {
        public bool IsShowing { get; private set; }

        /// <summary>
        /// In this stub, Dialog.Show only sets IsShowing and draws no window; AlertDialog prints
        /// its line on top of that.
        /// </summary>
        public virtual void Show()
        {
            IsShowing = true;
        }

        public virtual void Dismiss()
        {
            IsShowing = false;
        }
    }

    /// <summary>
    /// Shown as one printed line, "[dialog] title: message [positive: OK] [neutral: ...] [negative: ...]";
    /// the host answers with PerformButton("positive" | "negative" | "neutral").
    /// </summary>
    public class AlertDialog : Dialog
    {
        const int Positive = -1;
        const int Negative = -2;
        const int Neutral = -3;

        readonly SortedDictionary<int, (string text, EventHandler<DialogClickEventArgs> handler)> buttons = new SortedDictionary<int, (string, EventHandler<DialogClickEventArgs>)>();

        /// <summary>
        /// The context is ignored in this stub.
        /// </summary>
        protected AlertDialog(Context context)
        {
        }

        public string Title { get; private set; }

        public string Message { get; private set; }

        public void SetTitle(string title)
        {
            Title = title;
        }

        public void SetMessage(string message)
        {
            Message = message;
        }

        /// <summary>The positive button.</summary>
        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler) => buttons[Positive] = (text, handler);

        public override void Show()
        {
            base.Show();
            Device.Dialog = this;
            var line = new StringBuilder("[dialog] ");
            line.Append(Title != null ? Title + ": " : "").Append(Message);
            foreach (var which in new[] { Positive, Neutral, Negative }.Where(buttons.ContainsKey))
            {
                line.Append(" [").Append(Name(which)).Append(": ").Append(buttons[which].text).Append(']');
            }
            Device.Print(line.ToString());
        }

        public override void Dismiss()
        {
            base.Dismiss();
            if (Device.Dialog == this)
            {
                Device.Dialog = null;
            }
        }

        /// <summary>Presses a button ("positive", "negative" or "neutral"): the dialog closes, then its handler runs.</summary>
        public bool PerformButton(string which)
        {
            int key = new[] { Positive, Negative, Neutral }.FirstOrDefault(k => Name(k) == which);
            if (!IsShowing || key == 0 || !buttons.TryGetValue(key, out var button))
            {
                return false;
            }
            Dismiss();
            button.handler?.Invoke(this, new DialogClickEventArgs(key));
            return true;
        }

        static string Name(int which) => which == Positive ? "positive" : which == Negative ? "negative" : "neutral";

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog dialog;

            public Builder(Context context)
            {
                dialog = new AlertDialog(context);
            }

            public Builder SetTitle(string title)
            {
                dialog.Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                dialog.Message = message;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Set(Positive, text, handler);

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Set(Negative, text, handler);

            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Set(Neutral, text, handler);

            Builder Set(int which, string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.buttons[which] = (text, handler);
                return this;
            }

            public AlertDialog Create() => dialog;
        }
    }
}

namespace Microsoft.Xna.Framework
{
    /// <summary>MonoGame's Android activity: here a plain Activity.</summary>
    public class AndroidGameActivity : Android.App.Activity
    {
    }
}
