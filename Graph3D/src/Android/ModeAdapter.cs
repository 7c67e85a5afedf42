/*
 * Supplies spinner rows from an array of SpinnerItem. The first entry is drawn as a header showing
 * only its title, and every other entry as a row with a title and a description. SpinnerItem
 * derives from Java.Lang.Object so that GetItem can hand it to Android directly.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;

using AndroidResId = Android.Resource.Id;
using ResId = Graph3D.Android.Resource.Id;
using Layout = Graph3D.Android.Resource.Layout;

namespace Graph3D.Android
{
    class ModeAdapter : BaseAdapter
    {
        readonly LayoutInflater layoutInflator;

        public ModeAdapter(Context ctx, SpinnerItem[] items)
        {
            Items = items;
            Context = ctx;
            layoutInflator = LayoutInflater.From(ctx);
        }

        public override int Count
        {
            get
            {
                // Count() on an array returns its Length, and a null Items array throws here.
                return Items.Count();
            }
        }


        public SpinnerItem[] Items
        {
            get;
            private set;
        }

        public Context Context
        {
            get;
            private set;
        }

        public override Java.Lang.Object GetItem(int position)
        {
            return Items[position];
        }

        public override long GetItemId(int position)
        {
            // The id is the position itself.
            return position;
        }

        /// <summary>
        /// Every call inflates a new view and ignores convertView, so a recycled header is never
        /// reused for a normal row, or the reverse.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View view;

            if (position == 0)
            { 
                view = layoutInflator.Inflate(Layout.SpinnerItemHeader, null);

                SpinnerItem item = Items[0];
                var titleLabel = view.FindViewById<TextView>(ResId.titleLabel);
                titleLabel.Text = item.Title;
            }
            else
            {
                 view = layoutInflator.Inflate(Layout.SpinnerItem, null);

                SpinnerItem item = Items[position];
                var titleLabel = view.FindViewById<TextView>(ResId.titleLabel);
                var descriptionLabel = view.FindViewById<TextView>(ResId.descriptionLabel);

                titleLabel.Text = item.Title;
                descriptionLabel.Text = item.Description;
            }
  

            return view;
        }
    }

    public class SpinnerItem : Java.Lang.Object
    {
        public string Title
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }
    }
}
