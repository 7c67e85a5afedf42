// Stand-in for the Android support libraries: Android.Support.Design.Widget (TabLayout,
// CheckableImageButton), Android.Support.V4.View (ViewPager, PagerAdapter),
// Android.Support.V13.App (FragmentStatePagerAdapter) and the Android.Support.V7.App namespace.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Host;
using Android.Support.V4.View;
using Android.Views;
using Android.Widget;

namespace Android.Support.Design.Widget
{
    /// <summary>Tabs; the first tab added is selected; selecting another raises TabSelected.</summary>
    public class TabLayout : FrameLayout
    {
        /// <summary>
        /// Selecting the tab that is already selected does nothing here, while Android's TabLayout
        /// reports it to its listeners as a reselection.
        /// </summary>
        public const int GravityFill = 0;

        readonly List<Tab> tabs = new List<Tab>();

        public TabLayout(Context context) : base(context)
        {
        }

        public int TabGravity { get; set; }

        public int TabCount => tabs.Count;

        public int SelectedTabPosition { get; private set; } = -1;

        public event EventHandler<TabSelectedEventArgs> TabSelected;

        public Tab NewTab() => new Tab(this);

        public void AddTab(Tab tab)
        {
            tab.Position = tabs.Count;
            tabs.Add(tab);
            if (tabs.Count == 1)
            {
                tab.Select();
            }
        }

        public Tab GetTabAt(int index) => index >= 0 && index < tabs.Count ? tabs[index] : null;

        public class Tab : Java.Lang.Object
        {
            readonly TabLayout parent;

            internal Tab(TabLayout parent)
            {
                this.parent = parent;
            }

            public int Position { get; internal set; } = -1;

            public string Text { get; private set; }

            public Drawable Icon { get; private set; }

            public Tab SetText(string text)
            {
                Text = text;
                return this;
            }

            public Tab SetIcon(Drawable icon)
            {
                Icon = icon;
                return this;
            }

            /// <summary>A finger's tap on the tab.</summary>
            public void Select()
            {
                if (Position >= 0 && parent.SelectedTabPosition != Position)
                {
                    parent.SelectedTabPosition = Position;
                    parent.TabSelected?.Invoke(parent, new TabSelectedEventArgs(this));
                }
            }
        }

        public class TabSelectedEventArgs : EventArgs
        {
            public TabSelectedEventArgs(Tab tab)
            {
                Tab = tab;
            }

            public Tab Tab { get; }
        }

        /// <summary>Selects the tab of the page the pager shows.</summary>
        public class TabLayoutOnPageChangeListener : Java.Lang.Object, ViewPager.IOnPageChangeListener
        {
            readonly TabLayout tabLayout;

            public TabLayoutOnPageChangeListener(TabLayout tabLayout)
            {
                this.tabLayout = tabLayout;
            }

            public void OnPageSelected(int position) => tabLayout.GetTabAt(position)?.Select();
        }
    }

    public class CheckableImageButton : ImageButton
    {
        public CheckableImageButton(Context context) : base(context)
        {
        }

        public bool Checked { get; set; }
    }
}

namespace Android.Support.V4.View
{
    /// <summary>
    /// Hosts the pages its adapter gives, the current one and its neighbours (created on the UI
    /// thread after the adapter is set); only the current page is on screen.
    /// </summary>
    public class ViewPager : ViewGroup
    {
        readonly List<IOnPageChangeListener> listeners = new List<IOnPageChangeListener>();
        PagerAdapter adapter;
        int current;

        public ViewPager(Context context) : base(context)
        {
        }

        public PagerAdapter Adapter
        {
            get => adapter;
            set
            {
                adapter?.DestroyAll(this);
                adapter = value;
                current = 0;
                Device.Post(Populate);
            }
        }

        public int CurrentItem
        {
            get => current;
            set
            {
                // An out-of-range value is ignored here, while Android's ViewPager clamps it to
                // the first or last page.
                if (adapter == null || value < 0 || value >= adapter.Count || value == current)
                {
                    return;
                }
                current = value;
                Populate();
                foreach (var listener in listeners.ToArray())
                {
                    listener.OnPageSelected(value);
                }
            }
        }

        public void AddOnPageChangeListener(IOnPageChangeListener listener) => listeners.Add(listener);

        void Populate()
        {
            // Pages are only ever added here. Android's ViewPager also destroys pages that are
            // further from the current page than its offscreen limit, which is one by default.
            for (int i = Math.Max(0, current - 1); adapter != null && i <= current + 1 && i < adapter.Count; i++)
            {
                adapter.Instantiate(this, i);
            }
        }

        internal override IEnumerable<Views.View> ShownChildren
        {
            get
            {
                var page = adapter?.PageView(current);
                return page != null && page.Parent == this ? new[] { page } : Array.Empty<Views.View>();
            }
        }

        /// <summary>
        /// Android's listener also has OnPageScrolled and OnPageScrollStateChanged; this stub has
        /// only OnPageSelected.
        /// </summary>
        public interface IOnPageChangeListener
        {
            void OnPageSelected(int position);
        }
    }

    public abstract class PagerAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }

        internal abstract void Instantiate(ViewPager pager, int position);

        internal abstract Views.View PageView(int position);

        internal abstract void DestroyAll(ViewPager pager);
    }
}

namespace Android.Support.V13.App
{
    /// <summary>Each page is the fragment GetItem gives, added to the pager through the fragment manager.</summary>
    public abstract class FragmentStatePagerAdapter : PagerAdapter
    {
        readonly Android.App.FragmentManager manager;
        readonly Dictionary<int, Android.App.Fragment> pages = new Dictionary<int, Android.App.Fragment>();

        protected FragmentStatePagerAdapter(Android.App.FragmentManager fm)
        {
            manager = fm;
        }

        public abstract Android.App.Fragment GetItem(int position);

        internal override void Instantiate(ViewPager pager, int position)
        {
            if (!pages.ContainsKey(position))
            {
                var fragment = GetItem(position) ?? throw new InvalidOperationException("FragmentStatePagerAdapter: GetItem(" + position + ") gave no fragment");
                pages[position] = fragment;
                manager.AddTo(pager, fragment, null);
            }
        }

        internal override Views.View PageView(int position) => pages.TryGetValue(position, out var fragment) ? fragment.View : null;

        internal override void DestroyAll(ViewPager pager)
        {
            foreach (var fragment in pages.Values)
            {
                manager.Remove(fragment);
            }
            pages.Clear();
        }
    }
}
