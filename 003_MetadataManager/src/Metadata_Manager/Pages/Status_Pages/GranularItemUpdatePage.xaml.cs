/*
 * Builds an editable list of SharePoint field rows from the nodes selected in an ActionsViewModel.
 * On load, a single selected item gives one row per qualifying field, filled with that item's
 * stored values; a single list, or several items, gives blank rows for the list's editable fields.
 * Each row makes one of its textbox, combobox or checkbox visibilities Visible according to the
 * field type, and combobox rows carry choice values or site user titles. Rows are added to
 * ItemsViewModel.UpdateItems, the page's DataContext.
 */
using Metadata_Manager.UserControls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Pelvera.SharePoint.Core;
using Pelvera.Windows.Logging;

namespace Metadata_Manager.Pages.Status_Pages
{
    /// <summary>
    /// Interaction logic for GranularItemUpdatePage.xaml
    /// </summary>
    public partial class GranularItemUpdatePage : Page
    {


        private ActionsViewModel _actionsViewModel;

        /// <summary>
        /// Holds the rows shown by the page; Page_Loaded adds to its UpdateItems collection.
        /// </summary>
        private ItemsViewModel _itemsModel;
        public GranularItemUpdatePage(ActionsViewModel actionsViewModel)
        {
            InitializeComponent();
            _actionsViewModel = actionsViewModel;

            _itemsModel = new ItemsViewModel();

            this.DataContext = _itemsModel;

        }


