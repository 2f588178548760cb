/*
 * Holds the boolean state behind an advanced filter dialog as three groups of eight properties:
 * the settings themselves (ContentApproval through AllowQuickEdit), matching Enable flags, and
 * matching AccessEnable flags. Each setter stores the value, then passes the property's own name
 * to OnPropertyChanged inherited from ViewModelBase. An Enable setter also assigns its value to
 * the matching AccessEnable property, so each Access flag follows its Enable flag until it is set
 * on its own. AdvancedFilterWindow in this document takes an instance as its DataContext.
 */
using Metadata_Manager.UserControls;

namespace Metadata_Manager.Windows
{
    public class AdvFilterViewModel : ViewModelBase
    {
        #region Variables

        /// <summary>
        /// Variables
        /// </summary>
        bool _contentApproval, _minorVersions, _versions, _requireCheckOut, _contentTypes, _allowNewFolders, _appearinSearch, _allowQuickEdit,
            _enableContentApproval, _enableMinorVersions, _enableVersions, _enableRequireCheckOut, _enableContentTypes, _enableAllowNewFolders,
            _EnableAppearinSearch, _enableAllowQuickEdit, _accessEnableContentApproval, _accessEnableMinorVersions, _accessEnableVersions, _accessEnableRequireCheckOut, _accessEnableContentTypes, _accessEnableAllowNewFolders,
            _accessEnableAppearinSearch, _accessEnableAllowQuickEdit;
        #endregion

        #region Properties
        /// <summary>
        /// Content Approval Bool
        /// </summary>
        public bool ContentApproval
        {
            // The eight setting properties only store and notify; nothing in this class reads
            // them, so their effect depends on whatever binds to or reads the model.
            get
            {
                return _contentApproval;
            }
            set
            {
                // There is no comparison with the old value, so assigning the same value again
                // still calls OnPropertyChanged.
                _contentApproval = value;
                // The name string is not checked by the compiler and must be renamed together with
                // the property.
                OnPropertyChanged("ContentApproval");
            }
        }

        /// <summary>
        /// Minor Version
        /// </summary>
        public bool MinorVersions
        {
            get
            {
                return _minorVersions;
            }
            // Setting MinorVersions does not touch EnableMinorVersions or
            // AccessEnableMinorVersions; the three groups link only from Enable to Access.
            set
            {
                _minorVersions = value;
                OnPropertyChanged("MinorVersions");
            }
        }

        /// <summary>
        /// Enable Versioning
        /// </summary>
        public bool Versioning
        {
            // Versioning is backed by _versions, so the property name, field name and notification
            // string do not all share one spelling.
            get
            {
                return _versions;
            }
            set
            {
                _versions = value;
                // The notified name is the property name "Versioning", not the field name.
                OnPropertyChanged("Versioning");
            }
        }

        /// <summary>
        /// Require Check Out
        /// </summary>
        public bool RequireCheckOut
        {
            get
            {
                return _requireCheckOut;
            }
            set
            {
                _requireCheckOut = value;
                OnPropertyChanged("RequireCheckOut");
            }
        }

        /// <summary>
        /// Content types
        /// </summary>
        public bool ContentTypes
        {
            get
            {
                return _contentTypes;
            }
            set
            {
                _contentTypes = value;
                OnPropertyChanged("ContentTypes");
            }
        }

        /// <summary>
        /// Allow New Folder
        /// </summary>
        public bool AllowNewFolders
        {
            get
            {
                return _allowNewFolders;
            }
            set
            {
                _allowNewFolders = value;
                OnPropertyChanged("AllowNewFolders");
            }
        }

        /// <summary>
        /// Appear in Search
        /// </summary>
        public bool AppearInSearch
        {
            get
            {
                // The backing field spells "in" in lower case while the property and notification
                // use AppearInSearch.
                return _appearinSearch;
            }
            set
            {
                _appearinSearch = value;
                OnPropertyChanged("AppearInSearch");
            }
        }

        /// <summary>
        /// Allow Quick Edit
        /// </summary>
        public bool AllowQuickEdit
        {
            get
            {
                return _allowQuickEdit;
            }
            set
            {
                _allowQuickEdit = value;
                OnPropertyChanged("AllowQuickEdit");
            }
        }

        /// <summary>
        /// Enable Content Approval (bool)
        /// </summary>
        public bool EnableContentApproval
        {
            get
            {
                return _enableContentApproval;
            }
            // Setting EnableContentApproval raises two notifications in order:
            // EnableContentApproval here, then AccessEnableContentApproval from the nested setter;
            // setting true leaves both fields true.
            set
            {
                _enableContentApproval = value;
                OnPropertyChanged("EnableContentApproval");
                // Assigning through the property rather than the field is what raises the Access
                // notification; writing _accessEnableContentApproval directly would change the
                // value with no notification.
                AccessEnableContentApproval = _enableContentApproval;
            }
        }

        /// <summary>
        /// Enable Minor Versions : True or False
        /// </summary>
        public bool EnableMinorVersions
        {
            get
            {
                return _enableMinorVersions;
            }
            set
            {
                _enableMinorVersions = value;
                OnPropertyChanged("EnableMinorVersions");
                // If AccessEnableMinorVersions is later set by itself, the two flags stay
                // different until EnableMinorVersions is assigned again.
                AccessEnableMinorVersions = _enableMinorVersions;
            }
        }

        /// <summary>
        /// Enable versoning True of False
        /// </summary>
        public bool EnableVersioning
        {
            get
            {
                return _enableVersions;
            }
            set
            {
                _enableVersions = value;
                OnPropertyChanged("EnableVersioning");
                // EnableVersioning mirrors into AccessEnableVersioning only, never into Versioning
                // itself.
                AccessEnableVersioning = _enableVersions;
            }
        }

