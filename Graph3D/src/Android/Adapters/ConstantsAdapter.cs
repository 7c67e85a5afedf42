/*
 * Feeds a list view with one row per Constant, in list order, showing its name, its value with
 * unit, and its description. A row's position doubles as its id. A new row is inflated only when
 * the list hands over no view to reuse.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Graph3D.ViewModels;
using System.Collections.Generic;
using static Graph3D.ViewModels.ViewModelLocator;

namespace Graph3D.Android.Adapters
{
    public class ConstantsAdapter : BaseAdapter<Constant>
    {
        LayoutInflater layoutInflater;
        Context context;
        IList<Constant> constants;

        /// <summary>
        /// Loaded on the first GetView of any instance and then shared by every adapter instance,
        /// so the font file is read once per process.
        /// </summary>
        static Typeface constantTypeface;

        public ConstantsAdapter(Context ctx, LayoutInflater inflater, IList<Constant> constants)
        {
            context = ctx;
            this.constants = constants;
            this.layoutInflater = inflater;
        }

        public override int Count
        {
            get { return constants.Count; }
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override Constant this[int position]
        {
            get { return constants[position]; }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {

            var constant = constants[position];
            var view = convertView;

            if (view == null) view = layoutInflater.Inflate(Resource.Layout.list_item_constant, null);

            if (constantTypeface == null) constantTypeface = Typeface.CreateFromAsset(context.Assets, "fonts/asanamath.otf");

            TextView constantName = view.FindViewById<TextView>(Resource.Id.constant_name);

            constantName.Typeface = constantTypeface;
            constantName.Text = constant.Name;

            TextView constantValue = view.FindViewById<TextView>(Resource.Id.constant_value);

            // Joins value and unit with one space; for example, Value 9.81 and Unit "m/s²" give
            // "9.81 m/s²", while an empty unit leaves a trailing space.
            constantValue.Text = $"{constant.Value} {constant.Unit}"; 

            TextView constantDescription = view.FindViewById<TextView>(Resource.Id.constant_description);
            constantDescription.Text = constant.Description;

            return view;
        }
    }
}
