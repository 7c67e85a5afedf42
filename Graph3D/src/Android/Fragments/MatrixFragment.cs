/*
 * Lets the user pick a row and a column count for a matrix with two number pickers bounded by
 * Minimum and Maximum. Each picker writes its value straight into Rows or Columns. The Save and
 * Cancel buttons only raise events, so after Save a listener reads the chosen sizes from the
 * properties. Minimum, Maximum, Rows, Columns and Title are read only in OnCreateView and must be
 * set before the view is created.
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
    public class MatrixFragment : Fragment
    {
        NumberPicker numberPickerColumns, numberPickerRows;

        /// <summary>
        /// With these defaults both pickers run from 1 to 10 and start at 2 by 2.
        /// </summary>
        public int Minimum { get; set; } = 1;
        public int Maximum { get; set; } = 10;

        public int Rows { get; set; } = 2;
        public int Columns { get; set; } = 2;

        public string Title { get; set; } = "Matrix";
        public MatrixType Type { get; set; }

        Button cmdAdd;
        Button cmdCancel;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.matrix, container, false);

            var textViewTitle = view.FindViewById<TextView>(Resource.Id.textView1);
            textViewTitle.Text = Title;

            numberPickerRows = view.FindViewById<NumberPicker>(Resource.Id.numberPickerRows);
            // The bounds are assigned before Value so that the starting value is placed within the
            // range just set.
            numberPickerRows.MinValue = Minimum;
            numberPickerRows.MaxValue = Maximum;
            numberPickerRows.Value = Rows; 
            numberPickerRows.ValueChanged += (s, e) => 
            {
                // Rows follows the picker on every change, not only on Save, so Cancel leaves the
                // last value picked.
                Rows = e.NewVal;
            };


            numberPickerColumns = view.FindViewById<NumberPicker>(Resource.Id.numberPickerColumns);
            numberPickerColumns.MinValue = Minimum;
            numberPickerColumns.MaxValue = Maximum;
            numberPickerColumns.Value = Columns; 
            numberPickerColumns.ValueChanged += (s, e) => 
            {
                Columns = e.NewVal;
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
        /// Both events carry no data; listeners read Rows and Columns from this fragment.
        /// </summary>
        public event EventHandler Save, Cancel;
    }
}
