// Stand-in for Android.Views: views and view groups with their state, events and layout
// parameters, the window, the layout and menu inflaters (reading Resources/layout and
// Resources/menu), touch events and menus.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Host;
using Android.OS;
using Android.Views.Animations;
using Android.Widget;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    public class View : Java.Lang.Object
    {
        /// <summary>
        /// Every view returns this one token, whether it is attached or not. In Android, a view
        /// that is not attached to a window has a null WindowToken.
        /// </summary>
        static readonly Binder windowToken = new Binder();

        EventHandler click;
        IOnClickListener clickListener;

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public int Id { get; set; }

        public ViewGroup Parent { get; internal set; }

        public ViewStates Visibility { get; set; }

        public bool Enabled { get; set; } = true;

        public bool Clickable { get; set; }

        public float Alpha { get; set; } = 1f;

        public bool DrawingCacheEnabled { get; set; }

        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        public int Bottom { get; internal set; }

        public Resources Resources => Context.Resources;

        public ViewTreeObserver ViewTreeObserver => ViewTreeObserver.Window;

        public IBinder WindowToken => windowToken;

        public Animations.Animation Animation { get; private set; }

        public event EventHandler Click
        {
            add
            {
                click += value;
                Clickable = true;
            }
            remove
            {
                click -= value;
            }
        }

        public event EventHandler<TouchEventArgs> Touch;

        public void SetOnClickListener(IOnClickListener listener)
        {
            clickListener = listener;
            Clickable = true;
        }

        /// <summary>A finger's tap: nothing happens on a disabled or unclickable view; the sender is the view.</summary>
        public virtual bool PerformClick()
        {
            // Android's PerformClick ignores Enabled and Clickable, which only its touch handling
            // checks, and returns whether a click listener is set. Here a disabled or unclickable
            // view calls no handler, and any other view returns true even when it has no handler.
            if (!Enabled || !Clickable)
            {
                return false;
            }
            click?.Invoke(this, EventArgs.Empty);
            clickListener?.OnClick(this);
            return true;
        }

        /// <summary>A finger's touch at screen coordinates; returns whether a handler consumed it.</summary>
        public bool PerformTouch(MotionEventActions action, float rawX, float rawY)
        {
            if (!Enabled || Touch == null)
            {
                return false;
            }
            var args = new TouchEventArgs(true, new MotionEvent(action, rawX, rawY));
            Touch(this, args);
            return args.Handled;
        }

        /// <summary>
        /// Nothing is measured or laid out here, so this does nothing.
        /// </summary>
        public void RequestLayout()
        {
        }

        /// <summary>
        /// Android returns false for a view that cannot take focus or is not shown. This always
        /// gives true and makes the view the current activity's focus.
        /// </summary>
        public bool RequestFocus()
        {
            if (Device.CurrentActivity != null)
            {
                Device.CurrentActivity.Focused = this;
            }
            return true;
        }

        public void StartAnimation(Animations.Animation animation)
        {
            Animation?.Cancel();
            Animation = animation;
            animation.Run();
        }

        /// <summary>
        /// A view without an id has Id 0 here, where Android uses -1 (NO_ID), so looking up 0 finds
        /// nothing.
        /// </summary>
        public virtual View FindViewById(int id) => Id == id && id != 0 ? this : null;

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public void GetWindowVisibleDisplayFrame(Rect outRect)
        {
            outRect.Left = 0;
            outRect.Top = 0;
            outRect.Right = Device.WidthPixels;
            // The frame is fixed to the phone screen, less two fifths of its height while the
            // keyboard is shown: 960 - 384 gives a bottom of 576.
            outRect.Bottom = Device.HeightPixels - (InputMethods.InputMethodManager.Shown ? Device.HeightPixels * 2 / 5 : 0);
        }

        internal virtual IEnumerable<View> ShownChildren => Enumerable.Empty<View>();

        /// <summary>This view and its shown descendants, depth first, if it is itself visible.</summary>
        internal IEnumerable<View> VisibleTree()
        {
            if (Visibility != ViewStates.Visible)
            {
                yield break;
            }
            yield return this;
            foreach (var child in ShownChildren.ToList())
            {
                foreach (var view in child.VisibleTree())
                {
                    yield return view;
                }
            }
        }

        public override string ToString() => GetType().Name + (Id != 0 ? " " + (Device.IdName(Id) ?? Id.ToString()) : "");

        public interface IOnClickListener
        {
            void OnClick(View v);
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e)
            {
                Handled = handled;
                Event = e;
            }

            public bool Handled { get; set; }

            public MotionEvent Event { get; }
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => children.Count;

        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;

        public void AddView(View child) => AddView(child, child.LayoutParameters ?? new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent));

        public virtual void AddView(View child, LayoutParams layoutParams)
        {
            if (child.Parent != null)
            {
                throw new InvalidOperationException("IllegalStateException: The specified child already has a parent. You must call removeView() on the child's parent first.");
            }
            child.LayoutParameters = OwnParams(layoutParams);
            child.Parent = this;
            children.Add(child);
        }

        public virtual void RemoveView(View child)
        {
            if (children.Remove(child))
            {
                child.Parent = null;
            }
        }

        public void RemoveAllViews()
        {
            foreach (var child in children.ToList())
            {
                RemoveView(child);
            }
        }

        /// <summary>The layout parameters of this group's own type (LinearLayout.LayoutParams for a LinearLayout ...).</summary>
        internal virtual LayoutParams OwnParams(LayoutParams source) => source is MarginLayoutParams ? source : new MarginLayoutParams(source);

        public override View FindViewById(int id)
        {
            if (id != 0 && Id == id)
            {
                return this;
            }
            foreach (var child in children)
            {
                var found = child.FindViewById(id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal IReadOnlyList<View> Children => children;

        internal override IEnumerable<View> ShownChildren => children;

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public LayoutParams(LayoutParams source) : this(source.Width, source.Height)
            {
            }

            public int Width { get; set; }

            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }

            public MarginLayoutParams(LayoutParams source) : base(source)
            {
                if (source is MarginLayoutParams margins)
                {
                    LeftMargin = margins.LeftMargin;
                    TopMargin = margins.TopMargin;
                    RightMargin = margins.RightMargin;
                    BottomMargin = margins.BottomMargin;
                }
            }

            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
        }
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
    }

    public class MotionEvent : Java.Lang.Object
    {
        internal MotionEvent(MotionEventActions action, float rawX, float rawY)
        {
            Action = action;
            RawX = rawX;
            RawY = rawY;
        }

        public MotionEventActions Action { get; }

        public float RawX { get; }

        public float RawY { get; }
    }

    /// <summary>One per window; GlobalLayout is raised after the soft keyboard shows or hides.</summary>
    public class ViewTreeObserver : Java.Lang.Object
    {
        /// <summary>
        /// This single observer serves every view of every activity, while in Android each attached
        /// window has its own.
        /// </summary>
        internal static readonly ViewTreeObserver Window = new ViewTreeObserver();

        ViewTreeObserver()
        {
        }

        public event EventHandler GlobalLayout;

        internal void DispatchGlobalLayout() => GlobalLayout?.Invoke(this, EventArgs.Empty);
    }

    [Flags]
    public enum SoftInput
    {
        StateUnspecified = 0,
        StateHidden = 2,
        StateAlwaysHidden = 3,
        AdjustResize = 0x10,
        AdjustPan = 0x20,
    }

    /// <summary>The activity's window: a decor frame holding the content frame (Android.Resource.Id.Content).</summary>
    public class Window : Java.Lang.Object
    {
        internal Window(Context context)
        {
            DecorView = new DecorFrame(context) { Bottom = Device.HeightPixels };
            Content = new FrameLayout(context) { Id = Android.Resource.Id.Content, Bottom = Device.HeightPixels };
            ((ViewGroup)DecorView).AddView(Content, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
        }

        public View DecorView { get; }

        internal FrameLayout Content { get; }

        public SoftInput SoftInputMode { get; private set; }

        public void SetSoftInputMode(SoftInput mode)
        {
            // The mode is only stored here; nothing resizes or pans the window when the keyboard
            // shows.
            SoftInputMode = mode;
        }

        internal sealed class DecorFrame : FrameLayout
        {
            public DecorFrame(Context context) : base(context)
            {
            }
        }
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    internal class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    public class Display : Java.Lang.Object
    {
        internal Display()
        {
        }

        public void GetMetrics(Android.Util.DisplayMetrics outMetrics)
        {
            var phone = Android.Util.DisplayMetrics.Phone();
            outMetrics.WidthPixels = phone.WidthPixels;
            outMetrics.HeightPixels = phone.HeightPixels;
            outMetrics.Density = phone.Density;
            outMetrics.DensityDpi = phone.DensityDpi;
        }
    }

    public interface IMenuItem
    {
        int ItemId { get; }

        string Title { get; }
    }

    public interface IMenu
    {
        int Size();

        IMenuItem GetItem(int index);
    }

    internal class Menu : Java.Lang.Object, IMenu
    {
        internal readonly List<IMenuItem> Items = new List<IMenuItem>();

        public int Size() => Items.Count;

        public IMenuItem GetItem(int index) => Items[index];

        internal class Item : Java.Lang.Object, IMenuItem
        {
            public int ItemId { get; set; }

            public string Title { get; set; }
        }
    }

    /// <summary>Builds menus from Resources/menu/NAME.xml: each item's android:id and android:title.</summary>
    public class MenuInflater : Java.Lang.Object
    {
        public MenuInflater(Context context)
        {
        }

        public void Inflate(int menuRes, IMenu menu)
        {
            var items = ((Menu)menu).Items;
            // Items inside a submenu are flattened into this one list, and only their id and title
            // are read. Android builds a submenu for such items.
            foreach (var item in XDocument.Load(Resources.FileOf("menu", menuRes)).Root.Descendants("item"))
            {
                items.Add(new Menu.Item
                {
                    ItemId = LayoutInflater.IdOf((string)item.Attribute(LayoutInflater.AndroidNs + "id")),
                    Title = Resources.Text((string)item.Attribute(LayoutInflater.AndroidNs + "title")),
                });
            }
        }
    }

    /// <summary>
    /// Builds view trees from Resources/layout/NAME.xml. A plain tag names Android.Widget.X or
    /// Android.Views.X, a dotted tag the class of that full name (case-insensitive);
    /// android:id="@+id/x" gives the id of Resource.Id.x; the attributes the app relies on are read
    /// (id, text, visibility, enabled, clickable, checked, max, progress, layout_width/height/weight/margins).
    /// </summary>
    public class LayoutInflater : Java.Lang.Object
    {
        internal static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        LayoutInflater(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var view = Build(XDocument.Load(Resources.FileOf("layout", resource)).Root, root);
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        internal static int IdOf(string reference)
        {
            if (reference == null)
            {
                return 0;
            }
            if (reference == "@android:id/content")
            {
                return Android.Resource.Id.Content;
            }
            return ResourceNames.IdOrNew(reference.Substring(reference.IndexOf('/') + 1));
        }

        View Build(XElement element, ViewGroup parent)
        {
            string A(string name) => (string)element.Attribute(AndroidNs + name);

            // Views are built with their Context constructor alone, while Android calls the
            // (Context, IAttributeSet) one, so a custom view needs a one-argument Context
            // constructor here.
            var view = (View)Activator.CreateInstance(TypeOf(element.Name.LocalName), Context);

            if (A("id") != null)
            {
                view.Id = IdOf(A("id"));
            }
            if (A("visibility") != null)
            {
                view.Visibility = A("visibility") == "gone" ? ViewStates.Gone : A("visibility") == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
            }
            if (A("enabled") != null)
            {
                view.Enabled = A("enabled") == "true";
            }
            if (A("clickable") != null)
            {
                view.Clickable = A("clickable") == "true";
            }
            if (view is TextView text && A("text") != null)
            {
                text.Text = Resources.Text(A("text"));
            }
            if (view is ProgressBar bar)
            {
                if (A("max") != null)
                {
                    bar.Max = int.Parse(A("max"));
                }
                if (A("progress") != null)
                {
                    bar.Progress = int.Parse(A("progress"));
                }
            }
            if (view is CompoundButton button && A("checked") != null)
            {
                button.Checked = A("checked") == "true";
            }
            if (parent != null)
            {
                var layoutParams = parent.OwnParams(new ViewGroup.LayoutParams(Resources.Pixels(A("layout_width")), Resources.Pixels(A("layout_height"))));
                if (layoutParams is LinearLayout.LayoutParams linear && A("layout_weight") != null)
                {
                    linear.Weight = float.Parse(A("layout_weight"), System.Globalization.CultureInfo.InvariantCulture);
                }
                if (layoutParams is ViewGroup.MarginLayoutParams margins)
                {
                    int all = A("layout_margin") != null ? Resources.Pixels(A("layout_margin")) : 0;
                    margins.LeftMargin = A("layout_marginLeft") != null ? Resources.Pixels(A("layout_marginLeft")) : all;
                    margins.TopMargin = A("layout_marginTop") != null ? Resources.Pixels(A("layout_marginTop")) : all;
                    margins.RightMargin = A("layout_marginRight") != null ? Resources.Pixels(A("layout_marginRight")) : all;
                    margins.BottomMargin = A("layout_marginBottom") != null ? Resources.Pixels(A("layout_marginBottom")) : all;
                }
                view.LayoutParameters = layoutParams;
            }

            if (view is ViewGroup group)
            {
                foreach (var child in element.Elements())
                {
                    group.AddView(Build(child, group));
                }
            }
            else if (element.HasElements)
            {
                throw new InvalidOperationException($"InflateException: <{element.Name.LocalName}> is not a ViewGroup and cannot hold children");
            }
            return view;
        }

        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        static Type TypeOf(string tag)
        {
            lock (types)
            {
                if (!types.TryGetValue(tag, out var type))
                {
                    var assembly = typeof(View).Assembly;
                    // Only classes of this assembly are searched. Tags such as merge and include,
                    // which Android inflates specially, get no special handling and are looked up
                    // as classes like any other tag.
                    type = tag.Contains('.')
                        ? assembly.GetTypes().FirstOrDefault(t => string.Equals(t.FullName, tag, StringComparison.OrdinalIgnoreCase))
                        : assembly.GetType("Android.Widget." + tag) ?? assembly.GetType("Android.Views." + tag);
                    if (type == null || !typeof(View).IsAssignableFrom(type) || type.IsAbstract)
                    {
                        throw new InvalidOperationException($"InflateException: Error inflating class {tag}");
                    }
                    types[tag] = type;
                }
                return type;
            }
        }
    }
}
