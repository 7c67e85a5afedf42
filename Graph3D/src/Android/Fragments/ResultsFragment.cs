/*
 * Shows a results table for a ResultsTableViewModel passed in at construction. The title comes
 * from its RangeText, and the list adapter gets a copy of ItemsSource made when the view is built.
 * The close button raises Hide so the host can remove the fragment.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Graph3D.Android.Adapters;
using Graph3D.ViewModels;

using ResId = Graph3D.Android.Resource.Id;

namespace Graph3D.Android.Fragments
{
    public class ResultsFragment : Fragment
    {
        public event EventHandler Hide;

        /// <summary>
        /// The view model comes in through the constructor. The system rebuilds the fragment
        /// through the parameterless one, without a view model, and then it shows no view.
        /// </summary>
        public ResultsFragment() : base()
        {
        }

        public ResultsFragment(ResultsTableViewModel viewModel) : base()
        {
            ViewModel = viewModel;
        }

        public ResultsTableViewModel ViewModel
        {
            get;
            private set;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            if (ViewModel == null)
            {
                return null;
            }

            View view = inflater.Inflate(Resource.Layout.ResultsView, container, false);

            var title = view.FindViewById<TextView>(ResId.moreViewTitle);
            // A null RangeText shows as an empty title rather than failing.
            title.Text = ViewModel.RangeText ?? string.Empty;

            var listView = view.FindViewById<ListView>(ResId.resultsList);
            // ToList copies the items, so later changes to ItemsSource do not reach this list
            // until the view is built again.
            listView.Adapter = new ResultsAdapter(Activity, inflater, ViewModel.ItemsSource.ToList());

            Button cmdCancel = view.FindViewById<Button>(ResId.cmdSettingsCancel);
            cmdCancel.Click += (s, e) =>
            {
                Hide?.Invoke(this, EventArgs.Empty);
            };

            return view;
        }
    }
}
