/*
 * Bindable settings model for the list settings page. Each property setter stores its value and
 * raises a change notification named by a StringResources constant. Every boolean setting has a
 * paired text property, and the boolean setter rewrites that text, so a caller that wants custom
 * text must set the boolean first and the text second. The two version limits are strings, so they
 * can show placeholder text as well as numbers.
 */
using Metadata_Manager.UserControls;

namespace Metadata_Manager.Pages.Status_Pages
{
    /// <summary>
    /// Application data class.
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        #region Application variables
        private bool _contentApproval;
        private bool _versioning;
        private bool _minorVersioning;
        private bool _requireCheckout;
        private bool _contentTypes;
        private bool _newFolders;
        private bool _appearInSearch;
        private bool _quickEdit;
        /// <summary>
        /// Default status text, shown until StatusMessage is set.
        /// </summary>
        private string _statusMessage = "This will update all child item's loaded";
        private string _title = "";
        private string _description="";
        private string _templateName="";
        /// <summary>
        /// Each text default matches the hint that the paired boolean's setter gives for false,
        /// which is the boolean's initial value.
        /// </summary>
        private string _contentApprovalText = "Move Right to Edit";
        private string _versioningText = "Move Right to Edit";
        private string _minorVersioningText = "Move Right to Edit";
        private string _requireCheckoutText = "Move Right to Edit";
        private string _contentTypesText = "Move Right to Edit";
        private string _newFoldersText = "Move Right to Edit";
        private string _appearInSearchText = "Move Right to Edit";
        private string _quickEditText = "Move Right to Edit";
        /// <summary>
        /// Limits start as the text "0" rather than a number, because they are bound and displayed
        /// as strings.
        /// </summary>
        private string _majorLimit= "0";
        private string _minorLimit = "0";
        #endregion

