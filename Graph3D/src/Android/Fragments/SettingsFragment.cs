/*
 * Shows a two-tab settings screen, Colors then Ranges, whose pages come from a
 * SettingsPagerAdapter inside a ViewPager. Swiping the pager moves the tab highlight through the
 * page-change listener, and selecting a tab moves the pager, so both stay on the same index. The
 * defaults button resets whichever settings the selected tab shows. The close button raises Hide.
 */
using System;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.View;
using Android.Views;
using Android.Widget;
using Graph3D.Android.Adapters;
using Graph3D.ViewModels;

using ResId = Graph3D.Android.Resource.Id;
using TabLayout = Android.Support.Design.Widget.TabLayout;


namespace Graph3D.Android.Fragments
{
    public class SettingsFragment : Fragment
    {
        public event EventHandler Hide;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.MoreView, container, false);

            var pager = view.FindViewById<ViewPager>(ResId.moreViewPager);

            var tabLayout = (TabLayout)view.FindViewById(ResId.moreViewTabLayout);
            // GravityFill spreads the two tabs across the full width of the strip.
            tabLayout.TabGravity = TabLayout.GravityFill;

            // The order in which tabs are added fixes the indices the defaults button checks:
            // position 0 is Colors and 1 is Ranges.
            var tab1 = tabLayout.NewTab();
            tab1.SetText("Colors");
            tab1.SetIcon(Activity.Resources.GetDrawable(Resource.Drawable.list));
            tabLayout.AddTab(tab1);

            var tab2 = tabLayout.NewTab();

            tab2.SetText("Ranges");
            tab2.SetIcon(Activity.Resources.GetDrawable(Resource.Drawable.Settings));
            tabLayout.AddTab(tab2);

            // Create our adapter
            var pagerAdapter = new SettingsPagerAdapter(ChildFragmentManager, tabLayout.TabCount);
            var viewPager = (ViewPager)view.FindViewById(ResId.moreViewPager);
            viewPager.Adapter = pagerAdapter;
            // The listener carries page swipes into the tab strip, and the TabSelected handler
            // below covers the other direction.
            viewPager.AddOnPageChangeListener(new TabLayout.TabLayoutOnPageChangeListener(tabLayout));

            // Add tab click event handler, and tell the ViewPager which tab we clicked
            tabLayout.TabSelected += (s, e) =>
            {
                viewPager.CurrentItem = e.Tab.Position;
            };

            Button cmdCancel = view.FindViewById<Button>(ResId.cmdSettingsCancel);
            cmdCancel.Click += (s,e) => 
            {
              Hide?.Invoke(this, EventArgs.Empty);
            };

            Button cmdDefaults = (Button)view.FindViewById(ResId.cmdSetDefaults);
            cmdDefaults.Click += (a, b) => 
            {
                // Any other position, such as -1 when no tab is selected, resets nothing.
                if (tabLayout.SelectedTabPosition == 0)
                {
                    ViewModelLocator.SharedLocator.Colors.Default.Execute(null);
                }
                else if (tabLayout.SelectedTabPosition == 1)
                {
                    ViewModelLocator.SharedLocator.Range.Default.Execute(null);
                }
            };

            return view;
        }
    }
}
