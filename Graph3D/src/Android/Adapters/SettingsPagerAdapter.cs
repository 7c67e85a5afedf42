/*
 * Supplies settings pages to a pager. The page count comes from the constructor, and a fresh
 * fragment is created for a position whenever the pager asks for it.
 */
using Android.App;
using Android.Support.V13.App;
using Graph3D.Android.Fragments;

namespace Graph3D.Android.Adapters
{
    public class SettingsPagerAdapter : FragmentStatePagerAdapter
    {
        int mNumOfTabs;

        public SettingsPagerAdapter(FragmentManager fm, int tabs) : base(fm) {
            this.mNumOfTabs = tabs;
        }

        public override int Count => mNumOfTabs;

        public override Fragment GetItem(int position)
        {
            switch (position)
            {
                case 0:
                    return new ColorsFragment();
                case 1:
                    return new RangesFragment();
                // Any position other than 0 or 1 yields no page.
                default:
                    return null;
            }
        }
    }
}
