/*
 * Backs the browse list of saved graphs held in Settings.Current.StoreItems. Selecting an index
 * enables the Open and Delete commands. Open loads the item's three expressions into the game,
 * refreshes the main view model, and tells the views by messenger to refresh and hide the browse
 * screen. Delete removes the item and saves the settings, and Refresh lets other view models
 * rebind the list after adding an item.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

namespace Graph3D.ViewModels
{
    public class OpenViewModel : ViewModelBase
    {
        public OpenViewModel()
        {
            // Both commands can run only while an index is selected; the SelectedIndex setter
            // re-queries them.
            Open = new RelayCommand(OnOpen, () => IsSelected);
            Delete = new RelayCommand(OnDelete, () => IsSelected);
        }

        public IReadOnlyList<StoreItem> StoreItems => Settings.Current.StoreItems;

        private int? selectedIndex;
        public int? SelectedIndex
        {
            get => selectedIndex;
            set
            {
                if (selectedIndex != value)
                {
                    selectedIndex = value;

                    RaisePropertyChanged(() => SelectedIndex);
                    RaisePropertyChanged(() => IsSelected);

                    Open.RaiseCanExecuteChanged();
                    Delete.RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsSelected => SelectedIndex.HasValue;

        public RelayCommand Open { get; set; }

        public RelayCommand Delete { get; set; }

        public StoreItem GetStoreItem(int index)
        {
            // The list is indexed directly, so the index must be within the current item count.
            return Settings.Current.StoreItems[index];
        }

        public StoreItem GetSelectedItem()
        {
            return SelectedIndex.HasValue ? Settings.Current.StoreItems[SelectedIndex.Value] : null;
        }

        private void OnOpen()
        {
            // This runs only through the Open command, whose CanExecute ensures SelectedIndex has
            // a value.
            var item = Settings.Current.StoreItems[SelectedIndex.Value];
            if (item != null)
            {
                Graph3DGame.Current.CurrentFunctionF = item.ExpressionF;
                Graph3DGame.Current.CurrentFunctionG = item.ExpressionG;
                Graph3DGame.Current.CurrentFunctionH = item.ExpressionH;

                // With automatic Z range on, the range is recomputed from the three new
                // expressions before the refresh.
                if (Graph3DGame.Current.AutoZRange)
                    Graph3DGame.Current.RangeZ = Graph3DGame.Current.GetAutoRange(item.ExpressionF, item.ExpressionG, item.ExpressionH);

                ViewModelLocator.SharedLocator.Main.Refresh();
                Messenger.Default.Send("Refresh");
                Messenger.Default.Send("HideBrowse");
            }
        }

        private void OnDelete()
        {
            if (SelectedIndex.HasValue)
                Remove(SelectedIndex.Value);
        }

        public void Remove(int index)
        {
            var storeItem = GetStoreItem(index);
            if (storeItem != null)
            {
                Settings.Current.StoreItems.Remove(storeItem);

                Settings.Current.Save();

                // Clearing the selection disables Open and Delete, since the removed index may now
                // point to another item or past the end.
                SelectedIndex = null;

                RaisePropertyChanged(() => StoreItems);
            }
        }

        public bool IsPredefined(int index)
        {
            var storeItem = GetStoreItem(index);
            // Items without a Date count as predefined; items saved by SaveViewModel always get a
            // Date.
            return storeItem != null && storeItem.Date == null;
        }

        public void Refresh()
        {
            RaisePropertyChanged(() => StoreItems);
        }
    }
}
