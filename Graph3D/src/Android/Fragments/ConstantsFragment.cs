/*
 * Lists the shared constants collection through ConstantsAdapter and reports user actions to the
 * hosting code through events. Tapping a row raises Add with the first character of that item's
 * name, and the hide button raises Hide.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Graph3D.ViewModels;
using Graph3D.Android.Adapters;

namespace Graph3D.Android.Fragments
{
    public class ConstantsFragment : Fragment
    {
        ListView listView;
        Button cmdHide;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.constants, container, false);

            listView = view.FindViewById<ListView>(Resource.Id.listView);

            var adapter = new ConstantsAdapter(Activity, inflater, ViewModelLocator.SharedLocator.Constant.Items);
            listView.Adapter = adapter;
            listView.ItemClick += (s, e) =>
            {
                // e.Position indexes the same Items collection given to the adapter. Name[0]
                // throws if an item's name is empty.
                var character = ViewModelLocator.SharedLocator.Constant.Items[e.Position].Name[0];
                Add?.Invoke(this, new ConstantEventArgs(character));
            };

            cmdHide = view.FindViewById<Button>(Resource.Id.cmdHide);
            cmdHide.Click += (s, e) =>
            {
                Hide?.Invoke(this, EventArgs.Empty);
            };

            return view;
        }
        public event EventHandler<ConstantEventArgs> Add;
        public event EventHandler Hide;
    }

    /// <summary>
    /// Carries the single character chosen in the constants list to Add subscribers.
    /// </summary>
    public class ConstantEventArgs : EventArgs
    {
        public ConstantEventArgs(char constant)
        {
            this.Constant = constant;
        }

        public char Constant { get; private set; }
    }
}