        /// <summary>
        /// As an async void handler it has no caller to receive exceptions, so all of its work,
        /// including the parts after each await, runs inside the try and is logged on failure.
        /// </summary>
        async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both queries are deferred and run again on each Count, Any or FirstOrDefault
                // call. The branch depends on their counts: one item takes the first branch
                // whatever the list count; zero items and one list, or three items, take the
                // second; zero items and two lists add nothing.
                var lists = _actionsViewModel.ChildNodes.Where(c => c.ItemType == Enums.ExplorerItemType.List);
                var items = _actionsViewModel.ChildNodes.Where(c => c.ItemType == Enums.ExplorerItemType.Item);
                // Only User fields fill this, and it is fetched again for each User field.
                Pelvera.BrivoLix.Core.SharePoint.SPOnlineClaimsContext.SPUserInformationCache userCache = null;
                if (items != null && items.Count() == 1)
                {
                    // If the node's Item is not an SPItemCache, item is null, the next line throws
                    // and the outer catch logs it.
                    SPItemCache item = items.FirstOrDefault().Item as SPItemCache;

                    SPListCache list = item.ContainingList;

                    // The stored values are keyed by SPFieldCache, so the same field objects from
                    // list.Fields are used for lookup below.
                    var properties = await item.ItemProperties;

                    var fields = await list.Fields;
                    foreach (SPFieldCache field in fields)
                    {
                        // A per-field try lets one failing field be logged with its display name
                        // while the remaining fields still get rows.
                        try
                        {
                            // Updateable visible fields are shown, plus Title, Description,
                            // Modified By (Editor) and Created By (Author) even when read-only;
                            // ComplianceAssetId is always left out.
                            if ((!field.ReadOnlyField && !field.Hidden && field.IsUpdateable || String.Equals(field.InternalName, "Title", StringComparison.InvariantCultureIgnoreCase) ||
                                String.Equals(field.InternalName, "Description", StringComparison.InvariantCultureIgnoreCase) || String.Equals(field.InternalName, "Editor", StringComparison.InvariantCultureIgnoreCase) || String.Equals(field.InternalName, "Author", StringComparison.InvariantCultureIgnoreCase)) && !String.Equals(field.InternalName, "ComplianceAssetId", StringComparison.InvariantCultureIgnoreCase))
                            {

                                // Starts as an empty value for fields that have no entry in the
                                // item's properties.
                                SPFieldValue cacheItem = new SPFieldValue("");
                                if (properties.ContainsKey(field))
                                {
                                    cacheItem = properties[field];
                                }
                                // Prefix matching means a type string such as "UserMulti" also
                                // gets a combobox.
                                if (field.FieldType.StartsWith("User") || field.FieldType.StartsWith("Choice"))
                                {
                                    ObservableCollection<string> cbItems = new ObservableCollection<string>();
                                    if (field.FieldType.StartsWith("Choice"))
                                        cbItems = new ObservableCollection<string>(field.Choices);
                                    else if (field.FieldType.StartsWith("User"))
                                    {
                                        // The options are the Title of every resolved principal in
                                        // the site user cache; a null cache leaves the combobox
                                        // with no options.
                                        userCache = await list.ParentWeb.Context.SiteUserInfoList;
                                        if (userCache != null)
                                        {
                                            var userTitles = userCache.ResolvedPrincipals.Values.Select(v => v.Title);
                                            cbItems = new ObservableCollection<string>(userTitles.ToList<string>());
                                        }
                                    }

                                    // Required fields get a trailing star, so a required "Status"
                                    // column is shown as "Status*".
                                    _itemsModel.UpdateItems.Add(new UpdateItem()
                                    {
                                        InternalName = field.InternalName,
                                        CheckboxVisibility = Visibility.Collapsed,
                                        TextboxVisibility = Visibility.Collapsed,
                                        ComboboxVisibility = Visibility.Visible,
                                        ColumnName = field.Required ? field.DisplayName + "*" : field.DisplayName,
                                        ColumnValue = cacheItem.ValueText,
                                        ColumnType = field.FieldType,
                                        Items = cbItems
                                    });
                                }
                                else if (field.FieldType == "Boolean")
                                {
                                    // The checkbox is ticked only when the stored text is exactly
                                    // "1"; "0", empty or any other text shows it unticked.
                                    _itemsModel.UpdateItems.Add(new UpdateItem()
                                    {
                                        InternalName = field.InternalName,
                                        TextboxVisibility = Visibility.Collapsed,
                                        ComboboxVisibility = Visibility.Collapsed,
                                        CheckboxVisibility = Visibility.Visible,
                                        ColumnName = field.Required ? field.DisplayName + "*" : field.DisplayName,
                                        ColumnType = field.FieldType,
                                        IsYesValue = cacheItem.ValueText == "1"
                                    });
                                }
                                else
                                {
                                    string colvalue = cacheItem.ValueText;
                                    if (field.FieldType.StartsWith("Multi Lookup"))
                                    {
                                        // Every comma becomes a semicolon, so "A,B" is shown as
                                        // "A;B", including commas that are part of a single lookup
                                        // value.
                                        colvalue = colvalue.Replace(',', ';');
                                    }
                                    _itemsModel.UpdateItems.Add(new UpdateItem()
                                    {
                                        InternalName = field.InternalName,
                                        CheckboxVisibility = Visibility.Collapsed,
                                        ComboboxVisibility = Visibility.Collapsed,
                                        TextboxVisibility = Visibility.Visible,
                                        ColumnName = field.Required ? field.DisplayName + "*" : field.DisplayName,
                                        ColumnValue = colvalue,
                                        ColumnType = field.FieldType
                                    });
                                }
                            }
                        }
                        catch (Exception fexcept)
                        {
                            LogService.ActiveLogWriter.WriteError(Guid.Empty, "GranularSideBarPage", "FieldItemAdddition", field.DisplayName, fexcept.Message);

                        }
                    }
                }
                else if ((lists != null && lists.Count() == 1) || (items != null && items.Count() > 1))
                {
                    // Several items with no list node take the fields of the first item's list.
                    SPListCache list = lists.Any() ? lists.FirstOrDefault().Item as SPListCache : (items.FirstOrDefault().Item as SPItemCache).ContainingList;

                    var fields = await list.Fields;
                    foreach (SPFieldCache field in fields)
                    {
                        // Unlike the single-item branch, Title, Description, Editor and Author are
                        // not forced in here. There is also no per-field try, so one failing field
                        // stops the loop and the outer catch logs it.
                        if (!field.ReadOnlyField && !field.Hidden && field.IsUpdateable)
                        {
                            if (field.FieldType.StartsWith("User") || field.FieldType.StartsWith("Choice"))
                            {
                                ObservableCollection<string> cbItems = new ObservableCollection<string>();
                                if (field.FieldType.StartsWith("Choice"))
                                    cbItems = new ObservableCollection<string>(field.Choices);
                                else if (field.FieldType.StartsWith("User"))
                                {
                                    userCache = await list.ParentWeb.Context.SiteUserInfoList;
                                    if (userCache != null)
                                    {
                                        var userTitles = userCache.ResolvedPrincipals.Values.Select(v => v.Title);
                                        cbItems = new ObservableCollection<string>(userTitles.ToList<string>());
                                    }
                                }
                                // Rows here start with an empty value, since the selection does
                                // not supply a single item's values.
                                _itemsModel.UpdateItems.Add(new UpdateItem()
                                {
                                    InternalName = field.InternalName,
                                    CheckboxVisibility = Visibility.Collapsed,
                                    TextboxVisibility = Visibility.Collapsed,
                                    ComboboxVisibility = Visibility.Visible,
                                    ColumnName = field.Required ? field.DisplayName + "*" : field.DisplayName,
                                    ColumnValue = "",
                                    ColumnType = field.FieldType,
                                    Items = cbItems
                                });

                            }
                            else if (field.FieldType == "Boolean")
                            {
                                // Every checkbox in this branch starts unticked.
                                _itemsModel.UpdateItems.Add(new UpdateItem()
                                {
                                    InternalName = field.InternalName,
                                    TextboxVisibility = Visibility.Collapsed,
                                    ComboboxVisibility = Visibility.Collapsed,
                                    CheckboxVisibility = Visibility.Visible,
                                    ColumnName = field.Required ? field.DisplayName + "*" : field.DisplayName,
                                    ColumnType = field.FieldType,
                                    IsYesValue = false
                                });
                            }
                            else
                            {


                                _itemsModel.UpdateItems.Add(new UpdateItem()
                                {
                                    InternalName = field.InternalName,
                                    CheckboxVisibility = Visibility.Collapsed,
                                    ComboboxVisibility = Visibility.Collapsed,
                                    TextboxVisibility = Visibility.Visible,
                                    ColumnName = field.Required ? field.DisplayName + "*" : field.DisplayName,
                                    ColumnValue = "",
                                    ColumnType = field.FieldType
                                });
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "NextPage", "Page_Loaded", ex.Message);

            }
        }
        void Update()
        {
        }


    }

