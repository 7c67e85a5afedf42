/*
 * Builds a document-open screen that lists the items of the shared open view model and reports
 * Cancel and Open presses to its host through two events. The view is built once and cached in
 * rootView. A handler kept in storeChanged rebuilds the list adapter whenever the view model
 * reports new StoreItems. Tapping a row stores its position as the view model's SelectedIndex and
 * enables Open, and Open runs the view model's Open command before raising Opened.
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
using Graph3D.ViewModels;
using Graph3D.Android.Adapters;
using ResId = Graph3D.Android.Resource.Id;

namespace Graph3D.Android.Fragments
{
    public class OpenFragment : Fragment
    {
        private ListView listView;
        private View rootView;
        /// <summary>
        /// Kept so that OnDestroy can unsubscribe this same delegate from the shared view model.
        /// </summary>
        private System.ComponentModel.PropertyChangedEventHandler storeChanged;

        public event EventHandler Canceled;
        public event EventHandler Opened;

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Returning the cached view stops the button, list and view-model subscriptions below
            // from being added a second time.
            if (rootView != null)
                return rootView;

            View view = inflater.Inflate(Resource.Layout.OpenView, container, false);

            Button cmdCancel = view.FindViewById<Button>(ResId.cmdCancel);
            cmdCancel.Click += (a, b) => 
            {
                Canceled?.Invoke(this, EventArgs.Empty);
            };

            Button cmdOpen = view.FindViewById<Button>(ResId.cmdOpen);

            OpenViewModel vm = ViewModelLocator.SharedLocator.Open;
            vm.PropertyChanged += storeChanged = (s, e) =>
            {
                if (e.PropertyName == nameof(vm.StoreItems))
                {
                    // The new item list replaces the adapter, so no row is highlighted any more
                    // and Open stays off until another row is tapped.
                    cmdOpen.Enabled = false;

                    listView.Adapter = new DocumentsAdapter(Activity, inflater, vm.StoreItems.ToList());
                }
            };

            cmdOpen.Enabled = false;
            cmdOpen.Click += (a, b) =>
            {
                vm.Open?.Execute(null);
                Opened?.Invoke(this, EventArgs.Empty);
            };

            listView = view.FindViewById<ListView>(ResId.docList);
            listView.ItemClick += (s, e) =>
            {
                cmdOpen.Enabled = e.Position >= 0;
                vm.SelectedIndex = e.Position < 0 ? null : (int?)e.Position;
                ((DocumentsAdapter)listView.Adapter).Select(e.Position);
                // Redrawing the visible rows lets the adapter show the new selection straight
                // away.
                listView.InvalidateViews();
            };

            listView.Adapter = new DocumentsAdapter(Activity, inflater, vm.StoreItems.ToList());

            rootView = view;

            return view;
        }

        /// <summary>
        /// The cached view and its view-model subscription end with the fragment, so a fragment
        /// added again builds and subscribes a new view.
        /// </summary>
        public override void OnDestroy()
        {
            ViewModelLocator.SharedLocator.Open.PropertyChanged -= storeChanged;
            rootView = null;
            base.OnDestroy();
        }
        private void onDelete( object sender, EventArgs e)
        {

        }
        
    }
}
