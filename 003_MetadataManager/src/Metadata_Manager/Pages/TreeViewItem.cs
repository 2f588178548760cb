using System;
using System.Collections.ObjectModel;
using Metadata_Manager.UserControls;

namespace Metadata_Manager.Pages
{
    /// <summary>
    /// A node of the taxonomy and content-type trees (a view model, shown through the
    /// HierarchicalDataTemplate in GenericResources.xaml): term store, group, term set, term or
    /// content type, with the names of its parents so an action can find it again. It holds no
    /// WPF type (the icon and brush are kept as object), so TaxManager's work on nodes runs
    /// without WPF.
    /// </summary>
    public class TreeViewItem : ViewModelBase
    {
        private bool _isSelected;
        private string _title;
        private object _image;
        private object _tblForeground;
        private string _description;
        private string _userName;
        private string _labels;
        private string _contact;
        private string _group;
        private string _parentName;
        private string _parentGroup;

        public ObservableCollection<TreeViewItem> Items { get; } = new ObservableCollection<TreeViewItem>();

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        /// <summary>
        /// The node's icon, an ImageSource.
        /// </summary>
        public object Image
        {
            get { return _image; }
            set
            {
                _image = value;
                OnPropertyChanged("Image");
            }
        }

        /// <summary>
        /// The title's brush, a Brush; none gives the default.
        /// </summary>
        public object TblForeground
        {
            get { return _tblForeground; }
            set
            {
                _tblForeground = value;
                OnPropertyChanged("TblForeground");
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged("Description");
            }
        }

        public string UserName
        {
            get { return _userName; }
            set
            {
                _userName = value;
                OnPropertyChanged("UserName");
            }
        }

        public string Labels
        {
            get { return _labels; }
            set
            {
                _labels = value;
                OnPropertyChanged("Labels");
            }
        }

        public string Contact
        {
            get { return _contact; }
            set
            {
                _contact = value;
                OnPropertyChanged("Contact");
            }
        }

        public string Group
        {
            get { return _group; }
            set
            {
                _group = value;
                OnPropertyChanged("Group");
            }
        }

        public string ParentName
        {
            get { return _parentName; }
            set
            {
                _parentName = value;
                OnPropertyChanged("ParentName");
            }
        }

        public string ParentGroup
        {
            get { return _parentGroup; }
            set
            {
                _parentGroup = value;
                OnPropertyChanged("ParentGroup");
            }
        }

        /// <summary>
        /// The node's kind, one of GenericResources' TermStoreString, TermGroupString,
        /// TermSetString, TermString or ContentTypeString.
        /// </summary>
        public string Type { get; set; }
        public Guid ID { get; set; }
        public Guid GroupID { get; set; }
        /// <summary>
        /// The store's working language (an LCID as text).
        /// </summary>
        public string Language { get; set; }
        public string StoreName { get; set; }
        public string GroupName { get; set; }
        public string TermSetName { get; set; }
        public string SubTermName { get; set; }
        public bool Policy { get; set; }
    }
}
