/*
 * Builds the action bar's list of three ActionItem entries, each with the Dashboard image and a
 * title from resources (Cross, Add, Information), and selects the first one at start. Both the
 * list and the selection can be replaced, and each setter raises a change notice under its own
 * property name.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Metadata_Manager.UserControls;

namespace Metadata_Manager.Pages
{
    public class ActionBarViewModel : ViewModelBase
    {
        private ObservableCollection<ActionItem> _sideBarItems;
        private ActionItem _selectedSideBarItem;

        public ActionBarViewModel()
        {
            _sideBarItems = new ObservableCollection<ActionItem>();

            _sideBarItems.Add(new ActionItem() { Image = Properties.Resources.Dashboard, Title = Properties.Resources.Cross });
            _sideBarItems.Add(new ActionItem() { Image = Properties.Resources.Dashboard, Title = Properties.Resources.Add });
            _sideBarItems.Add(new ActionItem() { Image = Properties.Resources.Dashboard, Title = Properties.Resources.Information });

            // Selection starts at the first of the three items, so it is not null until a caller
            // assigns one.
            _selectedSideBarItem = _sideBarItems[0];
        }

        public ObservableCollection<ActionItem> ActionItems
        {
            get
            {
                return _sideBarItems;
            }
            set
            {
                // Replacing the collection leaves SelectedSideBarItem untouched, so the selection
                // may then refer to an item outside the new list.
                _sideBarItems = value;
                OnPropertyChanged("ActionItems");
            }
        }

        public ActionItem SelectedSideBarItem
        {
            get
            {
                return _selectedSideBarItem;
            }
            set
            {
                _selectedSideBarItem = value;
                OnPropertyChanged("SelectedSideBarItem");
            }
        }
    }
}