        /// <summary>
        /// Enable require check out True or False
        /// </summary>
        public bool EnableRequireCheckOut
        {
            get
            {
                return _enableRequireCheckOut;
            }
            set
            {
                _enableRequireCheckOut = value;
                OnPropertyChanged("EnableRequireCheckOut");
                // Same one-way mirror: EnableRequireCheckOut set to false forces
                // AccessEnableRequireCheckOut to false as well.
                AccessEnableRequireCheckOut = _enableRequireCheckOut;
            }
        }

        /// <summary>
        /// Enable Content Types
        /// </summary>
        public bool EnableContentTypes
        {
            get
            {
                return _enableContentTypes;
            }
            set
            {
                _enableContentTypes = value;
                OnPropertyChanged("EnableContentTypes");
                // Mirrors the new value into AccessEnableContentTypes, which raises its own
                // notification after this one.
                AccessEnableContentTypes = _enableContentTypes;
            }
        }

        /// <summary>
        /// To enable or disable allow new folders
        /// </summary>
        public bool EnableAllowNewFolders
        {
            get
            {
                return _enableAllowNewFolders;
            }
            set
            {
                _enableAllowNewFolders = value;
                OnPropertyChanged("EnableAllowNewFolders");
                // Mirrors into AccessEnableAllowNewFolders; the order means listeners see the
                // Enable change before the Access change.
                AccessEnableAllowNewFolders = _enableAllowNewFolders;
            }
        }

        /// <summary>
        /// To Enable or Disable Appear in Search
        /// </summary>
        public bool EnableAppearInSearch
        {
            get
            {
                // This backing field is the one field starting with a capital letter; edits must
                // use that spelling.
                return _EnableAppearinSearch;
            }
            set
            {
                _EnableAppearinSearch = value;
                OnPropertyChanged("EnableAppearInSearch");
                // Reads from the field just assigned, so the Access flag gets exactly the value
                // passed in.
                AccessEnableAppearInSearch = _EnableAppearinSearch;
            }
        }

        /// <summary>
        /// To enable or disbale allow quick edit
        /// </summary>
        public bool EnableAllowQuickEdit
        {
            get
            {
                return _enableAllowQuickEdit;
            }
            set
            {
                _enableAllowQuickEdit = value;
                OnPropertyChanged("EnableAllowQuickEdit");
                // Last of the eight mirrors; each Enable setter writes only its own matching
                // Access property.
                AccessEnableAllowQuickEdit = _enableAllowQuickEdit;
            }
        }

        /// <summary>
        /// Access Enable Content Approval
        /// </summary>
        public bool AccessEnableContentApproval
        {
            get
            {
                return _accessEnableContentApproval;
            }
            // AccessEnable setters have no side effects; assigning one never writes back to the
            // Enable property.
            set
            {
                _accessEnableContentApproval = value;
                OnPropertyChanged("AccessEnableContentApproval");
            }
        }

        /// <summary>
        /// Access Enable Minor Versioning
        /// </summary>
        public bool AccessEnableMinorVersions
        {
            get
            {
                return _accessEnableMinorVersions;
            }
            set
            {
                _accessEnableMinorVersions = value;
                OnPropertyChanged("AccessEnableMinorVersions");
            }
        }

        /// <summary>
        /// Access Enable Versioning
        /// </summary>
        public bool AccessEnableVersioning
        {
            get
            {
                return _accessEnableVersions;
            }
            set
            {
                // Name string "AccessEnableVersioning" matches the property, while its backing
                // field is _accessEnableVersions.
                _accessEnableVersions = value;
                OnPropertyChanged("AccessEnableVersioning");
            }
        }

        /// <summary>
        /// Access Enable Require Check Out
        /// </summary>
        public bool AccessEnableRequireCheckOut
        {
            get
            {
                return _accessEnableRequireCheckOut;
            }
            set
            {
                _accessEnableRequireCheckOut = value;
                OnPropertyChanged("AccessEnableRequireCheckOut");
            }
        }

        /// <summary>
        /// Access Enable Content Types
        /// </summary>
        public bool AccessEnableContentTypes
        {
            get
            {
                return _accessEnableContentTypes;
            }
            set
            {
                // Only this notification is raised; EnableContentTypes keeps whatever value it
                // had.
                _accessEnableContentTypes = value;
                OnPropertyChanged("AccessEnableContentTypes");
            }
        }

        /// <summary>
        /// Access Enable Allow New Folder
        /// </summary>
        public bool AccessEnableAllowNewFolders
        {
            get
            {
                return _accessEnableAllowNewFolders;
            }
            set
            {
                _accessEnableAllowNewFolders = value;
                OnPropertyChanged("AccessEnableAllowNewFolders");
            }
        }

        /// <summary>
        /// Access Enable Appear In Search
        /// </summary>
        public bool AccessEnableAppearInSearch
        {
            get
            {
                return _accessEnableAppearinSearch;
            }
            set
            {
                // Backed by _accessEnableAppearinSearch with lower-case "in", like the other
                // AppearInSearch fields.
                _accessEnableAppearinSearch = value;
                OnPropertyChanged("AccessEnableAppearInSearch");
            }
        }

        /// <summary>
        /// Access Enable Allow Quick Edit
        /// </summary>
        public bool AccessEnableAllowQuickEdit
        {
            get
            {
                return _accessEnableAllowQuickEdit;
            }
            set
            {
                // Last property of the class; like every setter here it stores first and notifies
                // second, so listeners reading the property see the new value.
                _accessEnableAllowQuickEdit = value;
                OnPropertyChanged("AccessEnableAllowQuickEdit");
            }
        }
        #endregion
    }
}
