using System;
using System.Collections.Generic;
using System.Windows;
using Metadata_Manager.UserControls;

namespace Metadata_Manager.Pages
{
    /// <summary>
    /// One node the explorer shows or hands to an action: a list or an item of the site (Item
    /// holds its SPListCache or SPItemCache), or the taxonomy or content-type node selected in the
    /// tree (SelectedItem holds its title).
    /// </summary>
    public class ExplorerItem : ViewModelBase
    {
        private bool _isSelected;
        private Visibility _checkBoxVisibility = Visibility.Collapsed;
        private string _title;
        private string _description;
        private string _contact;
        private string _labels;

        public Enums.ExplorerItemType ItemType { get; set; }

        /// <summary>
        /// The SharePoint object behind the node: an SPListCache for a list, an SPItemCache for an
        /// item.
        /// </summary>
        public object Item { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// False while the list filter hides the row.
        /// </summary>
        public bool InCurrentView { get; set; } = true;

        public Visibility CheckBoxVisibility
        {
            get { return _checkBoxVisibility; }
            set
            {
                _checkBoxVisibility = value;
                OnPropertyChanged("CheckBoxVisibility");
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

        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged("Description");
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

        public string Labels
        {
            get { return _labels; }
            set
            {
                _labels = value;
                OnPropertyChanged("Labels");
            }
        }

        #region Site node

        /// <summary>
        /// The web the list or item is in; the runner connects to it.
        /// </summary>
        public string URL { get; set; }
        public Guid ListID { get; set; }
        public string ItemID { get; set; }

        /// <summary>
        /// True once a list's items have been added under it.
        /// </summary>
        public bool IsExpanded { get; set; }

        #endregion

        #region Tree node

        public string SelectedItem { get; set; }
        public Guid ID { get; set; }
        public string UserName { get; set; }
        public string Language { get; set; }
        public List<int> SelectedLanguages { get; set; } = new List<int>();
        public string TermSetName { get; set; }
        public string ParentName { get; set; }
        public string ParentGroup { get; set; }
        public string Group { get; set; }
        public bool Policy { get; set; }

        #endregion
    }
}
