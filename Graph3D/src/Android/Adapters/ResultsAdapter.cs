/*
 * Binds ResultTableViewCell items to three-column rows, writing each cell's preformatted X, Y and
 * Z strings into the matching labels. Rows use their position as id. A view handed back for reuse
 * is refilled rather than inflated again.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;

namespace Graph3D.Android.Adapters
{
    public class ResultsAdapter : BaseAdapter<ResultTableViewCell>
    {
        LayoutInflater layoutInflater;
        Context context;
        IList<ResultTableViewCell> cells;

        public ResultsAdapter(Context ctx, LayoutInflater inflater, IList<ResultTableViewCell> cells)
        {
            context = ctx;
            this.cells = cells;
            this.layoutInflater = inflater;
        }

        public override int Count
        {
            get { return cells.Count; }
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override ResultTableViewCell this[int position]
        {
            get { return cells[position]; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {

            // Indexing throws for a position outside the list; the count reported above keeps the
            // list view within range.
            var cell = cells[position];
            var view = convertView;

            // Every label is overwritten below, so a recycled row never keeps values from its
            // previous cell.
            if (view == null) view = layoutInflater.Inflate(Resource.Layout.list_item_result, null);

            TextView label_x = view.FindViewById<TextView>(Resource.Id.label_x);
            label_x.Text = cell.FormattedX;

            TextView label_y = view.FindViewById<TextView>(Resource.Id.label_y);
            label_y.Text = cell.FormattedY;

            TextView label_z = view.FindViewById<TextView>(Resource.Id.label_z);
            label_z.Text = cell.FormattedZ;

            return view;
        }
    }
}
