/*
 * Binds the ranges panel to the shared range view model in both directions. Three seek bars pick
 * an index from 0 to 11 for the X, Y and Z axis ranges. A switch toggles automatic Z range and
 * also pushes that setting to Graph3DGame.Current. Two range sliders from 0 to 20 set the U and V
 * parameter ranges, each built with the current function mode, and a segmented control sets
 * SelectedIndex. A view-model handler, stored in viewModelChanged and removed in OnDestroyView,
 * pushes later changes back into the widgets.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using Graph3D.ViewModels;
using Info.Hoang8f.Android.Segmented;
using Android.App;
using Android.Content;
using Graph3D;
using Xamarin.RangeSlider;

namespace Graph3D.Android.Fragments
{
    public class RangesFragment : Fragment
    {
        /// <summary>
        /// Keeps the delegate added in OnCreateView so OnDestroyView can detach the same instance
        /// from the shared view model.
        /// </summary>
        System.ComponentModel.PropertyChangedEventHandler viewModelChanged;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.ranges, container, false);

            var viewModel = ViewModelLocator.SharedLocator.Range;

            var grid = view.FindViewById<SegmentedGroup>(Resource.Id.segmentedGroup);

            var radioF = view.FindViewById<RadioButton>(Resource.Id.radioF);
            var radioG = view.FindViewById<RadioButton>(Resource.Id.radioG);
            var radioH = view.FindViewById<RadioButton>(Resource.Id.radioH);

            var seekBarAxisX = view.FindViewById<SeekBar>(Resource.Id.seekBar1);
            // A maximum of 11 gives twelve positions, indices 0 through 11.
            seekBarAxisX.Max = 11;
            seekBarAxisX.Progress = viewModel.RangeXIndex;
            seekBarAxisX.ProgressChanged += (s, e) =>
            {
                viewModel.RangeXIndex = e.Progress;
            };

            var seekBarAxisY = view.FindViewById<SeekBar>(Resource.Id.seekBar2);
            seekBarAxisY.Max = 11;
            seekBarAxisY.Progress = viewModel.RangeYIndex;
            seekBarAxisY.ProgressChanged += (s, e) =>
            {
                viewModel.RangeYIndex = e.Progress;
            };

            var seekBarAxisZ = view.FindViewById<SeekBar>(Resource.Id.seekBar3);
            seekBarAxisZ.Max = 11;
            seekBarAxisZ.Progress = viewModel.RangeZIndex;
            seekBarAxisZ.ProgressChanged += (s, e) =>
            {
                viewModel.RangeZIndex = e.Progress;
            };

            var swAutoRange = view.FindViewById<Switch>(Resource.Id.switchAutoRange);
            // This handler is attached before Checked is set at the end of the block, so the
            // initial assignment runs it when AutoRange is true. That syncs AutoZRange and
            // disables the Z bar. Swapping the two steps would leave the Z bar enabled and the
            // game unsynced.
            swAutoRange.CheckedChange += (s, e) =>
            {
                viewModel.AutoRange = swAutoRange.Checked;
                seekBarAxisZ.Enabled = !swAutoRange.Checked;
                Graph3DGame.Current.AutoZRange = viewModel.AutoRange;
            };
            swAutoRange.Checked = viewModel.AutoRange;

            var tvAxisX = view.FindViewById<TextView>(Resource.Id.textView1);
            var tvAxisY = view.FindViewById<TextView>(Resource.Id.textView2);
            var tvAxisZ = view.FindViewById<TextView>(Resource.Id.textView3);
            // The axis labels are filled directly here. The U and V labels are filled by the
            // notifications raised just before returning.
            tvAxisX.Text = viewModel.RangeXText;
            tvAxisY.Text = viewModel.RangeYText;
            tvAxisZ.Text = viewModel.RangeZText;

            var tvRangeU = view.FindViewById<TextView>(Resource.Id.textViewRangeU);
            var tvRangeV = view.FindViewById<TextView>(Resource.Id.textViewRangeV);
            var tvParametricMinU = view.FindViewById<TextView>(Resource.Id.parametricMinU);
            var tvParametricMinV = view.FindViewById<TextView>(Resource.Id.parametricMinV);
            var rangeSliderU = view.FindViewById<RangeSliderControl>(Resource.Id.rangeSliderU);
            var rangeSliderV = view.FindViewById<RangeSliderControl>(Resource.Id.rangeSliderV);
            // Both ends of the selection are cast to int, so fractional view-model bounds are
            // truncated; for example, 2.7 becomes 2.
            rangeSliderU.SetRangeValues(0, 20);
            rangeSliderU.SetSelectedMinValue((int)viewModel.RangeU.From, false);
            rangeSliderU.SetSelectedMaxValue((int)viewModel.RangeU.To, false);

            rangeSliderU.LowerValueChanged += (sender, e) =>
            {
                // A selection whose ends are equal is ignored, so a zero-width range is never
                // stored. For example, dragging the lower thumb onto an upper thumb at 5 leaves
                // RangeU at its previous value.
                if ((int)rangeSliderU.GetSelectedMinValue() == (int)rangeSliderU.GetSelectedMaxValue())
                    return;
                
                // The new range is built from both thumbs, with the function mode read from the
                // shared function view model and cast to FunctionType.
                viewModel.RangeU = new Graph3D.Range((int)rangeSliderU.GetSelectedMinValue(),
                    (int)rangeSliderU.GetSelectedMaxValue(), (Graph3D.FunctionType)ViewModelLocator.SharedLocator.Function.Mode);
            };


            // Same handling for the upper thumb, so moving either end rebuilds the whole range.
            rangeSliderU.UpperValueChanged += (sender, e) =>
            {
                if ((int)rangeSliderU.GetSelectedMinValue() == (int)rangeSliderU.GetSelectedMaxValue())
                    return;
                
                viewModel.RangeU = new Graph3D.Range((int)rangeSliderU.GetSelectedMinValue(),
                    (int)rangeSliderU.GetSelectedMaxValue(), (Graph3D.FunctionType)ViewModelLocator.SharedLocator.Function.Mode);
            };

            rangeSliderV.SetRangeValues(0, 20);
            rangeSliderV.SetSelectedMinValue((int)viewModel.RangeV.From, false);
            rangeSliderV.SetSelectedMaxValue((int)viewModel.RangeV.To, false);
            rangeSliderV.LowerValueChanged += (sender, e) =>
            {
                // The V slider follows the same equal-ends rule as U.
                if ((int)rangeSliderV.GetSelectedMinValue() == (int)rangeSliderV.GetSelectedMaxValue())
                    return;
                viewModel.RangeV = new Graph3D.Range((int)rangeSliderV.GetSelectedMinValue(),
                    (int)rangeSliderV.GetSelectedMaxValue(), (Graph3D.FunctionType)ViewModelLocator.SharedLocator.Function.Mode);
            };
            rangeSliderV.UpperValueChanged += (sender, e) =>
            {
                if ((int)rangeSliderV.GetSelectedMinValue() == (int)rangeSliderV.GetSelectedMaxValue())
                    return;
                viewModel.RangeV = new Graph3D.Range((int)rangeSliderV.GetSelectedMinValue(),
                    (int)rangeSliderV.GetSelectedMaxValue(), (Graph3D.FunctionType)ViewModelLocator.SharedLocator.Function.Mode);
            };

            grid.CheckedChange += (sender, e) =>
            {
                // Same mapping as the colours panel: G gives 1, H gives 2, and F or no checked
                // button gives 0.
                var index = 0;
                if (radioG.Checked)
                    index = 1;
                else if (radioH.Checked)
                    index = 2;

                viewModel.SelectedIndex = index;
            };

            // Like the colours panel, this subscription is added per view creation and removed
            // from the shared view model when the view is destroyed.
            viewModel.PropertyChanged += viewModelChanged = (s, e) =>
            {
                var property = e.PropertyName;
                switch (property)
                {
                    case nameof(viewModel.RangeXText):
                        tvAxisX.Text = viewModel.RangeXText;
                        break;
                    case nameof(viewModel.RangeYText):
                        tvAxisY.Text = viewModel.RangeYText;
                        break;
                    case nameof(viewModel.RangeZText):
                        tvAxisZ.Text = viewModel.RangeZText;
                        break;
                    case nameof(viewModel.RangeXIndex):
                        seekBarAxisX.Progress = viewModel.RangeXIndex;
                        break;
                    case nameof(viewModel.RangeYIndex):
                        seekBarAxisY.Progress = viewModel.RangeYIndex;
                        break;
                    case nameof(viewModel.RangeZIndex):
                        seekBarAxisZ.Progress = viewModel.RangeZIndex;
                        break;
                    case nameof(viewModel.AutoRange):
                        swAutoRange.Checked = viewModel.AutoRange;
                        break;
                    case nameof(viewModel.RangeU):
                        // Updates both thumbs with the same false argument used for the initial
                        // values, truncating From and To to int as above.
                        rangeSliderU.SetSelectedMinValue((int)viewModel.RangeU.From, false);
                        rangeSliderU.SetSelectedMaxValue((int)viewModel.RangeU.To, false);
                        break;
                    case nameof(viewModel.RangeV):
                        rangeSliderV.SetSelectedMinValue((int)viewModel.RangeV.From, false);
                        rangeSliderV.SetSelectedMaxValue((int)viewModel.RangeV.To, false);
                        break;
                    case nameof(viewModel.RangeUText):
                        tvRangeU.Text = viewModel.RangeUText;
                        break;
                    case nameof(viewModel.RangeVText):
                        tvRangeV.Text = viewModel.RangeVText;
                        break;
                    default:
                        break;
                }
            };
            // Raising these two notifications makes the handler just attached fill tvRangeU and
            // tvRangeV, which are not set directly above.
            viewModel.RaisePropertyChanged(nameof(viewModel.RangeUText));
            viewModel.RaisePropertyChanged(nameof(viewModel.RangeVText));

            return view;
        }

        public override void OnDestroyView()
        {
            // Reads the Range view model from the locator again and removes the stored delegate,
            // since the local from OnCreateView is out of scope here.
            ViewModelLocator.SharedLocator.Range.PropertyChanged -= viewModelChanged;
            base.OnDestroyView();
        }
    }
}