        #region Constructors
        public SettingsViewModel()
        {
        }
        #endregion
        #region Persistent Properties
       
        
       
        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                _statusMessage = value;
                // Notifies under the LoadingDocumentsName constant, so a binding must use that
                // name to see StatusMessage change.
                OnPropertyChanged(StringResources.LoadingDocumentsName);
            }
        }
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged(StringResources.TitleName);
            }
        }
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged(StringResources.DescriptionName);
            }
        }
        public string TemplateName
        {
            get { return _templateName; }
            set
            {
                _templateName = value;
                OnPropertyChanged(StringResources.TemplateNameName);
            }
        }

        

        /// <summary>
        /// Setting this also sets ContentApprovalText, which raises its own notification first, and
        /// then notifies for ContentApproval. For example, true gives "Moving Right will Restore
        /// Load Value".
        /// </summary>
        public bool ContentApproval
        {
            get { return _contentApproval; }
            set
            {
                _contentApproval = value;
                // Every assignment re-derives the text, even when the value has not changed, so
                // any custom text set earlier is replaced.
                if(_contentApproval == true)
                {
                    ContentApprovalText = "Moving Right will Restore Load Value";
                }
                else
                {
                    ContentApprovalText = "Move Right to Edit";
                }
                OnPropertyChanged(StringResources.ContentApprovalName);
            }
        }
        /// <summary>
        /// Set directly, this text lasts only until ContentApproval is assigned again.
        /// </summary>
        public string ContentApprovalText
        {
            get { return _contentApprovalText; }
            set
            {
                _contentApprovalText = value;
                OnPropertyChanged(StringResources.ContentApprovalTextName);
            }
        }
        /// <summary>
        /// Keeps the same order as ContentApproval: VersioningText is updated and notified before
        /// Versioning's own change.
        /// </summary>
        public bool Versioning
        {
            get { return _versioning; }
            set
            {
                _versioning = value;
                if (_versioning == true)
                {
                    VersioningText = "Moving Right will Restore Load Value";
                }
                else
                {
                    VersioningText = "Move Right to Edit";
                }
                OnPropertyChanged(StringResources.VersioningName);
            }
        }
        public string VersioningText
        {
            get { return _versioningText; }
            set
            {
                _versioningText = value;
                OnPropertyChanged(StringResources.VersioningTextName);
            }
        }
        /// <summary>
        /// The text changes with each assignment here, as it does for Versioning, and is
        /// independent of it.
        /// </summary>
        public bool MinorVersioning
        {
            get { return _minorVersioning; }
            set
            {
                _minorVersioning = value;
                if (_minorVersioning == true)
                {
                    MinorVersioningText = "Moving Right will Restore Load Value";
                }
                else
                {
                    MinorVersioningText = "Move Right to Edit";
                }
                OnPropertyChanged(StringResources.MinorVersioningName);
            }
        }
        public string MinorVersioningText
        {
            get { return _minorVersioningText; }
            set
            {
                _minorVersioningText = value;
                OnPropertyChanged(StringResources.MinorVersioningTextName);
            }
        }
        /// <summary>
        /// Setting true shows the restore hint, and setting false shows "Move Right to Edit" in
        /// RequireCheckoutText.
        /// </summary>
        public bool RequireCheckout
        {
            get { return _requireCheckout; }
            set
            {
                _requireCheckout = value;
                if (_requireCheckout == true)
                {
                    RequireCheckoutText = "Moving Right will Restore Load Value";
                }
                else
                {
                    RequireCheckoutText = "Move Right to Edit";
                }
                OnPropertyChanged(StringResources.RequireCheckoutName);
            }
        }
        public string RequireCheckoutText
        {
            get { return _requireCheckoutText; }
            set
            {
                _requireCheckoutText = value;
                OnPropertyChanged(StringResources.RequireCheckoutTextName);
            }
        }
        /// <summary>
        /// Follows the same pattern: the boolean decides ContentTypesText at every assignment.
        /// </summary>
        public bool ContentTypes
        {
            get { return _contentTypes; }
            set
            {
                _contentTypes = value;
                if (_contentTypes == true)
                {
                    ContentTypesText = "Moving Right will Restore Load Value";
                }
                else
                {
                    ContentTypesText = "Move Right to Edit";
                }
                OnPropertyChanged(StringResources.ContentTypesName);
            }
        }
        public string ContentTypesText
        {
            get { return _contentTypesText; }
            set
            {
                _contentTypesText = value;
                OnPropertyChanged(StringResources.ContentTypesTextName);
            }
        }
        /// <summary>
        /// NewFoldersText is rewritten from this value each time it is set.
        /// </summary>
        public bool NewFolders
        {
            get { return _newFolders; }
            set
            {
                _newFolders = value;
                if (_newFolders == true)
                {
                    NewFoldersText = "Moving Right will Restore Load Value";
                }
                else
                {
                    NewFoldersText = "Move Right to Edit";
                }
                OnPropertyChanged(StringResources.NewFoldersName);
            }
        }
        public string NewFoldersText
        {
            get { return _newFoldersText; }
            set
            {
                _newFoldersText = value;
                OnPropertyChanged(StringResources.NewFoldersTextName);
            }
        }
        /// <summary>
        /// AppearInSearchText is rewritten from this value each time it is set.
        /// </summary>
        public bool AppearInSearch
        {
            get { return _appearInSearch; }
            set
            {
                _appearInSearch = value;
                if (_appearInSearch == true)
                {
                    AppearInSearchText = "Moving Right will Restore Load Value";
                }
                else
                {
                    AppearInSearchText = "Move Right to Edit";
                }
                OnPropertyChanged(StringResources.AppearInSearchName);
            }
        }
        public string AppearInSearchText
        {
            get { return _appearInSearchText; }
            set
            {
                _appearInSearchText = value;
                OnPropertyChanged(StringResources.AppearInSearchTextName);
            }
        }
        /// <summary>
        /// QuickEditText follows this value too; the page sets it to false in both load branches.
        /// </summary>
        public bool QuickEdit
        {
            get { return _quickEdit; }
            set
            {
                _quickEdit = value;
                if (_quickEdit == true)
                {
                    QuickEditText = "Moving Right will Restore Load Value";
                }
                else
                {
                    QuickEditText = "Move Right to Edit";
                }
                OnPropertyChanged(StringResources.QuickEditName);
            }
        }
        public string QuickEditText
        {
            get { return _quickEditText; }
            set
            {
                _quickEditText = value;
                OnPropertyChanged(StringResources.QuickEditTextName);
            }
        }
        /// <summary>
        /// Holds either a number as text or a placeholder such as "-- Mixed Value --"; nothing here
        /// checks that it is numeric.
        /// </summary>
        public string MajorLimit
        {
            get { return _majorLimit; }
            set
            {
                _majorLimit = value;
                OnPropertyChanged(StringResources.MajorLimitName);
            }
        }
        /// <summary>
        /// Like MajorLimit, it takes any string, and its change is raised under MinorLimitName.
        /// </summary>
        public string MinorLimit
        {
            get { return _minorLimit; }
            set
            {
                _minorLimit = value;
                OnPropertyChanged(StringResources.MinorLimitName);
            }
        }
        #endregion
    }
}
