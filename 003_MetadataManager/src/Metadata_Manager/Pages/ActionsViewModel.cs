/*
 * Holds bindable state for the actions panel: a collection of ExplorerItem nodes, four Visibility
 * flags and two text fields. Every setter stores the value and calls OnPropertyChanged with the
 * property's name, even when the value is unchanged. At start the cross-mark and no-items flags
 * are Visible, as the enum's default, while the add-mark and items flags are Collapsed.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Metadata_Manager.UserControls;

namespace Metadata_Manager.Pages
{
    public class ActionsViewModel : ViewModelBase
    {
        private ObservableCollection<ExplorerItem> childNodes;

        /// <summary>
        /// Left unset, so it starts as Visibility.Visible, the enum's zero value;
        /// _noItemsVisibility starts the same way.
        /// </summary>
        private System.Windows.Visibility _crossMarkVisibility;
        private System.Windows.Visibility _addMarkVisibility = Visibility.Collapsed;
        private System.Windows.Visibility _noItemsVisibility;
        private System.Windows.Visibility _itemsVisibility = Visibility.Collapsed;

        /// <summary>
        /// Both texts start empty rather than null, so bound text shows blank before anything is
        /// set.
        /// </summary>
        private string _info = "";
        private string _information = "";


        public ActionsViewModel()
        {
            // The collection exists from construction, so items can be added without a null check;
            // adding items changes the collection itself and does not go through the ChildNodes
            // setter.
            childNodes = new ObservableCollection<ExplorerItem>();
        }

        public ObservableCollection<ExplorerItem> ChildNodes
        {
            get
            {
                return childNodes;
            }
            set
            {
                childNodes = value;
                this.OnPropertyChanged("ChildNodes");
            }
        }

        public System.Windows.Visibility CrossMarkVisibility
        {
            get
            {
                return _crossMarkVisibility;
            }
            set
            {
                _crossMarkVisibility = value;
                this.OnPropertyChanged("CrossMarkVisibility");
            }
        }

        public System.Windows.Visibility AddMarkVisibility
        {
            get
            {
                return _addMarkVisibility;
            }
            set
            {
                _addMarkVisibility = value;
                this.OnPropertyChanged("AddMarkVisibility");
            }
        }

        public System.Windows.Visibility NoItemsVisibility
        {
            get
            {
                return _noItemsVisibility;
            }
            set
            {
                _noItemsVisibility = value;
                this.OnPropertyChanged("NoItemsVisibility");
            }
        }

        public System.Windows.Visibility ItemsVisibility
        {
            get
            {
                return _itemsVisibility;
            }
            set
            {
                _itemsVisibility = value;
                this.OnPropertyChanged("ItemsVisibility");
            }
        }


        public string Info
        {
            get
            {
                return _info;
            }
            set
            {
                _info = value;
                this.OnPropertyChanged("Info");
            }
        }

        public string Information
        {
            get
            {
                return _information;
            }
            set
            {
                _information = value;
                this.OnPropertyChanged("Information");
            }
        }

    }
}
