/*
 * Holds the explorer page's bindable state: one fixed collection of explorer items plus single
 * values for the header check box, status line, action panel, filter marker and notification. Each
 * property setter stores its value and calls ViewModelBase.OnPropertyChanged with its own name.
 * That text must match the property name exactly for a binding to refresh. The three Visibility
 * values start Collapsed, so those parts stay hidden until a caller sets them.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using Metadata_Manager.UserControls;

namespace Metadata_Manager.Pages
{
    /// <summary>
    /// The explorer page's state: the site's lists (and loaded items), the header check box, the
    /// running action's status line, the action panel and the notification.
    /// </summary>
    public class ExplorerViewModel : ViewModelBase
    {
        /// <summary>
        /// Created once and exposed only through a getter, so bindings keep this one instance;
        /// callers add, remove or clear items in place, and ObservableCollection reports each such
        /// change to the view.
        /// </summary>
        private ObservableCollection<ExplorerItem> _childNodes = new ObservableCollection<ExplorerItem>();
        private bool _isSelected;
        private string _statusMessage = "";
        private Visibility _statusVisibility = Visibility.Collapsed;
        private Visibility _actionsVisibility = Visibility.Collapsed;
        private Visibility _filterApplied = Visibility.Collapsed;
        private string _notifyTitle = "";
        /// <summary>
        /// Starts null, unlike the text fields, which start empty.
        /// </summary>
        private ImageSource _notifyImage;
        private string _notifyText = "";

        public ObservableCollection<ExplorerItem> ChildNodes
        {
            get { return _childNodes; }
        }

        /// <summary>
        /// The header check box: selects or clears every row in view.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            // The setter only stores the value and notifies; it does not touch ChildNodes, and
            // like every setter here it raises PropertyChanged even when the value is unchanged.
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                _statusMessage = value;
                OnPropertyChanged("StatusMessage");
            }
        }

        public Visibility StatusVisibility
        {
            get { return _statusVisibility; }
            set
            {
                _statusVisibility = value;
                OnPropertyChanged("StatusVisibility");
            }
        }

        public Visibility ActionsVisibility
        {
            get { return _actionsVisibility; }
            set
            {
                _actionsVisibility = value;
                OnPropertyChanged("ActionsVisibility");
            }
        }

        public Visibility FilterApplied
        {
            get { return _filterApplied; }
            set
            {
                _filterApplied = value;
                OnPropertyChanged("FilterApplied");
            }
        }

        public string NotifyTitle
        {
            get { return _notifyTitle; }
            set
            {
                _notifyTitle = value;
                OnPropertyChanged("NotifyTitle");
            }
        }

        public ImageSource NotifyImage
        {
            get { return _notifyImage; }
            set
            {
                _notifyImage = value;
                OnPropertyChanged("NotifyImage");
            }
        }

        public string NotifyText
        {
            get { return _notifyText; }
            set
            {
                _notifyText = value;
                OnPropertyChanged("NotifyText");
            }
        }
    }
}
