/*
 * Drives the explorer screen. On its first load it lists the connected web's lists, then reads the
 * term stores, groups, term sets, terms and the web's content types into TaxTreeView on a worker
 * thread. Each menu handler takes either the checked site rows that are in view or the selected
 * tree node, wraps them as ExplorerItem objects in the ActionsViewModel it shares with
 * ActionsPage, and calls the matching ActionsPage method. ActionsPage calls back into Create,
 * Copy, Delete and the content-type methods, which change the taxonomy through their own
 * ClientContext. Create and the content-type methods reread the tree with Load when they succeed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Metadata_Manager.Resources;
using Metadata_Manager.Windows;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.SharePoint.Core;
using Pelvera.Windows.Logging;

namespace Metadata_Manager.Pages
{
    /// <summary>
    /// Interaction logic for ExplorerPage.xaml: the connected web's lists (and the items of a
    /// list opened with a double-click), the taxonomy and content-type tree, and the actions panel
    /// (ActionsFrame) the menu entries start their action in.
    /// </summary>
    public partial class ExplorerPage : Page
    {
        #region Declarations

        /// <summary>
        /// Every list read and taxonomy change goes through this connection; each taxonomy method
        /// opens its own ClientContext from it and disposes it when done.
        /// </summary>
        private readonly SPOnlineClaimsContext _context;
        /// <summary>
        /// May be null; when set, the list with the same ID starts checked and shows its checkbox.
        /// </summary>
        private readonly SPListCache _targetList;
        /// <summary>
        /// Used as the tree nodes' user name only when the client context's credentials are not a
        /// NetworkCredential.
        /// </summary>
        private readonly string _userName;
        private readonly ExplorerViewModel _explorerViewModel = new ExplorerViewModel();
        /// <summary>
        /// Shared with ActionsPage; OpenActions replaces its ChildNodes to hand over the nodes an
        /// action works on.
        /// </summary>
        private readonly ActionsViewModel _actionsViewModel = new ActionsViewModel();
        private readonly ActionsPage _actionsPage;
        /// <summary>
        /// Wraps ChildNodes so that ListViewSource_Filter decides which rows the list view shows.
        /// </summary>
        private readonly CollectionViewSource _listViewSource = new CollectionViewSource();
        /// <summary>
        /// Created on the first use of the filter menu and then kept, so the filter window reopens
        /// with the last settings.
        /// </summary>
        private AdvFilterViewModel _filterModel;
        /// <summary>
        /// Each term store's languages by store id, for the term store settings page.
        /// </summary>
        private readonly Dictionary<Guid, List<int>> _storeLanguages = new Dictionary<Guid, List<int>>();
        /// <summary>
        /// WPF can raise Loaded again when the page is shown again; this flag keeps the lists from
        /// being added twice.
        /// </summary>
        private bool _isLoaded;

        /// <summary>
        /// True while no list filter applies; the filter close mark sets it.
        /// </summary>
        public bool IsFilterCleared { get; set; } = true;

        #endregion

        #region Constructor

        /// <summary>
        /// The explorer of the web of targetList, signed in as userName with the given
        /// authentication mode; the actions page is made once and kept in ActionsFrame, where the
        /// hub finds it.
        /// </summary>
        public ExplorerPage(SPOnlineClaimsContext context, SPListCache targetList, string userName, int authentication)
        {
            // Must run before any named control such as ExplorerListView or ActionsFrame is used
            // below.
            InitializeComponent();
            _context = context;
            _targetList = targetList;
            _userName = userName;
            DataContext = _explorerViewModel;

            // The view is built over the live ChildNodes collection, so rows added later by
            // Page_Loaded and LoadChildren appear without rebinding.
            _listViewSource.Source = _explorerViewModel.ChildNodes;
            _listViewSource.Filter += ListViewSource_Filter;
            ExplorerListView.ItemsSource = _listViewSource.View;

            // The actions page receives this page so that it can call back into Create, Copy,
            // Delete and the content-type methods.
            _actionsPage = new ActionsPage(this, _actionsViewModel, context, userName, authentication);
            ActionsFrame.Navigate(_actionsPage);
        }

        #endregion

        #region Loading

        /// <summary>
        /// async void because it is an event handler; failures while listing are caught and logged
        /// below rather than thrown.
        /// </summary>
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isLoaded)
            {
                return;
            }
            // Set before the first await, so a second Loaded that arrives while the lists are
            // still being read returns at once instead of adding them again.
            _isLoaded = true;
            try
            {
                // Each list's AbsoluteUrl is awaited in turn, so rows appear one at a time in the
                // order the web returns them; a failure stops the loop but keeps the rows already
                // added.
                foreach (SPListCache list in await _context.Web.Lists)
                {
                    // Lists are matched by ID rather than by reference, so the target is found
                    // even when it is a different SPListCache instance.
                    bool isTarget = _targetList != null && list.ID == _targetList.ID;
                    _explorerViewModel.ChildNodes.Add(new ExplorerItem()
                    {
                        ItemType = Enums.ExplorerItemType.List,
                        Item = list,
                        Title = list.Title,
                        URL = await list.AbsoluteUrl,
                        ListID = list.ID,
                        ItemID = string.Empty,
                        IsSelected = isTarget,
                        CheckBoxVisibility = isTarget ? Visibility.Visible : Visibility.Collapsed
                    });
                }
            }
            catch (Exception ex)
            {
                // Only logged; execution continues to Load so the tree is still read when listing
                // fails.
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, "ExplorerPage_Loaded", ex.Message);
            }
            // Load is async void and is not awaited, so the tree fills in after this handler has
            // returned.
            Load();
        }

        /// <summary>
        /// Adds the files, folders and items of a list under its row, once; anything else has no
        /// children.
        /// </summary>
        public async Task LoadChildren(ExplorerItem item, ExplorerViewModel pane)
        {
            // For a row whose Item is an SPItemCache, or a node with no Item, the cast gives null
            // and the method returns without doing anything.
            SPListCache list = item.Item as SPListCache;
            if (item.ItemType != Enums.ExplorerItemType.List || item.IsExpanded || list == null)
            {
                return;
            }
            // Marked before the walk starts, so a second double-click during the fetch does
            // nothing; the flag stays set even when the walk throws.
            item.IsExpanded = true;
            // Collected first and added after the walk, so the rows are added on this (the UI)
            // thread whichever thread the walk calls back on.
            List<ExplorerItem> children = new List<ExplorerItem>();
            // For each file, folder or item found, its properties are read; Title prefers the
            // FileLeafRef value (the file or folder name) and falls back to Title, and ItemID
            // comes from the ID field.
            await list.GetFilesAndFoldersAsync(await list.ServerRelativeUrl, async spItem =>
            {
                IDictionary<SPFieldCache, SPFieldValue> properties = await spItem.ItemProperties;
                children.Add(new ExplorerItem()
                {
                    ItemType = Enums.ExplorerItemType.Item,
                    Item = spItem,
                    Title = FieldText(properties, "FileLeafRef") ?? FieldText(properties, "Title"),
                    URL = item.URL,
                    ListID = item.ListID,
                    ItemID = FieldText(properties, "ID")
                });
                return true;
            });
            // The children go directly below the list's row in walk order. For example, a list at
            // index 4 with three children gives rows 5, 6 and 7 and pushes the later lists down.
            // If the list is not in the pane, IndexOf returns -1 and the children are inserted
            // from index 0.
            int index = pane.ChildNodes.IndexOf(item);
            foreach (ExplorerItem child in children)
            {
                pane.ChildNodes.Insert(++index, child);
            }
        }

        /// <summary>
        /// Matches the field's internal name ignoring case and returns the first non-empty
        /// ValueText, or null when there is none. That null lets the FileLeafRef-to-Title fallback
        /// above work.
        /// </summary>
        private static string FieldText(IDictionary<SPFieldCache, SPFieldValue> properties, string internalName)
        {
            return properties.Where(p => string.Equals(p.Key.InternalName, internalName, StringComparison.InvariantCultureIgnoreCase))
                .Select(p => p.Value.ValueText).FirstOrDefault(v => !string.IsNullOrEmpty(v));
        }

        /// <summary>
        /// Reads the term stores (groups, term sets and terms) and the web's content types anew
        /// off the UI thread, then shows them in TaxTreeView.
        /// </summary>
        public async void Load()
        {
            try
            {
                // ReadTree makes blocking ExecuteQuery calls, so it runs on a pool thread; the
                // await resumes on the UI thread before TaxTreeView is touched.
                List<TreeViewItem> roots = await Task.Run(() => ReadTree());
                // The tree is cleared only after a successful read, so when the read fails the
                // previous tree stays in place.
                TaxTreeView.Items.Clear();
                foreach (TreeViewItem root in roots)
                {
                    TaxTreeView.Items.Add(root);
                }
            }
            catch (Exception ex)
            {
                // Only logged; the caller is not told and the old tree stays shown.
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, "ExplorerPage_Load", ex.Message);
            }
        }

        private List<TreeViewItem> ReadTree()
        {
            List<TreeViewItem> roots = new List<TreeViewItem>();
            // One context serves the whole walk and is disposed once the content types have been
            // read.
            using (ClientContext clientContext = _context.CreateClientContext())
            {
                TermStoreCollection termStores = TaxonomySession.GetTaxonomySession(clientContext).TermStores;
                // Every level is loaded with its own ExecuteQuery, so the number of round trips
                // grows with the number of stores, groups, term sets and terms.
                clientContext.Load(termStores);
                clientContext.ExecuteQuery();
                // Taken from the context's credentials when they are a NetworkCredential,
                // otherwise from the name the page was opened with.
                string userName = (clientContext.Credentials as NetworkCredential)?.UserName ?? _userName;
                foreach (TermStore termStore in termStores)
                {
                    // Locked because this runs on a pool thread while OpenActions reads the
                    // dictionary on the UI thread. A later read overwrites each store's entry.
                    lock (_storeLanguages)
                    {
                        _storeLanguages[termStore.Id] = termStore.Languages.ToList();
                    }
                    // Language holds the store's working language LCID as text, for example 1033
                    // as "1033"; Copy turns it back into a number with Convert.ToInt32.
                    TreeViewItem storeNode = new TreeViewItem() { IsSelected = false, Language = Convert.ToString(termStore.WorkingLanguage), UserName = userName, ID = termStore.Id, Title = termStore.Name, StoreName = termStore.Name, Image = GenericResources.termStoreIcon, Type = GenericResources.TermStoreString };
                    roots.Add(storeNode);
                    TermGroupCollection termGroups = termStore.Groups;
                    clientContext.Load(termGroups);
                    clientContext.ExecuteQuery();
                    foreach (TermGroup termGroup in termGroups)
                    {
                        // The group copies StoreName and Language from its store node, so later
                        // actions on it can look up its store by name.
                        TreeViewItem groupNode = new TreeViewItem() { StoreName = termStore.Name, Description = termGroup.Description, Language = storeNode.Language, ID = termGroup.Id, IsSelected = false, Title = termGroup.Name, GroupName = termGroup.Name, UserName = userName, Image = GenericResources.termSetGroup, Type = GenericResources.TermGroupString };
                        storeNode.Items.Add(groupNode);
                        TermSetCollection termSets = termGroup.TermSets;
                        clientContext.Load(termSets);
                        clientContext.ExecuteQuery();
                        foreach (TermSet termSet in termSets)
                        {
                            // GroupID and GroupName are carried down so that terms read under this
                            // set inherit them; Policy is the set's IsOpenForTermCreation value.
                            TreeViewItem termSetNode = new TreeViewItem() { GroupID = termGroup.Id, Description = termSet.Description, TermSetName = termSet.Name, Language = storeNode.Language, StoreName = termStore.Name, ID = termSet.Id, GroupName = termGroup.Name, UserName = userName, IsSelected = false, Title = termSet.Name, Image = GenericResources.termSetIcon, Type = GenericResources.TermSetString, Contact = termSet.Contact, Policy = termSet.IsOpenForTermCreation };
                            groupNode.Items.Add(termSetNode);
                            ReadTerms(clientContext, termSet, termSetNode);
                        }
                    }
                }

                // This root's Type is ContentTypesRoot, not ContentTypeString, so the content-type
                // settings menu ignores it; it has no ID or StoreName.
                TreeViewItem contentTypesNode = new TreeViewItem() { Title = GenericResources.ContentTypesRoot, Type = GenericResources.ContentTypesRoot, Image = GenericResources.termSetGroup };
                roots.Add(contentTypesNode);
                ContentTypeCollection contentTypes = clientContext.Web.ContentTypes;
                clientContext.Load(contentTypes);
                clientContext.ExecuteQuery();
                foreach (ContentType contentType in contentTypes)
                {
                    // The content type's Group value is written to both Group and ParentGroup.
                    contentTypesNode.Items.Add(new TreeViewItem() { Title = contentType.Name, Description = contentType.Description, Group = contentType.Group, ParentGroup = contentType.Group, UserName = userName, Image = GenericResources.subTermIcon, Type = GenericResources.ContentTypeString });
                }
            }
            return roots;
        }

        /// <summary>
        /// The terms under a term set or term, depth-first, with their labels.
        /// </summary>
        private static void ReadTerms(ClientContext clientContext, TermSetItem parent, TreeViewItem parentNode)
        {
            // Each level of terms and each term's labels cost a query of their own.
            TermCollection terms = parent.Terms;
            clientContext.Load(terms);
            clientContext.ExecuteQuery();
            foreach (Term term in terms)
            {
                clientContext.Load(term.Labels);
                clientContext.ExecuteQuery();
                // Terms take their store, group, term set, user and language from the parent node,
                // and ParentName is the parent's Title; under a term set this is the set's name.
                // Labels are joined with ";", so "Red" and "Crimson" become "Red;Crimson".
                TreeViewItem termNode = new TreeViewItem() { GroupID = parentNode.GroupID, ParentName = parentNode.Title, StoreName = parentNode.StoreName, GroupName = parentNode.GroupName, ID = term.Id, Description = term.Description, Labels = string.Join(";", term.Labels.Select(l => l.Value)), TermSetName = parentNode.TermSetName, IsSelected = false, UserName = parentNode.UserName, Language = parentNode.Language, Title = term.Name, SubTermName = term.Name, Type = GenericResources.TermString, Image = GenericResources.subTermIcon };
                parentNode.Items.Add(termNode);
                // The recursion descends depth-first until a term has no child terms.
                ReadTerms(clientContext, term, termNode);
            }
        }

        #endregion

        #region Taxonomy and content-type work (called by ActionsPage)

        /// <summary>
        /// Creates under the selected node: a group in a store, a term set in a group, a term in a
        /// term set or term; the tree is read again when it was created.
        /// </summary>
        public void Create(string name)
        {
            // Types other than the four checked below, such as a content type, leave isCreated
            // false and nothing happens.
            TreeViewItem node = TaxTreeView.SelectedItem as TreeViewItem;
            bool isCreated = false;
            if (node.Type == GenericResources.TermStoreString)
            {
                isCreated = Core.TaxManager.CreateGroup(_context, node, name);
            }
            else if (node.Type == GenericResources.TermGroupString)
            {
                isCreated = Core.TaxManager.CreateTermSet(_context, node, name);
            }
            else if (node.Type == GenericResources.TermSetString)
            {
                // The tree-level string tells TaxManager whether the parent is a term set or a
                // term.
                isCreated = Core.TaxManager.CreateTerm(_context, node, Metadata_Manager.Resources.Files.Strings.TREE_LEVEL_TERMSET, name);
            }
            else if (node.Type == GenericResources.TermString)
            {
                isCreated = Core.TaxManager.CreateTerm(_context, node, Metadata_Manager.Resources.Files.Strings.TREE_LEVEL_TERM, name);
            }
            // The tree is reread only when TaxManager reports success.
            if (isCreated)
            {
                Load();
            }
        }

        /// <summary>
        /// Copies source under target, as new objects with new ids: a term set (with its terms)
        /// into a group, a group (with its term sets) into a store, or every group of a store into
        /// another store. False when anything failed, for example a name already taken there.
        /// </summary>
        public bool Copy(TreeViewItem source, TreeViewItem target, string action)
        {
            try
            {
                using (ClientContext clientContext = _context.CreateClientContext())
                {
                    TermStoreCollection termStores = TaxonomySession.GetTaxonomySession(clientContext).TermStores;
                    // Stores are found by name, so the name recorded on the node when the tree was
                    // read must still match.
                    TermStore sourceStore = termStores.GetByName(source.StoreName);
                    // Falls back to Title for a target node whose StoreName is not set.
                    TermStore targetStore = termStores.GetByName(target.StoreName ?? target.Title);
                    // The target's LCID text as a number, for example "1033" becomes 1033; the new
                    // term sets and terms are created in this language.
                    int language = Convert.ToInt32(target.Language);
                    // Copy and move share this path; the deleting half of a move is Delete.
                    if (action == GenericResources.TermSetCopy || action == GenericResources.TermSetMove)
                    {
                        TermSet termSet = sourceStore.GetTermSet(source.ID);
                        clientContext.Load(termSet);
                        clientContext.ExecuteQuery();
                        // For a term set the target node is a group, found by its ID in the target
                        // store.
                        CopyTermSetTo(clientContext, termSet, targetStore.GetGroup(target.ID), language);
                    }
                    else if (action == GenericResources.TermGroupCopy || action == GenericResources.TermGroupMove)
                    {
                        TermGroup termGroup = sourceStore.GetGroup(source.ID);
                        clientContext.Load(termGroup);
                        clientContext.ExecuteQuery();
                        // For a group the target node is the store itself.
                        CopyGroupTo(clientContext, termGroup, targetStore, language);
                    }
                    else if (action == GenericResources.TermStoreCopy || action == GenericResources.TermStoreMove)
                    {
                        TermGroupCollection termGroups = sourceStore.Groups;
                        clientContext.Load(termGroups);
                        clientContext.ExecuteQuery();
                        // Every group of the source store is recreated in the target store, each
                        // with its term sets and terms.
                        foreach (TermGroup termGroup in termGroups)
                        {
                            CopyGroupTo(clientContext, termGroup, targetStore, language);
                        }
                    }
                    // Commits the target store's changes in a final round trip; true is returned
                    // only when every step up to here ran without an exception.
                    targetStore.CommitAll();
                    clientContext.ExecuteQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and false is returned; objects created before the failure
                // stay in place.
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, "ExplorerPage_Copy", ex.Message);
            }
            return false;
        }

        private static void CopyGroupTo(ClientContext clientContext, TermGroup source, TermStore targetStore, int language)
        {
            // A new Guid gives the copy an ID of its own; the Description set next goes to the
            // server with the next ExecuteQuery, the one that loads the term sets.
            TermGroup newGroup = targetStore.CreateGroup(source.Name, Guid.NewGuid());
            newGroup.Description = source.Description;
            TermSetCollection termSets = source.TermSets;
            clientContext.Load(termSets);
            clientContext.ExecuteQuery();
            foreach (TermSet termSet in termSets)
            {
                CopyTermSetTo(clientContext, termSet, newGroup, language);
            }
        }

        private static void CopyTermSetTo(ClientContext clientContext, TermSet source, TermGroup targetGroup, int language)
        {
            // The new set gets a fresh ID and the given language, plus the source's Description,
            // Contact and open-for-creation flag. The ExecuteQuery creates it on the server before
            // its terms are copied.
            TermSet newTermSet = targetGroup.CreateTermSet(source.Name, Guid.NewGuid(), language);
            newTermSet.Description = source.Description;
            newTermSet.Contact = source.Contact;
            newTermSet.IsOpenForTermCreation = source.IsOpenForTermCreation;
            clientContext.ExecuteQuery();
            CopyTermsTo(clientContext, source, newTermSet, language);
        }

        private static void CopyTermsTo(ClientContext clientContext, TermSetItem source, TermSetItem target, int language)
        {
            TermCollection terms = source.Terms;
            clientContext.Load(terms);
            clientContext.ExecuteQuery();
            foreach (Term term in terms)
            {
                // Only the term's name is carried over; each copy gets a fresh ID and is created
                // on the server before its own child terms are copied beneath it, depth-first.
                Term newTerm = target.CreateTerm(term.Name, language, Guid.NewGuid());
                clientContext.ExecuteQuery();
                CopyTermsTo(clientContext, term, newTerm, language);
            }
        }

        /// <summary>
        /// The second half of a move: deletes the node selected in TaxTreeView, which the move
        /// has copied. A term set goes with its terms; a group's term sets are deleted before it;
        /// a store keeps itself and loses its groups.
        /// </summary>
        public void Delete(string action)
        {
            try
            {
                // The node to delete is read from the tree's current selection, so it must still
                // be the node that was copied.
                TreeViewItem source = TaxTreeView.SelectedItem as TreeViewItem;
                using (ClientContext clientContext = _context.CreateClientContext())
                {
                    // The store is looked up by the name recorded on the node.
                    TermStore sourceStore = TaxonomySession.GetTaxonomySession(clientContext).TermStores.GetByName(source.StoreName);
                    if (action == GenericResources.TermSetMove)
                    {
                        // Only queued here; it is sent by the ExecuteQuery after CommitAll.
                        sourceStore.GetTermSet(source.ID).DeleteObject();
                    }
                    else if (action == GenericResources.TermGroupMove)
                    {
                        DeleteGroup(clientContext, sourceStore.GetGroup(source.ID));
                    }
                    else if (action == GenericResources.TermStoreMove)
                    {
                        // The store's groups are loaded and deleted one by one; the store itself
                        // is left in place.
                        TermGroupCollection termGroups = sourceStore.Groups;
                        clientContext.Load(termGroups);
                        clientContext.ExecuteQuery();
                        foreach (TermGroup termGroup in termGroups)
                        {
                            DeleteGroup(clientContext, termGroup);
                        }
                    }
                    // Commits the deletions in a final round trip.
                    sourceStore.CommitAll();
                    clientContext.ExecuteQuery();
                }
            }
            catch (Exception ex)
            {
                // Only logged; Delete returns nothing, so the caller is not told of a failure.
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, "ExplorerPage_Delete", ex.Message);
            }
        }

        /// <summary>
        /// Loads the group's term sets, queues a delete for each and then for the group, and sends
        /// all of these with one ExecuteQuery in that order.
        /// </summary>
        private static void DeleteGroup(ClientContext clientContext, TermGroup termGroup)
        {
            TermSetCollection termSets = termGroup.TermSets;
            clientContext.Load(termSets);
            clientContext.ExecuteQuery();
            foreach (TermSet termSet in termSets)
            {
                termSet.DeleteObject();
            }
            termGroup.DeleteObject();
            clientContext.ExecuteQuery();
        }

        /// <summary>
        /// Uses the context it is given rather than the page's own, together with the tree's
        /// selected node; the tree is reread only on success.
        /// </summary>
        public void CreateContentType(SPOnlineClaimsContext context, string name, string description, string group, string parent)
        {
            if (Core.TaxManager.CreateContentType(context, TaxTreeView.SelectedItem as TreeViewItem, name, description, group, parent))
            {
                Load();
            }
        }

        /// <summary>
        /// Same pattern as CreateContentType: the selected node is updated through TaxManager and
        /// the tree is reread on success.
        /// </summary>
        public void UpdateContentType(SPOnlineClaimsContext context, string name, string description, string group, string parent)
        {
            if (Core.TaxManager.UpdateContentType(context, TaxTreeView.SelectedItem as TreeViewItem, name, description, group, parent))
            {
                Load();
            }
        }

        #endregion

        #region List filter

        /// <summary>
        /// Applies the list filter (or its removal) to the list view again.
        /// </summary>
        public void RefreshCollectionViewSource()
        {
            // Reruns ListViewSource_Filter on every row, which also refreshes each row's
            // InCurrentView.
            _listViewSource.View.Refresh();
        }

        /// <summary>
        /// With a filter applied, a list (or an item, by its list) stays in view when it has
        /// every setting the filter window checked.
        /// </summary>
        private void ListViewSource_Filter(object sender, FilterEventArgs e)
        {
            ExplorerItem node = e.Item as ExplorerItem;
            // An item row is judged by the settings of its containing list, so items stay in view
            // exactly when their list does.
            SPListCache list = node.Item as SPListCache ?? (node.Item as SPItemCache)?.ContainingList;
            AdvFilterViewModel filter = _filterModel;
            // Each setting checked in the filter must be on for the list; unchecked settings are
            // ignored. For example, with versioning checked, a list whose EnableVersioning is
            // false is hidden. With nothing checked every row stays, and rows without a list
            // always pass.
            node.InCurrentView = IsFilterCleared || filter == null || list == null ||
                ((!filter.EnableContentApproval || list.EnableModeration) &&
                 (!filter.EnableVersioning || list.EnableVersioning) &&
                 (!filter.EnableMinorVersions || list.EnableMinorVersions) &&
                 (!filter.EnableRequireCheckOut || list.ForceCheckOut) &&
                 (!filter.EnableContentTypes || list.ContentTypesEnabled) &&
                 (!filter.EnableAllowNewFolders || list.EnableFolderCreation) &&
                 (!filter.EnableAppearInSearch || list.AppearInSearch));
            // The result is also stored on the node, so SelectedSiteNodes skips checked rows that
            // the filter hides.
            e.Accepted = node.InCurrentView;
        }

        private void FilterMenu_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the existing model so that the window shows the settings chosen last time.
            _filterModel = _filterModel ?? new AdvFilterViewModel();
            AdvancedFilterWindow filterWindow = new AdvancedFilterWindow(_filterModel) { Owner = Application.Current.MainWindow };
            // Only a true dialog result applies the filter and shows the filter mark.
            if (filterWindow.ShowDialog() == true)
            {
                IsFilterCleared = false;
                RefreshCollectionViewSource();
                _explorerViewModel.FilterApplied = Visibility.Visible;
            }
        }

        #endregion

        #region Actions

        /// <summary>
        /// Hands the nodes to the actions page and opens the action panel.
        /// </summary>
        private void OpenActions(IEnumerable<ExplorerItem> nodes)
        {
            // Each call replaces the previous handoff with a new collection, so an action sees
            // only the nodes passed here.
            _actionsViewModel.ChildNodes = new ObservableCollection<ExplorerItem>(nodes);
            Notification.Visibility = Visibility.Collapsed;
            _explorerViewModel.ActionsVisibility = Visibility.Visible;
            (Application.Current.MainWindow as MainWindow).ActionBorder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The checked lists and items that are in view.
        /// </summary>
        private IEnumerable<ExplorerItem> SelectedSiteNodes
        {
            // Copied with ToList so the result does not change if ChildNodes changes while the
            // action runs.
            get { return _explorerViewModel.ChildNodes.Where(n => n.IsSelected && n.InCurrentView).ToList(); }
        }

        /// <summary>
        /// The tree's selected node when it is of one of the kinds given, otherwise null.
        /// </summary>
        private TreeViewItem SelectedTreeNode(params string[] types)
        {
            TreeViewItem node = TaxTreeView.SelectedItem as TreeViewItem;
            // Null when nothing is selected, when the selection is not a TreeViewItem, or when its
            // Type is not one of the given strings.
            return node != null && types.Contains(node.Type) ? node : null;
        }

        /// <summary>
        /// Opens the action panel for a tree node, handing its details to the action's page.
        /// </summary>
        private void OpenActions(TreeViewItem node)
        {
            // Starts as ContentType, so any node whose Type matches none of the four taxonomy
            // strings is handed over as a content type.
            Enums.ExplorerItemType itemType = Enums.ExplorerItemType.ContentType;
            if (node.Type == GenericResources.TermStoreString) itemType = Enums.ExplorerItemType.TermStore;
            else if (node.Type == GenericResources.TermGroupString) itemType = Enums.ExplorerItemType.TermGroup;
            else if (node.Type == GenericResources.TermSetString) itemType = Enums.ExplorerItemType.TermSet;
            else if (node.Type == GenericResources.TermString) itemType = Enums.ExplorerItemType.Term;
            List<int> languages;
            // Only store IDs are keys, so only a store node gets its languages; every other node
            // gets an empty list.
            lock (_storeLanguages)
            {
                _storeLanguages.TryGetValue(node.ID, out languages);
            }
            OpenActions(new[] { new ExplorerItem()
            {
                ItemType = itemType,
                SelectedItem = node.Title,
                Title = node.Title,
                ID = node.ID,
                Description = node.Description,
                UserName = node.UserName,
                Language = node.Language,
                SelectedLanguages = languages ?? new List<int>(),
                TermSetName = node.TermSetName,
                ParentName = node.ParentName,
                Contact = node.Contact,
                Labels = node.Labels,
                Policy = node.Policy,
                Group = node.Group,
                ParentGroup = node.ParentGroup
            } });
        }

        /// <summary>
        /// The list settings update and the item, export and bulk-update menus below all act on the
        /// checked rows that are still in view.
        /// </summary>
        private void ListSettingsMenu_Click(object sender, RoutedEventArgs e)
        {
            OpenActions(SelectedSiteNodes);
            _actionsPage.RunListSettingsUpdate(_explorerViewModel);
        }

        private void ItemUpdateMenu_Click(object sender, RoutedEventArgs e)
        {
            OpenActions(SelectedSiteNodes);
            _actionsPage.RunListItemUpdate();
        }

        private void ExportMetadataMenu_Click(object sender, RoutedEventArgs e)
        {
            OpenActions(SelectedSiteNodes);
            _actionsPage.MetadataExport();
        }

        private void BulkUpdateMenu_Click(object sender, RoutedEventArgs e)
        {
            OpenActions(SelectedSiteNodes);
            _actionsPage.RunBulkListItemUpdate();
        }

        private void ExitJobMenu_Click(object sender, RoutedEventArgs e)
        {
            // Runs without opening the action panel or changing the handoff.
            _actionsPage.ExitJob();
        }

        /// <summary>
        /// New group in a store, term set in a group, term in a term set or term.
        /// </summary>
        private void CreateMenu_Click(object sender, RoutedEventArgs e)
        {
            // Terms are included here because a term can have child terms.
            TreeViewItem node = SelectedTreeNode(GenericResources.TermStoreString, GenericResources.TermGroupString, GenericResources.TermSetString, GenericResources.TermString);
            if (node != null)
            {
                OpenActions(node);
                if (node.Type == GenericResources.TermStoreString)
                {
                    _actionsPage.Create(GenericResources.TermGroupString);
                }
                else if (node.Type == GenericResources.TermGroupString)
                {
                    _actionsPage.Create(GenericResources.TermSetString);
                }
                else
                {
                    // Term sets and terms both get a new term beneath them.
                    _actionsPage.Create(GenericResources.TermString);
                }
            }
        }

        private void CopyMenu_Click(object sender, RoutedEventArgs e)
        {
            // Terms cannot be copied, only stores, groups and term sets.
            TreeViewItem node = SelectedTreeNode(GenericResources.TermStoreString, GenericResources.TermGroupString, GenericResources.TermSetString);
            if (node != null)
            {
                OpenActions(node);
                _actionsPage.Copy(node, _context);
            }
        }

        private void MoveMenu_Click(object sender, RoutedEventArgs e)
        {
            // Move allows the same kinds as copy; its delete half runs later through Delete.
            TreeViewItem node = SelectedTreeNode(GenericResources.TermStoreString, GenericResources.TermGroupString, GenericResources.TermSetString);
            if (node != null)
            {
                OpenActions(node);
                _actionsPage.Move(node, _context);
            }
        }

        private void TaxStoreSettingsMenu_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem node = SelectedTreeNode(GenericResources.TermStoreString);
            if (node != null)
            {
                OpenActions(node);
                _actionsPage.TaxStoreSettingsPage(_context);
            }
        }

        private void TaxGroupSettingsMenu_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem node = SelectedTreeNode(GenericResources.TermGroupString);
            if (node != null)
            {
                OpenActions(node);
                _actionsPage.TaxGroupSettingpage(_context);
            }
        }

        private void TaxTermSetMenu_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem node = SelectedTreeNode(GenericResources.TermSetString);
            if (node != null)
            {
                OpenActions(node);
                _actionsPage.TaxTermSetpage(_context);
            }
        }

        private void TaxTermSettingsMenu_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem node = SelectedTreeNode(GenericResources.TermString);
            if (node != null)
            {
                OpenActions(node);
                _actionsPage.TaxTermSettingpage(_context);
            }
        }

        private void ImportMenu_Click(object sender, RoutedEventArgs e)
        {
            // Import and export are offered only on a term store node.
            TreeViewItem node = SelectedTreeNode(GenericResources.TermStoreString);
            if (node != null)
            {
                OpenActions(node);
                _actionsPage.Import(node.Type, _context);
            }
        }

        private void ExportMenu_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem node = SelectedTreeNode(GenericResources.TermStoreString);
            if (node != null)
            {
                OpenActions(node);
                _actionsPage.Export(node.Type, _context);
            }
        }

        private void RefreshMenu_Click(object sender, RoutedEventArgs e)
        {
            // Rereads only the tree; the list rows stay as they are.
            Load();
        }

        private void CreateContentTypeMenu_Click(object sender, RoutedEventArgs e)
        {
            // Hands over no nodes, so the content-type page opens whatever is selected;
            // CreateContentType later reads the tree's selection when it runs.
            OpenActions(new ExplorerItem[0]);
            _actionsPage.CreateButton(GenericResources.ContentTypeString);
        }

        private void ContentTypeSettingsMenu_Click(object sender, RoutedEventArgs e)
        {
            TreeViewItem node = SelectedTreeNode(GenericResources.ContentTypeString);
            if (node != null)
            {
                OpenActions(node);
                _actionsPage.CTypesSettingpage(_context);
            }
        }

        private void NotificationClose_Click(object sender, RoutedEventArgs e)
        {
            // Hides the banner only; OpenActions hides it as well.
            Notification.Visibility = Visibility.Collapsed;
        }

        #endregion
    }
}
