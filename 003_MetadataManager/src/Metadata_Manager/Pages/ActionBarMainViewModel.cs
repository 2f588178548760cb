/*
 * Wraps a single ActionBarViewModel, created in the constructor, so a view can bind to it as
 * SideBarViewModel; assigning a new one raises a change notice.
 */
using System.Windows;
using Metadata_Manager.UserControls;

namespace Metadata_Manager.Pages
{
    public class ActionBarMainViewModel : ViewModelBase
    {
        private ActionBarViewModel _appSideBarViewModel;


        public ActionBarMainViewModel()
        {
            _appSideBarViewModel = new ActionBarViewModel();
        }

        public ActionBarViewModel SideBarViewModel
        {
            get
            {
                return _appSideBarViewModel;
            }
            set
            {
                _appSideBarViewModel = value;
                // The string passed must equal the property name, SideBarViewModel, not the type
                // name.
                OnPropertyChanged("SideBarViewModel");
            }
        }
    }
}
