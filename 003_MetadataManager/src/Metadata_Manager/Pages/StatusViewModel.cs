/*
 * Bindable status summary holding a total, a URL and counts of sites, lists, columns and CTypes,
 * all as strings, plus two Visibility flags. Every setter stores the value and calls
 * OnPropertyChanged with its property's name, even when the value is unchanged.
 */
using System.Windows;
using Metadata_Manager.UserControls;

namespace Metadata_Manager.Pages
{
    public class StatusViewModel : ViewModelBase
    {

        /// <summary>
        /// Left unset, so it starts as Visibility.Visible, the enum's zero value, while
        /// _itemsVisibility starts Collapsed.
        /// </summary>
        System.Windows.Visibility _noItemsVisibility;
        System.Windows.Visibility _itemsVisibility = Visibility.Collapsed;
        /// <summary>
        /// The texts start empty rather than null, so bound fields show blank until filled.
        /// </summary>
        string _total = "";
        string _url = "";
        string _sitesCount = "";
        string _listsCount = "";
        string _columnsCount = "";
        string _cTypesCount = "";

        /// <summary>
        /// Nothing to set up here: every field gets its starting value from its declaration.
        /// </summary>
        public StatusViewModel()
        {

        }

        public string Total
        {
            get
            {
                return _total;
            }
            set
            {
                _total = value;
                OnPropertyChanged("Total");
            }
        }

        public string URL
        {
            get
            {
                return _url;
            }
            set
            {
                _url = value;
                OnPropertyChanged("URL");
            }
        }

        /// <summary>
        /// Because the counts are strings, a number must be turned into text before assigning; for
        /// example 12 sites becomes SitesCount = "12".
        /// </summary>
        public string SitesCount
        {
            get
            {
                return _sitesCount;
            }
            set
            {
                _sitesCount = value;
                OnPropertyChanged("SitesCount");
            }
        }

        public string ListsCount
        {
            get
            {
                return _listsCount;
            }
            set
            {
                _listsCount = value;
                OnPropertyChanged("ListsCount");
            }
        }

        public string ColumnsCount
        {
            get
            {
                return _columnsCount;
            }
            set
            {
                _columnsCount = value;
                OnPropertyChanged("ColumnsCount");
            }
        }

        public string CTypesCount
        {
            get
            {
                return _cTypesCount;
            }
            set
            {
                _cTypesCount = value;
                OnPropertyChanged("CTypesCount");
            }
        }

        /// <summary>
        /// The two flags are independent; nothing here keeps one the opposite of the other, so both
        /// must be set to switch between the empty and filled views.
        /// </summary>
        public System.Windows.Visibility NoItemsVisibility
        {
            get
            {
                return _noItemsVisibility;
            }
            set
            {
                _noItemsVisibility = value;
                OnPropertyChanged("NoItemsVisibility");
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
                OnPropertyChanged("ItemsVisibility");
            }
        }



    }
}
