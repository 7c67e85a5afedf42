/*
 * Lists StoreItem documents and shows a delete button only on the row picked through Select.
 * Confirming the delete asks the shared view model locator to remove the item at that row's
 * position. ClickListener lets a plain .NET action serve as an Android click handler.
 */
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Graph3D.Interfaces;
using Graph3D.ViewModels;
using System.Collections.Generic;

namespace Graph3D.Android.Adapters
{
    public class DocumentsAdapter : BaseAdapter<StoreItem>
    {
        /// <summary>
        /// Null until Select is called, and comparing a position with null is false, so at first no
        /// row shows its delete button.
        /// </summary>
        int? selectedItem;
        LayoutInflater layoutInflater;
        Context context;
        IList<StoreItem> items;
       
        public DocumentsAdapter(Context ctx, LayoutInflater inflater, IList<StoreItem> items)
        {
            context = ctx;
            this.items = items;
            layoutInflater = inflater;
        }

        public override int Count => items.Count;

        public override long GetItemId(int position)
        {
            return position;
        }

        public override StoreItem this[int position] => items[position];

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var item = items[position];
            var view = convertView;

            if (view == null) view = layoutInflater.Inflate(Resource.Layout.list_item_store, null);

            TextView name = view.FindViewById<TextView>(Resource.Id.name);

            name.Text = item.Name;

            TextView description = view.FindViewById<TextView>(Resource.Id.description);

            description.Text = item.Description;

            var removeButton = view.FindViewById<ImageButton>(Resource.Id.deleteBtn);

            // Set on every bind because rows are recycled; a reused view would otherwise keep the
            // button state of the row it last showed.
            removeButton.Visibility = position == selectedItem ? ViewStates.Visible : ViewStates.Gone;

            // A new listener replaces the old one on each bind, so the captured position matches
            // the row being shown. Removal runs only after the user taps Delete in the
            // confirmation dialog.
            removeButton.SetOnClickListener(new ClickListener(() => {
                      var alertDialogBuilder = new AlertDialog.Builder(context);
                      alertDialogBuilder.SetTitle("Confirmation");
                      alertDialogBuilder.SetMessage("Are you sure you want to delete the document?");
                      alertDialogBuilder.SetPositiveButton("Delete", (senderAlert, args) => 
                      {
                          ViewModelLocator.SharedLocator.Open.Remove(position);
                      });
                      alertDialogBuilder.SetNegativeButton("Cancel", (senderAlert, args) => 
                      {
                          // nothing
                      });

                      var dialog = alertDialogBuilder.Create();
                       dialog.Show();
                    }));

            return view;
        }

        /// <summary>
        /// Only stores the index; rows already on screen keep their button state until the list
        /// binds them again.
        /// </summary>
        public void Select(int position)
        {
            selectedItem = position;
        }
    }

    /// <summary>
    /// Derives from the Java object base so Android can hold it as a click listener; with a null
    /// action, clicks do nothing.
    /// </summary>
    public class ClickListener : Object, View.IOnClickListener
    {
        System.Action clickAction;

        public ClickListener(System.Action action)
        {
            clickAction = action;
        }
        public void OnClick(View v)
        {
            clickAction?.Invoke();
        }
    }
}
