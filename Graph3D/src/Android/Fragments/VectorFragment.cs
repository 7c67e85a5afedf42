/*
 * Lets the user pick a vector size with one number picker bounded by Minimum and Maximum, 2 to 10
 * by default, and writes each change into Size. Save and Cancel only raise events, so after Save a
 * listener reads Size. Title and the bounds are read only when the view is created.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Graph3D.ViewModels;

namespace Graph3D.Android.Fragments
{
    public class VectorFragment : Fragment
    {
        NumberPicker numberPickerSize;

        public int Minimum { get; set; } = 2;
        public int Maximum { get; set; } = 10;

        public int Size { get; set; } = 2;

        public string Title { get; set; } = "Size";

        Button cmdAdd;
        Button cmdCancel;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.vector, container, false);

            var textViewTitle = view.FindViewById<TextView>(Resource.Id.textView1);
            textViewTitle.Text = Title;

            numberPickerSize = view.FindViewById<NumberPicker>(Resource.Id.numberPickerSize);
            numberPickerSize.MinValue = Minimum;
            numberPickerSize.MaxValue = Maximum;
            // The bounds are set before Value so the starting size is placed within them.
            numberPickerSize.Value = Size; 
            numberPickerSize.ValueChanged += (s, e) => 
            {
                // Size changes with every picker move, so after Cancel it still holds the last
                // value picked.
                Size = e.NewVal;
            };

            cmdAdd = view.FindViewById<Button>(Resource.Id.cmdAdd);
            cmdAdd.Click += (s, e) =>
            {
                Save?.Invoke(this, EventArgs.Empty);
            };

            cmdCancel = view.FindViewById<Button>(Resource.Id.cmdCancel);
            cmdCancel.Click += (s, e) =>
            {
                Cancel?.Invoke(this, EventArgs.Empty);
            };

            return view;
        }

        /// <summary>
        /// Neither event carries the size; listeners read Size from this fragment.
        /// </summary>
        public event EventHandler Save, Cancel;
    }
}
