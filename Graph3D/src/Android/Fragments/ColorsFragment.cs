/*
 * Binds a colour settings panel to the shared colours view model in both directions. Seek bars
 * write the selected graph's surface, wire and grid percentages, switches write four view-model
 * flags, and a three-way segmented control sets SelectedGraphIndex. Changes flow back to the
 * widgets through two handlers: a stored lambda on the view model and UpdateSelectedGraph on the
 * selected graph. OnCreateView creates both subscriptions. OnDestroyView removes them, detaching
 * UpdateSelectedGraph from F, G and H, because the subscription can move between them while the
 * view lives.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using Graph3D.ViewModels;
using Info.Hoang8f.Android.Segmented;
using Android.App;
using Android.Content;

namespace Graph3D.Android.Fragments
{
    public class ColorsFragment : Fragment
    {
        /// <summary>
        /// These are fields rather than locals because UpdateSelectedGraph, which runs outside
        /// OnCreateView, has to update them.
        /// </summary>
        TextView tvSurface, tvWire, tvGrid;
        SeekBar seekBarGrid, seekBarWire, seekBarSurface;

        ColorsViewModel viewModel;
        /// <summary>
        /// Holds the exact delegate added in OnCreateView so OnDestroyView can remove it; a new
        /// lambda would not match and the old view would stay subscribed.
        /// </summary>
        System.ComponentModel.PropertyChangedEventHandler viewModelChanged;

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            viewModel = ViewModelLocator.SharedLocator.Colors;

            var view = inflater.Inflate(Resource.Layout.colors, container, false);

            tvSurface = view.FindViewById<TextView>(Resource.Id.textViewSurface);
            tvWire = view.FindViewById<TextView>(Resource.Id.textViewWire);
            tvGrid = view.FindViewById<TextView>(Resource.Id.textViewGrid);

            var swIntersections = view.FindViewById<Switch>(Resource.Id.switchIntersections);
            var swComplex = view.FindViewById<Switch>(Resource.Id.switchComplex);
            var swLegend = view.FindViewById<Switch>(Resource.Id.switchLegend);
            var swContour = view.FindViewById<Switch>(Resource.Id.switchContour);

            var grid = view.FindViewById<SegmentedGroup>(Resource.Id.segmentedGroup);

            var radioF = view.FindViewById<RadioButton>(Resource.Id.radioF);
            var radioG = view.FindViewById<RadioButton>(Resource.Id.radioG);
            var radioH = view.FindViewById<RadioButton>(Resource.Id.radioH);

            seekBarSurface = view.FindViewById<SeekBar>(Resource.Id.seekBarSurface);
            // Progress is set before the ProgressChanged handler is attached, so this initial
            // value is not written back into the view model.
            seekBarSurface.Progress = viewModel.SelectedGraph.Color;
            seekBarSurface.ProgressChanged += (s, e) =>
            {
                viewModel.SelectedGraph.Color = e.Progress;
            };

            seekBarWire = view.FindViewById<SeekBar>(Resource.Id.seekBarWire);
            seekBarWire.Progress = viewModel.SelectedGraph.Wire;
            seekBarWire.ProgressChanged += (s, e) =>
            {
                viewModel.SelectedGraph.Wire = e.Progress;
            };

            seekBarGrid = view.FindViewById<SeekBar>(Resource.Id.seekBarGrid);
            seekBarGrid.Progress = viewModel.SelectedGraph.Grid;
            seekBarGrid.ProgressChanged += (s, e) =>
            {
                viewModel.SelectedGraph.Grid = e.Progress;
            };

            // As with the seek bars, each switch gets its value before its handler is attached.
            swIntersections.Checked = viewModel.IntersectionsEnabled;
            swIntersections.CheckedChange += (sender, e) =>
            {
                viewModel.IntersectionsEnabled = e.IsChecked;
            };

            swComplex.Checked = viewModel.ComplexEnabled;
            swComplex.CheckedChange += (sender, e) =>
            {
                viewModel.ComplexEnabled = e.IsChecked;
            };

            swLegend.Checked = viewModel.Legend;
            swLegend.CheckedChange += (sender, e) =>
            {
                viewModel.Legend = e.IsChecked;
            };

            swContour.Checked = viewModel.ContourEnabled;
            swContour.CheckedChange += (sender, e) =>
            {
                viewModel.ContourEnabled = e.IsChecked;
            };

            // Labels get their text only here and in the change handlers. Moving a seek bar
            // changes a label only after the selected graph raises PropertyChanged for that value.
            tvSurface.Text = viewModel.SelectedGraph.Color.ToString() + " %";
            tvWire.Text = viewModel.SelectedGraph.Wire.ToString() + " %";
            tvGrid.Text = viewModel.SelectedGraph.Grid.ToString() + " %";

            grid.CheckedChange += (sender, e) =>
            {
                // Maps the checked button to a graph index: G gives 1, H gives 2, and F or no
                // checked button gives 0.
                var index = 0;
                if (radioG.Checked)
                    index = 1;
                else if (radioH.Checked)
                    index = 2;

                viewModel.SelectedGraphIndex = index;

                // Copies the newly selected graph's values into the bars. Where a value differs,
                // ProgressChanged fires and writes that same value back to the newly selected
                // graph.
                seekBarGrid.Progress = viewModel.SelectedGraph.Grid;
                seekBarWire.Progress = viewModel.SelectedGraph.Wire;
                seekBarSurface.Progress = viewModel.SelectedGraph.Color;
            };

            // This handler is attached on every view creation and removed when the view is
            // destroyed, so the shared view model holds only the live view's subscription.
            viewModel.PropertyChanged += viewModelChanged = (sender, e) =>
            {
                var property = e.PropertyName;
                switch (property)
                {
                    // On a selection change, all three label and bar pairs are refreshed and
                    // UpdateSelectedGraph is attached to the new graph. Removing before adding
                    // keeps at most one subscription on that graph even if this case runs
                    // repeatedly.
                    case nameof(viewModel.SelectedGraph):
                        tvSurface.Text = viewModel.SelectedGraph.Color.ToString() + " %";
                        seekBarSurface.Progress = viewModel.SelectedGraph.Color;
                        tvWire.Text = viewModel.SelectedGraph.Wire.ToString() + " %";
                        seekBarWire.Progress = viewModel.SelectedGraph.Wire;
                        tvGrid.Text = viewModel.SelectedGraph.Grid.ToString() + " %";
                        seekBarGrid.Progress = viewModel.SelectedGraph.Grid;

                        viewModel.SelectedGraph.PropertyChanged -= UpdateSelectedGraph;
                        viewModel.SelectedGraph.PropertyChanged += UpdateSelectedGraph;
                        break;
                    case nameof(viewModel.IntersectionsEnabled):
                        swIntersections.Checked = viewModel.IntersectionsEnabled;
                        break;
                    case nameof(viewModel.Legend):
                        swLegend.Checked = viewModel.Legend;
                        break;
                    case nameof(viewModel.ComplexEnabled):
                        swComplex.Checked = viewModel.ComplexEnabled;
                        break;
                    case nameof(viewModel.ContourEnabled):
                        swContour.Checked = viewModel.ContourEnabled;
                        break;
                }
            };

            // The same remove-then-add pair subscribes to the graph that is selected when the view
            // is created.
            viewModel.SelectedGraph.PropertyChanged -= UpdateSelectedGraph;
            viewModel.SelectedGraph.PropertyChanged += UpdateSelectedGraph;

            return view;
        }

        public override void OnDestroyView()
        {
            viewModel.PropertyChanged -= viewModelChanged;
            // The handler may have been attached to any of the three as the selection changed, so
            // it is removed from each. Removing a handler that was never attached has no effect.
            viewModel.F.PropertyChanged -= UpdateSelectedGraph;
            viewModel.G.PropertyChanged -= UpdateSelectedGraph;
            viewModel.H.PropertyChanged -= UpdateSelectedGraph;
            base.OnDestroyView();
        }

        /// <summary>
        /// Reads values from viewModel.SelectedGraph instead of sender and ignores every other
        /// property name. For example, a Wire change of 40 sets the wire label to "40 %" and the
        /// wire bar to 40.
        /// </summary>
        void UpdateSelectedGraph(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var property = e.PropertyName;
            switch (property)
            {
                case nameof(viewModel.SelectedGraph.Color):
                    tvSurface.Text = viewModel.SelectedGraph.Color.ToString() + " %";
                    seekBarSurface.Progress = viewModel.SelectedGraph.Color;
                    break;
                case nameof(viewModel.SelectedGraph.Wire):
                    tvWire.Text = viewModel.SelectedGraph.Wire.ToString() + " %";
                    seekBarWire.Progress = viewModel.SelectedGraph.Wire;
                    break;
                case nameof(viewModel.SelectedGraph.Grid):
                    tvGrid.Text = viewModel.SelectedGraph.Grid.ToString() + " %";
                    seekBarGrid.Progress = viewModel.SelectedGraph.Grid;
                    break;
            }
        }
    }
}
