/*
 * Collects a name for the current graph and stores it as a new entry in the saved list.
 * SaveCurrent builds a StoreItem from the game's three current functions, the function editor's
 * measurement and the current time, then adds it to Settings, saves, and refreshes the browse
 * list.
 */
using System;
using Graph3D.Resources;
using GalaSoft.MvvmLight;

namespace Graph3D.ViewModels
{
    public class SaveViewModel : ViewModelBase
    {
        private string name;
        public string Name
        {
            get => name;

            set
            {
                if (value != name)
                {
                    name = value;

                    RaisePropertyChanged(() => Name);
                    // The save button state depends on Name, so it is re-announced whenever Name
                    // changes; a null, empty or whitespace name disables it.
                    RaisePropertyChanged(() => IsSaveButtonEnabled);
                }
            }
        }

        public bool IsSaveButtonEnabled => !string.IsNullOrWhiteSpace(Name);

        public static void SaveCurrent(SaveViewModel instance, string name)
        {
            var functionVM = ViewModelLocator.SharedLocator.Function;

            var calc3D = Graph3DGame.Current.CurrentFunctionF;
            // The function type is taken from F if set, otherwise G, otherwise H. Setting Date
            // marks the entry as user-saved, because OpenViewModel treats entries without a Date
            // as predefined.
            var item = new StoreItem(name,
                Graph3DGame.Current.CurrentFunctionF,
                Graph3DGame.Current.CurrentFunctionG,
                Graph3DGame.Current.CurrentFunctionH,
				(Graph3DGame.Current.CurrentFunctionF ?? Graph3DGame.Current.CurrentFunctionG ?? Graph3DGame.Current.CurrentFunctionH).FnType,
                functionVM.Measurement)
            { Date = DateTime.Now };

            Settings.Current.AddItem(item);

            Settings.Current.Save();

            ViewModelLocator.SharedLocator.Open.Refresh();
        }

        public void Save()
        {
            SaveCurrent(this, Name);
        }
    }
}
