/*
 * Lets the user type a name and save it through SaveViewModel. OnCreate creates the view model,
 * then OnCreateView inflates the layout and wires the name field and the Save and Close buttons to
 * it. Typed text flows into viewModel.Name, and the Save button's enabled state follows
 * IsSaveButtonEnabled through PropertyChanged. Saving or closing raises Hide.
 */
using System;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Graph3D.ViewModels;

namespace Graph3D.Android.Fragments
{
    public class SaveFragment : Fragment
    {
        /// <summary>
        /// Raised after a save from the button or the keyboard's Done key, and after Close.
        /// </summary>
        public event EventHandler Hide;

        Space keyboardSpace;
        EditText etName;
        SaveViewModel viewModel;

        public SaveFragment() : base()
        {

        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The view model is created here so that it exists before OnCreateView attaches
            // handlers to it.
            viewModel = new SaveViewModel();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.savedialog, container, false);

            keyboardSpace = view.FindViewById<Space>(Resource.Id.keyboardSpace);

            var cmdSave = view.FindViewById<Button>(Resource.Id.save);
            // The enabled state is read once here. Later changes arrive through the
            // PropertyChanged handler below.
            cmdSave.Enabled = viewModel.IsSaveButtonEnabled;
            cmdSave.Click += (a, b) => {
                viewModel.Save();
                Hide?.Invoke(this, EventArgs.Empty);
            };

            var cmdClose = view.FindViewById<Button>(Resource.Id.cmdClose);
            cmdClose.Click += (a, b) => {
                DeviceHelper.HideSoftKeyboard(Activity);
                Hide?.Invoke(this, EventArgs.Empty);
            };

            etName = view.FindViewById<EditText>(Resource.Id.etName);
            etName.EditorAction += (s, e) => {
                // Done saves only when the field holds text, checked directly rather than through
                // IsSaveButtonEnabled. Other actions are left unhandled.
                if (e.ActionId == global::Android.Views.InputMethods.ImeAction.Done && etName.Text.Length > 0)
                {
                    viewModel.Save();
                    Hide?.Invoke(this, EventArgs.Empty);
                    e.Handled = true;
                }
            };
            etName.TextChanged += (sender, e) => {
                // Every edit pushes the text to the view model, which may then change
                // IsSaveButtonEnabled.
                viewModel.Name = etName.Text;
            };

            viewModel.PropertyChanged += (sender, e) => {
                if (e.PropertyName == nameof(viewModel.IsSaveButtonEnabled))
                {
                    cmdSave.Enabled = viewModel.IsSaveButtonEnabled;
                }
            };

            // The keyboard is requested here and again in OnStart and OnResume, so it reappears
            // whenever the fragment returns.
            ShowKeyboard();

            return view;
        }

        public override void OnStart()
        {
            base.OnStart();
            ShowKeyboard();
        }

        public override void OnResume()
        {
            base.OnResume();
            ShowKeyboard();
        }

        public void ShowKeyboard()
        {
            // Before OnCreateView runs, etName is null, so this does nothing.
            if (etName == null) 
            {
                return;
            }
            etName.RequestFocus();
            DeviceHelper.ShowSoftKeyboard(Activity, etName);
        }

        public void HideKeyboard()
        {
            DeviceHelper.HideSoftKeyboard(Activity);
        }
    }
}