    #region -- Items View model

    /// <summary>
    /// Holds the page's rows plus two status messages with default texts. Each setter stores the
    /// value and then calls OnPropertyChanged with the property's name.
    /// </summary>
    public class ItemsViewModel : ViewModelBase
    {
        private ObservableCollection<UpdateItem> _updateItems;

        string _listStatusMessage = "Select Options to update";
        string _itemStatusMessage = "Select items to update";

        public ItemsViewModel()
        {
            _updateItems = new ObservableCollection<UpdateItem>();

        }

        public ObservableCollection<UpdateItem> UpdateItems
        {
            get { return _updateItems; }
            // Replacing the whole collection raises the notification; adding rows to the existing
            // one relies on ObservableCollection's own change events.
            set { _updateItems = value; OnPropertyChanged("UpdateItems"); }
        }

        public string ListStatusMessage
        {
            get { return _listStatusMessage; }
            set { _listStatusMessage = value; OnPropertyChanged("ListStatusMessage"); }
        }


        public string ItemStatusMessage
        {
            get { return _itemStatusMessage; }
            set { _itemStatusMessage = value; OnPropertyChanged("ItemStatusMessage"); }
        }
    }

    #endregion

    #region -- UpdateItem View Model for Sidebar --

    /// <summary>
    /// One row per SharePoint field. Its auto-properties raise no change notifications, so
    /// Page_Loaded sets every value in the object initializer before adding the row.
    /// </summary>
    public class UpdateItem
    {
        /// <summary>
        /// The field's internal name, kept apart from ColumnName, which is the display name plus a
        /// star for required fields.
        /// </summary>
        public string InternalName { get; set; }
        public string ColumnName { get; set; }
        public string ColumnType { get; set; }
        public string ColumnValue { get; set; }

        /// <summary>
        /// Page_Loaded sets exactly one of these three to Visible and the other two to Collapsed; a
        /// row that left them unset would show all three, since Visible is the enum's default
        /// value.
        /// </summary>
        public Visibility TextboxVisibility { get; set; }
        public Visibility ComboboxVisibility { get; set; }
        public Visibility CheckboxVisibility { get; set; }

        /// <summary>
        /// Checkbox state for Boolean fields.
        /// </summary>
        public bool IsYesValue { get; set; }

  
        /// <summary>
        /// Combobox options; rows built for text and checkbox fields leave this null.
        /// </summary>
        public ObservableCollection<string> Items { get; set; }

    }
    #endregion
}
