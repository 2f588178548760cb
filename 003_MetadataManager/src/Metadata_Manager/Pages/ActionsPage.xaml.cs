/*
 * Hosts the explorer's action pane. The opening methods set the header, store a string in
 * UpdateButton.Tag and navigate ProgressFrame to a sub-page. UpdateButton_Click then branches on
 * that tag and reads the sub-page's controls, so an opening method must run first. List, item and
 * metadata export actions write an items XML into a timestamped job folder. On click they write an
 * input XML beside it and launch an external runner, whose exit comes back through the dispatcher
 * to RemoveCompletedTask. Taxonomy work and content-type edits run in process through SharePoint
 * client calls, and the constructor starts a local OWIN listener at most once per process,
 * recording it in a hub file.
 */
using Metadata_Manager.Pages.Status_Pages;
using Metadata_Manager.Resources;
using Microsoft.Owin.Hosting;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using Pelvera.SharePoint.Core;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.Windows.Logging;
using Wf = System.Windows.Forms;

namespace Metadata_Manager.Pages
{
    /// <summary>
    /// Interaction logic for ActionsPage.xaml
    /// </summary>
    public partial class ActionsPage : Page
    {
        /// <summary>
        /// Holds the host returned by WebApp.Start; disposing it stops the listener. Because
        /// _isSignalRInitiated is static, only the page instance whose start succeeds first gets a
        /// value here, and later instances leave it null.
        /// </summary>
        public IDisposable SignalR { get; set; }
        /// <summary>
        /// Hub file name keyed by Common.SignalRHub.UserSid: a value S gives "S.txt".
        /// </summary>
        public static string HubFileName
        {
            get
            {
                return string.Format("{0}.txt", Common.SignalRHub.UserSid);
            }
        }
        /// <summary>
        /// Full path of the hub file inside the common application data folder. CreateHubFile
        /// creates that folder if needed before writing here.
        /// </summary>
        public static string HubFilePath
        {
            get
            {
                return Path.Combine(Common.Product.CommonApplicationDataFolderPath, HubFileName);
            }
        }
        /// <summary>
        /// Claims context handed in by the constructor. The site URL, the job folder name and the
        /// in-process SharePoint calls of the click handler come from it.
        /// </summary>
        private SPOnlineClaimsContext _context;
        /// <summary>
        /// Set by CreateJobFolder to the timestamped job folder, or to null when that fails. After
        /// an opening method that calls CreateJobFolder it equals _jobFolder; the list and
        /// granular-item branches pass this field to the runner.
        /// </summary>
        private string _targetPath;
        private string _userName;
        /// <summary>
        /// Static, so the listener starts at most once per process however many pages are built. It
        /// turns true only after WebApp.Start returns without throwing.
        /// </summary>
        private static bool _isSignalRInitiated;
        /// <summary>
        /// Passed unchanged as the fifth runner argument, written as a plain number.
        /// </summary>
        private int _authentication;
        /// <summary>
        /// Explorer view model whose status text and visibilities this page drives.
        /// RunListSettingsUpdate and each Update click set it; RemoveCompletedTask and UpdateStatus
        /// read it.
        /// </summary>
        private ExplorerViewModel _explorerViewModel;
        /// <summary>
        /// These fields hold the sub-pages opened by the matching opening methods.
        /// UpdateButton_Click reads their controls at click time, so the page behind a tag must be
        /// the one the same opening method created.
        /// </summary>
        private ListSettingsUpdatePage _listSettingsPage;
        private BulkItemUpdatePage _bulkUpdatePage;
        private ExportMetadataUpdatePage _metadataUpdatePage;
        private GranularItemUpdatePage _granularUpdatePage;
        private ImportTermSet _importTermSet;
        private ExportTermSet _exportTermSet;
        private CTypesSettingsPage _cTypesSettingsPage;
        private TaxGroupSettingsPage _taxGroupSettingsPage;
        private TaxStoreSettingsPage _taxStoreSettingsPage;
        private TaxTermSetPage _taxTermSetPage;
        private TaxTermSettingPage _taxTermSettingPage;
        private CreateTermSet _createTermPage;
        private ExplorerPage _explorerPage;
        private CopyTermSet _copyTermSet;
        private MoveTermSet _moveTermSet;
        /// <summary>
        /// Token of cTokenSource, refreshed before each taxonomy import or export and passed to
        /// Task.Run.
        /// </summary>
        private CancellationToken cToken;

        /// <summary>
        /// Signature used to marshal the runner's exit back onto the page's dispatcher.
        /// </summary>
        private delegate void OnTaskRunnerProcessExitedCallBack();
       
        /// <summary>
        /// Writes five lines to the hub file: product version, hub URL, user domain, user name and
        /// the current local time. File.CreateText replaces any earlier file, so the file reflects
        /// the latest start. Failures such as a denied write are logged and swallowed, so page
        /// construction goes on.
        /// </summary>
        private static void CreateHubFile()
        {
            try
            {
                // The folder is created first because File.CreateText does not create missing
                // directories and would throw instead.
                if (!System.IO.Directory.Exists(Common.Product.CommonApplicationDataFolderPath))
                {
                    System.IO.Directory.CreateDirectory(Common.Product.CommonApplicationDataFolderPath);
                }
                using (StreamWriter fileStream = System.IO.File.CreateText(HubFilePath))
                {
                    fileStream.WriteLine(Common.Product.Version);
                    fileStream.WriteLine(Common.SignalRHub.HubUrl);
                    fileStream.WriteLine(Environment.UserDomainName);
                    fileStream.WriteLine(Environment.UserName);
                    // DateTime is written in its current-culture text form, so this line's format
                    // depends on the machine's regional settings.
                    fileStream.WriteLine(System.DateTime.Now);
                    fileStream.Flush();
                    fileStream.Close();
                }
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager,MessageStatus.MessageCreateHubFile, e.Message);
  
            }
        }
        private void StartServer()
        {
            try
            {
                try
                {
                    if (!_isSignalRInitiated)
                    {
                        SignalR = WebApp.Start($"http://localhost:{Common.SignalRHub.PortNo}");
                        // The flag is set before the hub file is written, so a hub file failure
                        // cannot trigger a second start.
                        _isSignalRInitiated = true;
                        CreateHubFile();
                    }
                }
                catch (Exception e1)
                {
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageSignalRStart, e1.Message);
                }
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageSignalRStart, e.Message);
            }
        }
        /// <summary>
        /// Escapes embedded double quotes, and doubles the backslashes before them or at the end,
        /// so a value stays one argument inside the quoted slots of the runner command line.
        /// Null stays null, and string.Format writes it as an empty argument.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            // Each match is a run of backslashes followed by a quote or by the end. a"b matches at
            // the quote with no backslashes and becomes a\"b. x\" has one backslash before the
            // quote and becomes x\\\". C:\dir\ ends in one backslash, which doubles to C:\dir\\ so
            // it cannot escape the slot's closing quote. C:\dir\file matches only the empty end
            // and stays unchanged.
            return value == null ? null : System.Text.RegularExpressions.Regex.Replace(value, @"(\\*)(""|\z)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : string.Empty));
        }
        /// <summary>
        /// Resets the explorer after a runner finishes, keyed by the action name. For the list,
        /// granular, bulk-list and granular-item names it hides the actions pane, sets the button
        /// text back to ButtonUpdate and collapses the main window's action border. Any other name
        /// only gets the status reset at the end. Errors, including an unset _explorerViewModel,
        /// are logged instead of thrown.
        /// </summary>
        public void RemoveCompletedTask(Common.SignalR status)
        {
            try
            {
                if (status.ActionName == GenericResources.ActionNameList)
                {
                    _explorerViewModel.StatusMessage = "";
                    _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                    _explorerViewModel.ActionsVisibility = Visibility.Collapsed;
                    
                    UpdateButton.Content = GenericResources.ButtonUpdate;
                    (Application.Current.MainWindow as MainWindow).ActionBorder.Visibility = Visibility.Collapsed;
                }
                else if (status.ActionName == GenericResources.ActionNameGranular || status.ActionName == GenericResources.ActionNameBulkList)
                {
                    _explorerViewModel.StatusMessage = "";
                    _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                    _explorerViewModel.ActionsVisibility = Visibility.Collapsed;
                   
                    UpdateButton.Content = GenericResources.ButtonUpdate;
                    (Application.Current.MainWindow as MainWindow).ActionBorder.Visibility = Visibility.Collapsed;

                }
                else if (status.ActionName == GenericResources.ActionNameGranularItem)
                {
                    _explorerViewModel.StatusMessage = "";
                    _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                    _explorerViewModel.ActionsVisibility = Visibility.Collapsed;

                    UpdateButton.Content = GenericResources.ButtonUpdate;
                    (Application.Current.MainWindow as MainWindow).ActionBorder.Visibility = Visibility.Collapsed;
                }
                // These two lines run for every action name, whether or not a branch above
                // matched.
                _explorerViewModel.StatusMessage = "";
                _explorerViewModel.StatusVisibility = Visibility.Collapsed;
               

            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageRemoveCompletedTask, e.Message);
            }
        }
        /// <summary>
        /// Shows the runner's progress counts on the explorer status line; the counts arrive as
        /// strings and are inserted as they are. For the granular name the lists text is written
        /// first and the items text overwrites it, so ProcessedLists "3" with ProcessedItems "40"
        /// reads "40 Items updated...". Names not tested here leave the text unchanged.
        /// </summary>
        public void UpdateStatus(Common.SignalR status)
        {
            try
            {
                if (status.ActionName == GenericResources.ActionNameList)
                {
                    _explorerViewModel.StatusMessage = $"{status.ProcessedLists} Lists updated...";
                }
                else if (status.ActionName == GenericResources.ActionNameGranularItem)
                {
                    _explorerViewModel.StatusMessage = $"{status.ProcessedItems} Items updated...";
                }
                else if (status.ActionName == GenericResources.ActionNameGranular)
                {
                    if (!string.IsNullOrEmpty(status.ProcessedLists))
                    {
                        _explorerViewModel.StatusMessage = $"{status.ProcessedLists} Lists updated...";
                    }
                    if (!string.IsNullOrEmpty(status.ProcessedItems))
                    {
                        _explorerViewModel.StatusMessage = $"{status.ProcessedItems} Items updated...";
                    }
                }
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageUpdateStatus, e.Message);
            }

        }
        /// <summary>
        /// Site URL passed to the runner; it keeps this empty value when the context has no web.
        /// </summary>
        private string _url = "";
        /// <summary>
        /// Job folder from the last CreateJobFolder call. The click handler writes the input file
        /// into it, and ExitJob uses it to find the running job.
        /// </summary>
        private string _jobFolder = "";
        /// <summary>
        /// Name of the last runner action opened. ExitJob acts only when it is non-empty, and the
        /// runner's exit reads whatever value it holds at that moment.
        /// </summary>
        private string _actionName = "";
        /// <summary>
        /// Two-second timer that stops the main window animation started by
        /// Path_MouseLeftButtonDown.
        /// </summary>
        private DispatcherTimer dispatcherTimer = new DispatcherTimer();
        /// <summary>
        /// Replaced with a new source before each taxonomy import or export.
        /// </summary>
        private CancellationTokenSource cTokenSource = new CancellationTokenSource();
        /// <summary>
        /// The view model is set first because the opening methods and CreateJobFolder cast
        /// DataContext to ActionsViewModel. The constructor then captures the site URL when the
        /// context has a web and starts the listener; construction does not fail if that start
        /// fails.
        /// </summary>
        public ActionsPage(ExplorerPage explorerView, ActionsViewModel actionsViewModel, SPOnlineClaimsContext context, string userName,int authentication)
        {
            InitializeComponent();
            DataContext = actionsViewModel;
            _context = context;
            _explorerPage = explorerView;
            _userName = userName;
            _authentication = authentication;
            if (context.Web != null)
            {
                _url = context.Web.Url;
            }
            try
            {
                // StartServer catches its own errors; this outer catch covers anything else thrown
                // around it.
                StartServer();
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MetadataManager, e.Message);
            }
            }
        /// <summary>
        /// Creates the job folder for an action and writes the selected explorer items into it. The
        /// layout is ProjectsFolderPath, then a folder named action_webtitle_webID with any braces
        /// stripped, then a ddMMyyyyHHmmss timestamp folder. It returns the timestamp folder path
        /// and whether none of the items is a list. An empty item collection also yields true.
        /// </summary>
        private System.Tuple<string, bool> CreateJobFolder(string actionName)
        {
            string actionType = string.Empty;
            bool hasNoList = true;
            try
            {
                string rootPath = Common.Product.ProjectsFolderPath;
                // Web title and ID form the middle folder name, so runs of one action against
                // different webs go to different folders.
                string subFolderName = $"{actionName}_{_context.Web.Title}_{_context.Web.ID.ToString().Replace("{", "").Replace("}", "")}";
                string targetPath = System.IO.Path.Combine(rootPath, subFolderName);
                if (!System.IO.Directory.Exists(targetPath))
                {
                    System.IO.Directory.CreateDirectory(targetPath);
                }
                // The timestamp has second resolution. Two runs of the same action on the same web
                // within one second reuse one folder, and the second overwrites its items file.
                string fileFolder = System.IO.Path.Combine(targetPath, DateTime.Now.ToString("ddMMyyyyHHmmss"));
                if (!System.IO.Directory.Exists(fileFolder))
                {
                    System.IO.Directory.CreateDirectory(fileFolder);
                }
                _targetPath = fileFolder;

                // Items file layout: an XML declaration, a NavigationList root, and one
                // NavigationItem per child node. Each carries URL, item type, list ID, optional
                // title and item ID attributes, in collection order.
                string filePath = System.IO.Path.Combine(fileFolder, Common.Defaults.ItemsFileName);
                XmlDocument xmlDoc = new XmlDocument();

                XmlNode xmlDeclaration = xmlDoc.CreateXmlDeclaration(GenericResources.XMLV1, GenericResources.UTF, null);
                xmlDoc.AppendChild(xmlDeclaration);

                XmlNode navigationList = xmlDoc.CreateElement(GenericResources.NavigationList);
                xmlDoc.AppendChild(navigationList);

                // Items come from the actions view model's child nodes, so the selection must be
                // filled before an opening method runs.
                foreach (ExplorerItem item in (DataContext as ActionsViewModel).ChildNodes)
                {
                    XmlNode NavigationItem = xmlDoc.CreateElement(GenericResources.NavigationItem);
                    XmlAttribute attrURL = xmlDoc.CreateAttribute(GenericResources.URL);
                    attrURL.Value = item.URL;
                    NavigationItem.Attributes.Append(attrURL);


                    XmlAttribute attrNavType = xmlDoc.CreateAttribute(GenericResources.itemType);
                    attrNavType.Value = item.ItemType.ToString();
                    actionType = attrNavType.Value;
                    // One list among the items is enough for hasNoList to turn false. It never
                    // turns back to true.
                    if(actionType== Enums.ExplorerItemType.List.ToString())
                    {
                        hasNoList = false;
                    }
                    NavigationItem.Attributes.Append(attrNavType);



                    XmlAttribute attrListID = xmlDoc.CreateAttribute(GenericResources.ListID);
                    attrListID.Value = item.ListID.ToString();
                    NavigationItem.Attributes.Append(attrListID);

                    // A null title writes no attribute at all, not an empty one.
                    if (item.Title != null)
                    {
                        XmlAttribute attrTitle = xmlDoc.CreateAttribute(GenericResources.Title);
                        attrTitle.Value = item.Title;
                        NavigationItem.Attributes.Append(attrTitle);
                    }

                    XmlAttribute attrItemID = xmlDoc.CreateAttribute(GenericResources.ItemID);
                    attrItemID.Value = item.ItemID;
                    NavigationItem.Attributes.Append(attrItemID);


                    navigationList.AppendChild(NavigationItem);
                }

                // Save replaces an existing items file of the same name in this folder.
                xmlDoc.Save(filePath);
                return new System.Tuple<string, bool>(_targetPath, hasNoList);
            }
            catch (Exception e)
            {
               LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageCreateJobFolder, e.Message);
               // No folder for this run: an earlier run's folder must not be handed on.
               _targetPath = null;
            }
            // Reached only after a failure. It returns a null path and whatever hasNoList held
            // when the exception hit.
            return new System.Tuple<string, bool>(_targetPath, hasNoList); 
        }
        /// <summary>
        /// Opens the list-settings action. It keeps the explorer model for later status updates,
        /// creates the job folder, and opens the settings page only when at least one selected item
        /// is a list. Otherwise it closes the action border and shows a no-list warning on the
        /// explorer page. The tag is set to the list action in both cases.
        /// </summary>
        public void RunListSettingsUpdate(ExplorerViewModel model)
        {
            try
            {
                _explorerViewModel = model;
                HeaderBlock.Text = GenericResources.ActionNameList;
                UpdateButton.Tag = GenericResources.ActionNameList;
                UpdateButton.Content = GenericResources.ButtonNext;
                _actionName = GenericResources.ActionNameList;
                var returnvalue = CreateJobFolder(GenericResources.ActionNameList);
                _jobFolder = returnvalue.Item1;
                if(!returnvalue.Item2)
                {
                    _listSettingsPage = new ListSettingsUpdatePage((DataContext as ActionsViewModel));
                    ProgressFrame.Navigate(_listSettingsPage);
                }
                else
                {
                    (Application.Current.MainWindow as MainWindow).ActionBorder.Visibility = Visibility.Collapsed;
                    _explorerPage.Notification.Visibility = Visibility.Visible;
                    ((_explorerPage.DataContext as ExplorerViewModel).NotifyTitle) = GenericResources.ActionNameList;
                    ((_explorerPage.DataContext as ExplorerViewModel).NotifyImage) = GenericResources.WarningImageBitmap;
                    ((_explorerPage.DataContext as ExplorerViewModel).NotifyText) = GenericResources.NoAvailableList;
                    (_explorerPage.DataContext as ExplorerViewModel).ActionsVisibility = Visibility.Collapsed;
                }
                (DataContext as ActionsViewModel).AddMarkVisibility = Visibility.Collapsed;
                (DataContext as ActionsViewModel).CrossMarkVisibility = Visibility.Visible;
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageRunListSettingsUpdate, e.Message);
            }
        }
        /// <summary>
        /// Opens the granular item update: job folder first, then the item page, which receives
        /// only the actions model. Unlike the list action it opens the page whether or not any list
        /// is selected.
        /// </summary>
        public void RunListItemUpdate()
        {
            try
            {
                HeaderBlock.Text = GenericResources.ActionNameGranularItem;
                UpdateButton.Tag = GenericResources.ActionNameGranularItem;
                UpdateButton.Content = GenericResources.ButtonNext;
                _actionName = GenericResources.ActionNameGranularItem;
                var returnvalue=CreateJobFolder(GenericResources.ActionNameGranularItem);
                _jobFolder = returnvalue.Item1;
                _granularUpdatePage = new GranularItemUpdatePage((DataContext as ActionsViewModel));
                ProgressFrame.Navigate(_granularUpdatePage);
                (DataContext as ActionsViewModel).AddMarkVisibility = Visibility.Collapsed;
                (DataContext as ActionsViewModel).CrossMarkVisibility = Visibility.Visible;
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageRunListItemUpdate, e.Message);
            }
        }
        /// <summary>
        /// Opens the metadata export. The export page receives the new job folder and the context,
        /// so the folder is created before the page is built. The button reads ButtonExport instead
        /// of Next.
        /// </summary>
        public void MetadataExport()
        {
            try
            {
                HeaderBlock.Text = GenericResources.ActionNameItemExport;
                UpdateButton.Tag = GenericResources.ActionNameItemExport;
                UpdateButton.Content = GenericResources.ButtonExport;
                _actionName = GenericResources.ActionNameItemExport;
                var returnvalue = CreateJobFolder(GenericResources.ActionNameItemExport);
                _jobFolder =  returnvalue.Item1;
                _metadataUpdatePage = new ExportMetadataUpdatePage((DataContext as ActionsViewModel),_jobFolder, _context);
                ProgressFrame.Navigate(_metadataUpdatePage);
                (DataContext as ActionsViewModel).AddMarkVisibility = Visibility.Collapsed;
                (DataContext as ActionsViewModel).CrossMarkVisibility = Visibility.Visible;
                

            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageMetadataExport, e.Message);
            }
        }
        /// <summary>
        /// Opens the bulk list-item update; the page gets the new job folder and the user name. At
        /// click, the file name, sheet and columns are read back from this page.
        /// </summary>
        public void RunBulkListItemUpdate()
        {
            try
            {
                HeaderBlock.Text = GenericResources.ActionNameBulkList;
                UpdateButton.Tag = GenericResources.ActionNameBulkList;
                UpdateButton.Content = GenericResources.ButtonNext;
                _actionName = GenericResources.ActionNameBulkList;
                var returnvalue = CreateJobFolder(GenericResources.ActionNameBulkList);
                _jobFolder  = returnvalue.Item1;
                _bulkUpdatePage = new BulkItemUpdatePage((DataContext as ActionsViewModel), _jobFolder,_userName);
                ProgressFrame.Navigate(_bulkUpdatePage);
                (DataContext as ActionsViewModel).AddMarkVisibility = Visibility.Collapsed;
                (DataContext as ActionsViewModel).CrossMarkVisibility = Visibility.Visible;
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageRunBulkListItemUpdate, e.Message);
            }
        }
        /// <summary>
        /// Prepares a create pane named after title. The header uses CreateTermSet when title
        /// equals TermSetString, ignoring case, and CreateStore otherwise, but the tag is
        /// CreateStore plus title either way. UpdateButton_Click runs its create branch only when
        /// that tag equals CreateTermSet, CreateTermGroup or CreateTermTSet.
        /// </summary>
        public void Create(string title)
        {
            try
            {
                if (string.Equals(title, GenericResources.TermSetString, StringComparison.InvariantCultureIgnoreCase))
                {
                    HeaderBlock.Text = GenericResources.CreateTermSet + title;
                }
                else
                {
                    HeaderBlock.Text = GenericResources.CreateStore + title;
                }
                UpdateButton.Tag = GenericResources.CreateStore + title;
                UpdateButton.Content = GenericResources.Create;
                _createTermPage = new CreateTermSet((DataContext as ActionsViewModel));
                ProgressFrame.Navigate(_createTermPage);
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.CreateStore, e.Message);
            }
        }
        /// <summary>
        /// Same header and tag rule as Create, but it opens the content-type page with cTypeMethod
        /// set to the create-mode value. The click handler's new content type branch runs only when
        /// the tag equals CTypesNew.
        /// </summary>
        public void CreateButton(string title)
        {
            try
            {
                if (string.Equals(title, GenericResources.TermSetString, StringComparison.InvariantCultureIgnoreCase))
                {
                    HeaderBlock.Text = GenericResources.CreateTermSet + title;
                }
                else
                {
                    HeaderBlock.Text = GenericResources.CreateStore + title;
                }
                UpdateButton.Tag = GenericResources.CreateStore + title;
                UpdateButton.Content = GenericResources.Create;

                string contentType = GenericResources.EditModeCreateContentType;
                _cTypesSettingsPage = new CTypesSettingsPage((DataContext as ActionsViewModel), _context)
                {
                    cTypeMethod = contentType
                };
                ProgressFrame.Navigate(_cTypesSettingsPage);
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.CreateStore, e.Message);
            }
        }
        /// <summary>
        /// Opens the copy pane for the tree item chosen in the explorer. The tag is CopyStore plus
        /// the item's type, which the click handler compares with its three copy tags. The page
        /// gets the passed context for its destination tree.
        /// </summary>
        public void Copy(TreeViewItem selectedItem, SPOnlineClaimsContext _spContext)
        {
            try
            {
                if (string.Equals(selectedItem.Type, GenericResources.TermSetString, StringComparison.InvariantCultureIgnoreCase))
                {
                    HeaderBlock.Text = GenericResources.CopyTermSet;
                }
                else
                {
                    HeaderBlock.Text = GenericResources.CopyStore + selectedItem.Type;
                }
                UpdateButton.Tag = GenericResources.CopyStore + selectedItem.Type;
                UpdateButton.Content = GenericResources.Copy;
                _copyTermSet = new CopyTermSet((DataContext as ActionsViewModel), _spContext, selectedItem);
                ProgressFrame.Navigate(_copyTermSet);
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageCopy, e.Message);
            }
        }
        /// <summary>
        /// Mirror of Copy for moving, with the tag MoveStore plus the item's type. The click
        /// handler tells copy from move by whether the tag starts with MessageCopy.
        /// </summary>
        public void Move(TreeViewItem selectedItem, SPOnlineClaimsContext _spContext)
        {
            try
            {
             
                if (string.Equals(selectedItem.Type, GenericResources.TermSetString, StringComparison.InvariantCultureIgnoreCase))
                {
                    HeaderBlock.Text = GenericResources.MoveTermSet;
                }
                else
                {
                    HeaderBlock.Text = GenericResources.MoveStore + selectedItem.Type;
                }
                UpdateButton.Tag = GenericResources.MoveStore + selectedItem.Type;
                UpdateButton.Content = GenericResources.Move;
                _moveTermSet = new MoveTermSet((DataContext as ActionsViewModel), _spContext, selectedItem);
                ProgressFrame.Navigate(_moveTermSet);
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageCopy, e.Message);
            }
        }
        /// <summary>
        /// Opens the term store settings page with the page's own context. At click, the store
        /// whose name equals the selected title takes the selected item's Language as its working
        /// language.
        /// </summary>
        public void TaxStoreSettingsPage(SPOnlineClaimsContext _spContext)
        {
            try
            {
                HeaderBlock.Text = GenericResources.TaxStoreSettings;
                UpdateButton.Tag = GenericResources.TaxStoreSettings;
                UpdateButton.Content = GenericResources.ButtonNext;
                _taxStoreSettingsPage = new TaxStoreSettingsPage((DataContext as ActionsViewModel), _context);
                ProgressFrame.Navigate(_taxStoreSettingsPage);
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageTaxStoreSettingsPage, e.Message);
            }
        }
        /// <summary>
        /// Opens the content-type settings page with the passed context. It sets cTypeMethod to
        /// empty, not to the create value that CreateButton uses, and the click handler's
        /// CTypesSettings branch then updates an existing type.
        /// </summary>
        public void CTypesSettingpage(SPOnlineClaimsContext _spContext)
        {
            try
            {
                HeaderBlock.Text = GenericResources.CTypesSettings;
                UpdateButton.Tag = GenericResources.CTypesSettings;
                UpdateButton.Content = GenericResources.ButtonNext;
                _cTypesSettingsPage = new CTypesSettingsPage((DataContext as ActionsViewModel), _spContext);
                _cTypesSettingsPage.cTypeMethod = "";
                ProgressFrame.Navigate(_cTypesSettingsPage);
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageCTypesSettingpage, e.Message);
            }
        }
        /// <summary>
        /// Opens the term group settings page. At click, its name and description boxes are written
        /// to the group whose ID equals the selected tree item's.
        /// </summary>
        public void TaxGroupSettingpage(SPOnlineClaimsContext _spContext)
        {
            try
            {
                HeaderBlock.Text = GenericResources.TaxGroupSettings;
                UpdateButton.Tag = GenericResources.TaxGroupSettings;
                UpdateButton.Content = GenericResources.ButtonNext;
                _taxGroupSettingsPage = new TaxGroupSettingsPage((DataContext as ActionsViewModel), _context);
                ProgressFrame.Navigate(_taxGroupSettingsPage);
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageTaxGroupSettingpage, e.Message);
            }
        }
        /// <summary>
        /// Opens the term set settings page. At click, its name, description, contact and radio
        /// buttons are written to the term set whose ID matches.
        /// </summary>
        public void TaxTermSetpage(SPOnlineClaimsContext _spContext)
        {
            try
            {
                HeaderBlock.Text = GenericResources.TaxTermSet;
                UpdateButton.Tag = GenericResources.TaxTermSet;
                UpdateButton.Content = GenericResources.ButtonNext;
                _taxTermSetPage = new TaxTermSetPage((DataContext as ActionsViewModel), _context);
                ProgressFrame.Navigate(_taxTermSetPage);
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageTaxTermSetpage, e.Message);
            }
        }
        /// <summary>
        /// Opens the term settings page. At click, its name, description and label boxes are
        /// written to the top-level term whose ID matches.
        /// </summary>
        public void TaxTermSettingpage(SPOnlineClaimsContext _spContext)
        {
            try
            {
                UpdateButton.Tag = GenericResources.TaxTermSettings;
                HeaderBlock.Text = GenericResources.TaxTermSettings;
                UpdateButton.Content = GenericResources.ButtonNext;
                _taxTermSettingPage = new TaxTermSettingPage((DataContext as ActionsViewModel), _context);
                ProgressFrame.Navigate(_taxTermSettingPage);
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageTaxTermSettingpage, e.Message);
            }
        }
        /// <summary>
        /// Opens the taxonomy import page with the tag ImportTaxonomy; at click the chosen file is
        /// imported under the selected tree item.
        /// </summary>
        internal void Import(String type,SPOnlineClaimsContext _spContext)
        {
            try
            {
               
                    HeaderBlock.Text = GenericResources.ImportTaxonomy;
                

                UpdateButton.Tag = GenericResources.ImportTaxonomy;

                UpdateButton.Content = GenericResources.Import;
                _importTermSet = new ImportTermSet((DataContext as ActionsViewModel), _context);
                ProgressFrame.Navigate(_importTermSet);
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.ImportTaxonomy, e.Message);
            }
        }
        /// <summary>
        /// Opens the taxonomy export page. The tag is ActionExportTaxonomy, not the header
        /// resource, and the click branch matches the tag.
        /// </summary>
        internal void Export(String type, SPOnlineClaimsContext _spContext)
        {
            try
            {
                
                    HeaderBlock.Text = GenericResources.ExportTaxonomy;
                

                UpdateButton.Tag = GenericResources.ActionExportTaxonomy;
                UpdateButton.Content = GenericResources.ButtonExport;
                _exportTermSet = new ExportTermSet((DataContext as ActionsViewModel), _context);
                ProgressFrame.Navigate(_exportTermSet);
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.ExportTaxonomy, e.Message);
            }
        }
        /// <summary>
        /// Process.Exited is raised on a thread-pool thread, so the call is sent to the page's
        /// dispatcher with Invoke, which blocks until the UI work is done. On the UI thread it runs
        /// directly.
        /// </summary>
        private void TaskRunnerProcess_Exited(object sender, EventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new OnTaskRunnerProcessExitedCallBack(OnTaskRunnerProcessExited));
                return;
            }
            OnTaskRunnerProcessExited();
        }
        /// <summary>
        /// Builds a status with only the action name and hands it to RemoveCompletedTask. The name
        /// is read when the runner exits, so it is the action opened last, which need not be the
        /// one that launched this runner.
        /// </summary>
        private void OnTaskRunnerProcessExited()
        {
            try
            {
                RemoveCompletedTask(new Common.SignalR() { ActionName = _actionName });
            }
            catch (Exception e)
            {
               LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageOnTaskRunnerProcessExited, e.Message);
            }

        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Marks a job as started in the main window. The tick handler is removed before it is
        /// added, so repeated clicks leave one subscription. The running count text is parsed,
        /// raised by one ("2" becomes "3") and written back. A non-numeric count throws before the
        /// animation or timer starts, and the catch logs it.
        /// </summary>
        private void Path_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {

                dispatcherTimer.Tick -= new EventHandler(dispatcherTimer_Tick);
                dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                // Two seconds after Start, the tick stops the animation.
                dispatcherTimer.Interval = new TimeSpan(0, 0, 2);
                (((ExplorerPage)GenericResources.GetParent(e.OriginalSource, typeof(ExplorerPage))).DataContext as ExplorerViewModel).ActionsVisibility = Visibility.Collapsed;
                var mainWindow = Application.Current.MainWindow as MainWindow;
                mainWindow.ActionBorder.Visibility = Visibility.Collapsed;
                var runningJobs = int.Parse((mainWindow.StackBorder.DataContext as ButtonMainViewModel).RunningJobsCount);
                (mainWindow.StackBorder.DataContext as ButtonMainViewModel).RunningJobsCount = (runningJobs + 1).ToString();
                mainWindow.StartAnimation();
                dispatcherTimer.Start();

            }
            catch (Exception ex)
            {
               LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessagePath_MouseLeftButtonDown, ex.Message);
            }
        }
        /// <summary>
        /// Stops the animation and then the timer, so each Start yields exactly one tick.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            try
            {

                (Application.Current.MainWindow as MainWindow).StopAnimation();
                dispatcherTimer.Stop();
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessagedispatcherTimer_Tick, ex.Message);
            }
        }
        /// <summary>
        /// Closes the action pane without touching the running job count or the animation.
        /// </summary>
        private void ClosePath_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                (((ExplorerPage)GenericResources.GetParent(e.OriginalSource, typeof(ExplorerPage))).DataContext as ExplorerViewModel).ActionsVisibility = Visibility.Collapsed;
                (Application.Current.MainWindow as MainWindow).ActionBorder.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageClosePath_MouseLeftButtonDown, ex.Message);
            }
        }
        /// <summary>
        /// Offers to stop the current runner job and does nothing until an opening method has set
        /// _actionName. On Yes it logs, asks NodeRegistrar for the executive node registered for
        /// _jobFolder, and invokes Terminate on its client with that folder. If no node is found,
        /// nothing more happens.
        /// </summary>
        public void ExitJob()
        {
            try
            {
                if (!string.IsNullOrEmpty(_actionName))
                {
                    if (Wf.MessageBox.Show($"Would you like to terminate {_actionName} job?", "Terminate?", Wf.MessageBoxButtons.YesNo, Wf.MessageBoxIcon.Question) == Wf.DialogResult.Yes)
                    {
                      LogService.ActiveLogWriter.WriteLine(Guid.Empty, GenericResources.MetadataManager,GenericResources.MessageClosePath_MouseLeftButtonDown, GenericResources.MessageEndMultiExe);
                        var executiveNode = NodeRegistrar.GetExecutiveNode(_jobFolder);
                        if (executiveNode != null)
                        {
                            executiveNode.Client.Invoke("Terminate", _jobFolder);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageClosePath_MouseLeftButtonDown, ex.Message);
            }
        }
        /// <summary>
        /// Carries out the action that the tag names. It binds the explorer model from the clicked
        /// element's ExplorerPage ancestor, shows the status line and clears old errors, then tests
        /// the tag branch by branch. Each branch returns, so at most one runs. Runner branches
        /// start the runner without waiting, taxonomy import and export await thread-pool work, and
        /// the rest call SharePoint synchronously on the UI thread.
        /// </summary>
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var window = Application.Current.MainWindow as MainWindow;
                ExplorerPage expPage = (ExplorerPage)(GenericResources.GetParent(e.OriginalSource, typeof(ExplorerPage)));
                _explorerViewModel = expPage.DataContext as ExplorerViewModel;
                _explorerViewModel.StatusVisibility = Visibility.Visible;
                ErrorPanel.Visibility = Visibility.Collapsed;
                ErrorTextBlock.Text = "";
                // Bulk branch: a blank file name shows the error and hides the status before
                // anything is written.
                if (UpdateButton.Tag.ToString() == GenericResources.ActionNameBulkList) {
                    try
                    {
                        if (string.IsNullOrEmpty(_bulkUpdatePage.Filenametextbox.Text.Trim()))
                        {
                            ErrorPanel.Visibility = Visibility.Visible;
                            ErrorTextBlock.Text = GenericResources.MessageFileName;
                            _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                            return;
                        }
                        _explorerViewModel.StatusMessage = GenericResources.MessageBulkUpdateStarted;
                        //update job file
                        var FilePath = _bulkUpdatePage.Filenametextbox.Text;
                        // With no sheet selected, the cast gives null, and reading SheetName
                        // throws into this branch's catch, which logs and returns.
                        var SheetName = (_bulkUpdatePage.cmbMetadata.SelectedItem as MetadataSheet).SheetName;
                        var Columns = _bulkUpdatePage.lstMetadataColumns.ItemsSource as ObservableCollection<MetadataColumn>;

                        XmlDocument xmlDoc = new XmlDocument();
                        // The input file goes beside the items file in the job folder and replaces
                        // an earlier one on save.
                        string filePath = System.IO.Path.Combine(_jobFolder, Common.Defaults.InputFileName);
                        XmlNode xmlDeclaration = xmlDoc.CreateXmlDeclaration(GenericResources.XMLV1, GenericResources.UTF, null);
                        xmlDoc.AppendChild(xmlDeclaration);

                        XmlNode itemList = xmlDoc.CreateElement(GenericResources.ItemList);
                        xmlDoc.AppendChild(itemList);

                        XmlNode item = xmlDoc.CreateElement("Item");

                        XmlAttribute File = xmlDoc.CreateAttribute("File");
                        File.Value = FilePath;
                        item.Attributes.Append(File);

                        XmlAttribute Sheet = xmlDoc.CreateAttribute("Sheet");
                        Sheet.Value = SheetName;
                        item.Attributes.Append(Sheet);

                        XmlNode columns = xmlDoc.CreateElement("columns");
                       
                        // One column element per listed column, in list order. Hidden columns
                        // still get an element, but with no text, so positions are kept: A
                        // visible, B hidden and C visible give the texts A, empty, C.
                        foreach (MetadataColumn model in Columns)
                        {
                            XmlNode column = xmlDoc.CreateElement("column");
                            if (model.IsVisible)
                            {
                            column.InnerText = model.ColumnName;
                            }
                            columns.AppendChild(column);
                        }

                         item.AppendChild(columns);


                        itemList.AppendChild(item);
                        xmlDoc.Save(filePath);
                        // The Exited handler is attached and raising is enabled before Start, so
                        // even a short run reports its exit.
                        Process process = new Process();
                        process.Exited += new EventHandler(TaskRunnerProcess_Exited);
                        process.EnableRaisingEvents = true;
                        // The runner is given the job folder, action name, user, site URL and
                        // authentication mode, each quoted.
                        process.StartInfo.FileName = Wf.Application.StartupPath + GenericResources.TaskRunnerChecker;
                        // The job folder goes in quoted as it is, while the user name and URL pass
                        // through EscapeArgument. A null user name becomes an empty quoted
                        // argument.
                        process.StartInfo.Arguments = string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\"", _jobFolder, GenericResources.ActionNameBulkList, EscapeArgument(_userName), EscapeArgument(_url), _authentication);
                        
                        // Through shell execution, the .NET Framework default, the runas verb asks
                        // Windows for elevation. A declined prompt makes Start throw into the
                        // catch below.
                        process.StartInfo.Verb = "runas";
                        process.Start();
                        // Returns without waiting; completion comes back through
                        // TaskRunnerProcess_Exited.
                        return;
                    }
                    catch (Exception ex) { LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.ActionNameBulkList, ex.Message); return; }
                }
                // Export branch: the same file-name check as the bulk branch, then an input file
                // with the path and a version choice.
                if (UpdateButton.Tag.ToString() ==GenericResources.ActionNameItemExport) {
                    try
                    {
                      
                        if (string.IsNullOrEmpty(_metadataUpdatePage.Filenametextbox.Text.Trim()))
                        {
                            ErrorPanel.Visibility = Visibility.Visible;
                            ErrorTextBlock.Text = GenericResources.MessageFileName;
                            _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                            return;
                        }
                        _explorerViewModel.StatusMessage = GenericResources.ActionExportStarted;
                        //update job file
                        var FilePath = _metadataUpdatePage.Filenametextbox.Text;
                        var IsLatestVersionOnly = _metadataUpdatePage.IsLatestVersionOnly;
                        XmlDocument xmlDoc = new XmlDocument();
                        string filePath = System.IO.Path.Combine(_jobFolder, Common.Defaults.InputFileName);
                        XmlNode xmlDeclaration = xmlDoc.CreateXmlDeclaration(GenericResources.XMLV1, GenericResources.UTF, null);
                        xmlDoc.AppendChild(xmlDeclaration);

                        XmlNode itemList = xmlDoc.CreateElement(GenericResources.ItemList);
                        xmlDoc.AppendChild(itemList);

                        XmlNode item = xmlDoc.CreateElement(GenericResources.Item);
                       
                        XmlAttribute File = xmlDoc.CreateAttribute(GenericResources.File);
                        File.Value = FilePath;
                        item.Attributes.Append(File);

                        XmlAttribute latestVersionOnly = xmlDoc.CreateAttribute(GenericResources.latestVersionOnly);
                        // LatestFileStr when only the latest version is wanted, AllVersionFileStr
                        // otherwise.
                        latestVersionOnly.Value = IsLatestVersionOnly? GenericResources.LatestFileStr: GenericResources.AllVersionFileStr;
                        item.Attributes.Append(latestVersionOnly);
                        
              
                        itemList.AppendChild(item);
                        xmlDoc.Save(filePath);
                        Process process = new Process();
                        process.Exited += new EventHandler(TaskRunnerProcess_Exited);
                        process.EnableRaisingEvents = true;
                        process.StartInfo.FileName = Wf.Application.StartupPath + GenericResources.TaskRunnerChecker;
                        // The runner receives the granular action name here, while _actionName
                        // holds the item export name for the exit handling.
                        process.StartInfo.Arguments = string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\"", _jobFolder, GenericResources.ActionNameGranular, EscapeArgument(_userName), EscapeArgument(_url), _authentication);
                        
                        process.StartInfo.Verb = "runas";
                        process.Start();
                        return;
                    }
                    catch (Exception ex) { LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.ActionNameItemExport, ex.Message); return; }
                }
                // List settings branch: the settings model's values become attributes of one Item
                // element.
                if (UpdateButton.Tag.ToString() == GenericResources.ActionNameList)
                {
                    try
                    {
                        // The settings model comes from the page that RunListSettingsUpdate
                        // opened.
                        var model = _listSettingsPage.DataContext as SettingsViewModel;
                        _explorerViewModel.StatusMessage = GenericResources.ActionListStarted;
                        //update visibility
                        (DataContext as ActionsViewModel).AddMarkVisibility= Visibility.Visible;
                        (DataContext as ActionsViewModel).CrossMarkVisibility= Visibility.Collapsed;

                        //update job file
                        XmlDocument xmlDoc = new XmlDocument();
                        string filePath = System.IO.Path.Combine(_jobFolder, Common.Defaults.InputFileName);

                        XmlNode xmlDeclaration = xmlDoc.CreateXmlDeclaration(GenericResources.XMLV1, GenericResources.UTF, null);
                        xmlDoc.AppendChild(xmlDeclaration);

                        XmlNode itemList = xmlDoc.CreateElement(GenericResources.ItemList);
                        xmlDoc.AppendChild(itemList);

                        XmlNode item = xmlDoc.CreateElement("Item");

                        XmlAttribute attrTitle = xmlDoc.CreateAttribute("Title");
                        attrTitle.Value = model.Title;
                        item.Attributes.Append(attrTitle);

                        XmlAttribute attrDescription = xmlDoc.CreateAttribute("Description");
                        attrDescription.Value = model.Description;
                        item.Attributes.Append(attrDescription);

                        XmlAttribute attrRequireCheckout = xmlDoc.CreateAttribute("RequireCheckout");
                        // Non-string settings are written with ToString; MajorLimit and MinorLimit
                        // are assigned as they are.
                        attrRequireCheckout.Value = model.RequireCheckout.ToString();
                        item.Attributes.Append(attrRequireCheckout);

                        XmlAttribute attrAppearInSearch = xmlDoc.CreateAttribute("AppearInSearch");
                        attrAppearInSearch.Value = model.AppearInSearch.ToString();
                        item.Attributes.Append(attrAppearInSearch);

                        XmlAttribute attrContentApproval = xmlDoc.CreateAttribute("ContentApproval");
                        attrContentApproval.Value = model.ContentApproval.ToString();
                        item.Attributes.Append(attrContentApproval);

                        XmlAttribute attrContentTypes = xmlDoc.CreateAttribute("ContentTypes");
                        attrContentTypes.Value = model.ContentTypes.ToString();
                        item.Attributes.Append(attrContentTypes);

                        XmlAttribute attrMajorLimit = xmlDoc.CreateAttribute("MajorLimit");
                        attrMajorLimit.Value = model.MajorLimit;
                        item.Attributes.Append(attrMajorLimit);

                        XmlAttribute attrMinorLimit = xmlDoc.CreateAttribute("MinorLimit");
                        attrMinorLimit.Value = model.MinorLimit;
                        item.Attributes.Append(attrMinorLimit);

                        XmlAttribute attrVersioning = xmlDoc.CreateAttribute("Versioning");
                        attrVersioning.Value = model.Versioning.ToString();
                        item.Attributes.Append(attrVersioning);

                        XmlAttribute attrMinorVersioning = xmlDoc.CreateAttribute("MinorVersioning");
                        attrMinorVersioning.Value = model.MinorVersioning.ToString();
                        item.Attributes.Append(attrMinorVersioning);

                        XmlAttribute attrNewFolders = xmlDoc.CreateAttribute("NewFolders");
                        attrNewFolders.Value = model.NewFolders.ToString();
                        item.Attributes.Append(attrNewFolders);

                        XmlAttribute attrQuickEdit = xmlDoc.CreateAttribute("QuickEdit");
                        attrQuickEdit.Value = model.QuickEdit.ToString();
                        item.Attributes.Append(attrQuickEdit);

                        itemList.AppendChild(item);

                        xmlDoc.Save(filePath);
                        Process process = new Process();
                        process.Exited += new EventHandler(TaskRunnerProcess_Exited);
                        process.EnableRaisingEvents = true;
                        process.StartInfo.FileName = Wf.Application.StartupPath + GenericResources.TaskRunnerChecker;
                        // This branch and the granular-item one pass _targetPath. After
                        // CreateJobFolder it holds the same folder as _jobFolder.
                        process.StartInfo.Arguments = string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\"", _targetPath, GenericResources.ActionNameList, EscapeArgument(_userName), EscapeArgument(_url), _authentication);
                        process.StartInfo.Verb = "runas";
                        process.Start();
                        return;
                    }
                    catch (Exception ex) { LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.ActionNameList, ex.Message); return; }
                }
                // Granular item branch: one Item element whose attribute names are the columns'
                // internal names.
                if (UpdateButton.Tag.ToString() == GenericResources.ActionNameGranularItem)
                {
                    try
                    {
                        _explorerViewModel.StatusMessage = GenericResources.MessageBulkUpdateStarted;
                        var model = _granularUpdatePage.DataContext as ItemsViewModel;
                        //update visibility
                        (DataContext as ActionsViewModel).AddMarkVisibility = Visibility.Visible;
                        (DataContext as ActionsViewModel).CrossMarkVisibility = Visibility.Collapsed;
                        //update job file
                        XmlDocument xmlDoc = new XmlDocument();
                        string filePath = System.IO.Path.Combine(_jobFolder, Common.Defaults.InputFileName);

                        XmlNode xmlDeclaration = xmlDoc.CreateXmlDeclaration(GenericResources.XMLV1, GenericResources.UTF, null);
                        xmlDoc.AppendChild(xmlDeclaration);

                        XmlNode itemList = xmlDoc.CreateElement(GenericResources.ItemList);
                        xmlDoc.AppendChild(itemList);

                        XmlNode item = xmlDoc.CreateElement("Item");
                        foreach (UpdateItem data in model.UpdateItems)
                        {

                            // Choice columns are written as the yes or the no resource value,
                            // chosen by IsYesValue. Other columns take their entered value.
                            if (data.ColumnType == GenericResources.Choice)
                            {
                                XmlAttribute attr = xmlDoc.CreateAttribute(data.InternalName);
                                attr.Value = data.IsYesValue ? GenericResources.YesValueFromChoice : GenericResources.NoValueFromChoice;
                                item.Attributes.Append(attr);
                            }
                            else
                            {
                                // Appending an attribute whose name is already on the element
                                // replaces the earlier one, so a repeated internal name keeps the
                                // last value.
                                XmlAttribute attr = xmlDoc.CreateAttribute(data.InternalName);
                                attr.Value = data.ColumnValue;
                                item.Attributes.Append(attr);
                            }
                        }

                        itemList.AppendChild(item);
                        xmlDoc.Save(filePath);
                        Process process = new Process();
                        process.Exited += new EventHandler(TaskRunnerProcess_Exited);
                        process.EnableRaisingEvents = true;
                        process.StartInfo.FileName = Wf.Application.StartupPath + GenericResources.TaskRunnerChecker;
                        process.StartInfo.Arguments = string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\"", _targetPath, GenericResources.ActionNameGranularItem, EscapeArgument(_userName), EscapeArgument(_url), _authentication);
                        process.StartInfo.Verb = "runas";
                        process.Start();
                        return;

                    }
                    catch (Exception ex) { LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.ActionNameGranularItem, ex.Message); return; }
                }
                // Create branch: picks the status wording by tag, then ExplorerPage.Create does
                // the work synchronously with the name typed on the create page. After that the
                // pane closes and the status clears.
                if (UpdateButton.Tag.ToString() == GenericResources.CreateTermSet || UpdateButton.Tag.ToString() == GenericResources.CreateTermGroup ||
              UpdateButton.Tag.ToString() == GenericResources.CreateTermTSet)
                {
                    try
                    {
                        var termName = _createTermPage.CreateTermTextBox.Text;
                        if (UpdateButton.Tag.ToString() == GenericResources.CreateTermSet)
                        {
                            _explorerViewModel.StatusMessage = GenericResources.TermMessage + termName + GenericResources.CreatingMessage;
                        }
                        else if (UpdateButton.Tag.ToString() == GenericResources.CreateTermGroup)
                        {

                            _explorerViewModel.StatusMessage = GenericResources.TermGroupMessage + termName + GenericResources.CreatingMessage;
                        }
                        else if (UpdateButton.Tag.ToString() == GenericResources.CreateTermTSet)
                        {

                            _explorerViewModel.StatusMessage = GenericResources.termSetMessage + termName + GenericResources.CreatingMessage;
                        }

                        expPage.Create(termName);
                        (expPage.DataContext as ExplorerViewModel).ActionsVisibility = Visibility.Collapsed;
                        window.ActionBorder.Visibility = Visibility.Collapsed;
                        _explorerViewModel.StatusMessage = "";
                        _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                        return;
                    }
                    catch (Exception ex) { LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageCreateJobErrorMoreClose, ex.Message); return; }
                }
                // Copy and move branch for stores, groups and term sets.
                if (UpdateButton.Tag.ToString() == GenericResources.TermStoreCopy || UpdateButton.Tag.ToString() == GenericResources.TermGroupCopy ||
                  UpdateButton.Tag.ToString() == GenericResources.TermSetCopy || UpdateButton.Tag.ToString() == GenericResources.TermStoreMove ||
                  UpdateButton.Tag.ToString() == GenericResources.TermGroupMove || UpdateButton.Tag.ToString() == GenericResources.TermSetMove)
                {
                    try
                    {
                        // The source is the explorer tree's current selection.
                        var SelectedItem = (TreeViewItem)expPage.TaxTreeView.SelectedItem;
                        if (UpdateButton.Tag.ToString() == GenericResources.TermStoreCopy)
                        {
                            _explorerViewModel.StatusMessage = GenericResources.CopyingOfTermStore + SelectedItem.Title + GenericResources.CreatingMessage;
                        }
                        else if (UpdateButton.Tag.ToString() == GenericResources.TermGroupCopy)
                        {

                            _explorerViewModel.StatusMessage = GenericResources.CopyingOfTermGroup + SelectedItem.Title + GenericResources.CreatingMessage;
                        }
                        else if (UpdateButton.Tag.ToString() == GenericResources.TermSetCopy)
                        {

                            _explorerViewModel.StatusMessage = GenericResources.CopyingOfTermSet + SelectedItem.Title + GenericResources.CreatingMessage;
                        }
                        else if (UpdateButton.Tag.ToString() == GenericResources.TermStoreMove)
                        {
                            _explorerViewModel.StatusMessage = GenericResources.MovingOfTermStore + SelectedItem.Title + GenericResources.CreatingMessage;
                        }
                        else if (UpdateButton.Tag.ToString() == GenericResources.TermGroupMove)
                        {

                            _explorerViewModel.StatusMessage = GenericResources.MovingOfTermGroup + SelectedItem.Title + GenericResources.CreatingMessage;
                        }
                        else if (UpdateButton.Tag.ToString() == GenericResources.TermSetMove)
                        {

                            _explorerViewModel.StatusMessage = GenericResources.MovingOfTermSet + SelectedItem.Title + GenericResources.CreatingMessage;
                        }

                        var CurrentSelectedItem = new TreeViewItem();
                        // The destination comes from the copy page's tree when the tag starts with
                        // MessageCopy, and from the move page's tree otherwise.
                        if (UpdateButton.Tag.ToString().StartsWith(GenericResources.MessageCopy))
                        {
                            CurrentSelectedItem = (TreeViewItem)_copyTermSet.CopyTaxTreeView.SelectedItem;
                        }
                        else { CurrentSelectedItem = (TreeViewItem)_moveTermSet.MoveTaxTreeView.SelectedItem; }
                        // ExplorerPage.Copy reports success. For a move, the source is deleted
                        // only when that copy succeeded, and the explorer tree reloads after a
                        // copy or a move.
                        var isCopied = expPage.Copy(SelectedItem, CurrentSelectedItem, UpdateButton.Tag.ToString());
                        if (UpdateButton.Tag.ToString() == GenericResources.TermSetMove || UpdateButton.Tag.ToString() == GenericResources.TermGroupMove||UpdateButton.Tag.ToString() == GenericResources.TermStoreMove)
                        {
                            if (isCopied)
                                _explorerPage.Delete(UpdateButton.Tag.ToString());
                        }
                        (expPage.DataContext as ExplorerViewModel).ActionsVisibility = Visibility.Collapsed;
                        window.ActionBorder.Visibility = Visibility.Collapsed;
                        _explorerViewModel.StatusMessage = "";
                        _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                        expPage.Load();
                       
                            return;
                    }
                    catch (Exception ex) { LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageCopyORMoveJobError, ex.Message); return; }
                }

                // Import branch: a file must be chosen. The import then runs on the thread pool,
                // and the status clears once it completes.
                if (UpdateButton.Tag.ToString() == GenericResources.ImportTaxonomy)
                {
                    var selectedItem = _explorerPage.TaxTreeView.SelectedItem as TreeViewItem;
                   
                      

                    
                    if (string.IsNullOrEmpty(_importTermSet.FileNameTextBox.Text))
                    {
                        ErrorPanel.Visibility = Visibility.Visible;
                        ErrorTextBlock.Text = "Please choose a taxonomy input file.";
                        _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                        return;
                    }
                    _explorerViewModel.StatusMessage = GenericResources.importing + selectedItem.Title + GenericResources.CreatingMessage;
                    var filePath = _importTermSet.FileNameTextBox.Text;
                    // A fresh source for each run. The token only keeps Task.Run from starting the
                    // work when it is already cancelled, since TaxManager.Import does not receive
                    // it.
                    cTokenSource = new CancellationTokenSource();
                    cToken = cTokenSource.Token;
                    // The await resumes on the UI thread, so the status updates after it run
                    // there. An exception from Import surfaces here and goes to the outer catch,
                    // leaving the status shown.
                    await Task.Run(async () =>
                    {
                        await Core.TaxManager.Import(_context, selectedItem, filePath);
                    }, cToken);
                    _explorerViewModel.StatusMessage = "";
                    _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                    return;
                }
                // Export branch: the file is the item's title plus .xlsx in the chosen folder, and
                // the sheet is named after the title.
                if (UpdateButton.Tag.ToString() == GenericResources.ActionExportTaxonomy)
                {
                    var selectedItem = _explorerPage.TaxTreeView.SelectedItem as TreeViewItem;
                    

                    if (string.IsNullOrEmpty(_exportTermSet.FileNameTextBox.Text))
                    {
                        ErrorPanel.Visibility = Visibility.Visible;
                        ErrorTextBlock.Text = "Please choose a taxonomy export directory.";
                        _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                        return;
                    }

                    var fileName = System.IO.Path.Combine(_exportTermSet.FileNameTextBox.Text, selectedItem.Title + ".xlsx");
                    var sheetName = selectedItem.Title;
                    _explorerViewModel.StatusMessage = GenericResources.Exporting + selectedItem.Title + GenericResources.CreatingMessage;
                    cTokenSource = new CancellationTokenSource();
                    cToken = cTokenSource.Token;
                    // When that file exists, a timestamp is added, giving
                    // title_ddMMyyyyHHmmss.xlsx. This second name is not checked for existence.
                    if (System.IO.File.Exists(fileName))
                    {
                        fileName = System.IO.Path.Combine(_exportTermSet.FileNameTextBox.Text,
                        string.Format("{0}_{1}.xlsx", selectedItem.Title, DateTime.Now.ToString("ddMMyyyyHHmmss")));
                    }

                    await Task.Run(async () =>
                    {
                        await Core.TaxManager.Export(_context, selectedItem, fileName, sheetName);
                    }, cToken);
                    _explorerViewModel.StatusMessage = "";
                    _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                    return;
                }
                // Store settings branch: finds the store whose name equals the selected title and
                // sets its working language.
                if (UpdateButton.Tag.ToString() == GenericResources.TaxStoreSettings)
                {

                    if (_context != null)
                    {
                        var SelectedItem = (TreeViewItem)_explorerPage.TaxTreeView.SelectedItem;
                        _explorerViewModel.StatusMessage = GenericResources.UpdatingStoreSetting + SelectedItem.Title + GenericResources.CreatingMessage;

                        //client context for taxonomy session
                        using (var clientContext = _context.CreateClientContext())
                        {
                            // This client context is disposed when the branch leaves its using
                            // block, the early return after success included.
                            var termStores = Microsoft.SharePoint.Client.Taxonomy.TaxonomySession.GetTaxonomySession(clientContext).TermStores;
                            clientContext.Load(termStores);
                            // The first round trip loads the store collection; each store's
                            // properties are then read locally.
                            clientContext.ExecuteQuery();

                            // The user name of the context's network credential; none for a
                            // cookie sign-in.
                            string userName = (termStores.Context.Credentials as NetworkCredential)?.UserName;
                            foreach (Microsoft.SharePoint.Client.Taxonomy.TermStore termStore in termStores)
                            {
                                TreeViewItem storeNode = new TreeViewItem() { IsSelected = false, Language = Convert.ToString(termStore.WorkingLanguage), UserName = userName, ID = termStore.Id, Title = termStore.Name, Image = GenericResources.termStoreIcon, Type = GenericResources.TermStoreString };

                                // Stores are matched by name, not by ID.
                                if (termStore.Name == SelectedItem.Title)
                                {
                                    try
                                    {
                                        // The language is parsed from the tree item's text. A
                                        // non-numeric value throws into the catch below, which
                                        // shows the message as a warning.
                                        termStore.WorkingLanguage = Convert.ToInt32(SelectedItem.Language);

                                        // CommitAll and UpdateCache are queued client calls.
                                        // Nothing reaches the server until the ExecuteQuery after
                                        // the stores reload, which sends the language change with
                                        // them.
                                        termStore.CommitAll();
                                        termStore.UpdateCache();

                                        TreeViewItem storeItemNode = new TreeViewItem();
                                        storeItemNode.Title = SelectedItem.StoreName;
                                        storeItemNode.IsSelected = false;
                                        storeItemNode.Image = GenericResources.watermarkfontIcon;
                                        storeItemNode.Type = GenericResources.TermStoreString;
                                        storeItemNode.TblForeground = GenericResources.BMTblDefaultForeground;

                                        clientContext.Load(termStores);
                                        clientContext.ExecuteQuery();
                                        (termStore).RefreshLoad();
                                        (expPage.DataContext as ExplorerViewModel).ActionsVisibility = Visibility.Collapsed;

                                        _explorerPage.Notification.Visibility = Visibility.Visible;
                                        ((expPage.DataContext as ExplorerViewModel).NotifyTitle) = GenericResources.TermStore;
                                        ((expPage.DataContext as ExplorerViewModel).NotifyImage) = GenericResources.successImageBitmap;
                                        ((expPage.DataContext as ExplorerViewModel).NotifyText) = GenericResources.UpdateStoreSettingMessage;
                                        // The return leaves both the loop and the using block, so
                                        // later stores are not examined.
                                        return;
                                    }
                                    catch (Exception ex)
                                    {

                                        // On failure the warning notification shows and the loop
                                        // goes on to the next store.
                                        LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, "ActionsPage_UpdateButton_Click", ex.Message);
                                        _explorerPage.Notification.Visibility = Visibility.Visible;
                                        ((expPage.DataContext as ExplorerViewModel).NotifyTitle) = GenericResources.TermStore;
                                        ((expPage.DataContext as ExplorerViewModel).NotifyImage) = GenericResources.WarningImageBitmap;
                                        ((expPage.DataContext as ExplorerViewModel).NotifyText) = ex.Message;

                                    }
                                }
                                // Runs for every store that did not return, clearing the status
                                // each time.
                                _explorerViewModel.StatusMessage = "";
                                _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                                (expPage.DataContext as ExplorerViewModel).ActionsVisibility = Visibility.Collapsed;
                            }
                        }
                    }

                    return;
                }
              
                else if (UpdateButton.Tag.ToString() == GenericResources.TaxGroupSettings)
                {
                    // Group settings branch: loads the stores, then each store's groups in one
                    // round trip per store. The group whose ID equals the selected item's takes
                    // the new name and description.
                    var selectedItem = (TreeViewItem)_explorerPage.TaxTreeView.SelectedItem;
                    _explorerViewModel.StatusMessage = GenericResources.UpdatingGroupSetting + selectedItem.Title + GenericResources.CreatingMessage;

                    if (_context != null)
                    {

                        //client context for taxonomy session
                        using (var clientContext = _context.CreateClientContext())
                        {

                            var termStores = Microsoft.SharePoint.Client.Taxonomy.TaxonomySession.GetTaxonomySession(clientContext).TermStores;
                            clientContext.Load(termStores);
                            clientContext.ExecuteQuery();

                            string userName = (termStores.Context.Credentials as NetworkCredential)?.UserName;
                            foreach (Microsoft.SharePoint.Client.Taxonomy.TermStore termStore in termStores)
                            {
                                TreeViewItem storeNode = new TreeViewItem() { IsSelected = false, Language = Convert.ToString(termStore.WorkingLanguage), UserName = userName, ID = termStore.Id, Title = termStore.Name, Image = GenericResources.termStoreIcon, Type = GenericResources.TermStoreString };

                                var termGroupColl = termStore.Groups;
                                clientContext.Load(termGroupColl);
                                clientContext.ExecuteQuery();

                                foreach (TermGroup termGroup in termGroupColl)
                                {
                                    TreeViewItem termGroupNode = new TreeViewItem() { StoreName = termStore.Name, Description = termGroup.Description, Language = Convert.ToString(termStore.WorkingLanguage), ID = termGroup.Id, IsSelected = false, Title = termGroup.Name, UserName = userName, Image = GenericResources.termSetGroup, Type = GenericResources.TermGroupString };

                                    storeNode.Items.Add(termGroupNode);
                                    // The explorer item is looked up by the selected title before
                                    // that title is replaced below, so it is found under the old
                                    // name. With no entry, model is null, and setting its title
                                    // throws into the catch.
                                    ExplorerItem model = (this.DataContext as ActionsViewModel).ChildNodes.Where(m => m.SelectedItem == selectedItem.Title).FirstOrDefault();
                                    if (termGroup.Id == selectedItem.ID)
                                    {
                                        try
                                        {
                                            // Values come from the group settings page's text
                                            // boxes and go to the tree item, the server group and
                                            // the explorer item.
                                            selectedItem.Title = _taxGroupSettingsPage.textbloxedit.Text;
                                            selectedItem.Description = _taxGroupSettingsPage.Descriptiontextbox.Text;

                                            termGroup.Name = selectedItem.Title;
                                            var termstoreedit = Microsoft.SharePoint.Client.Taxonomy.TaxonomySession.GetTaxonomySession(clientContext).GetDefaultSiteCollectionTermStore();
                                            var termGroupedit = termstoreedit.Groups.GetByName(selectedItem.StoreName);
                                            termGroup.Description = selectedItem.Description;
                                            model.Title = termGroup.Name;
                                            model.Description = termGroup.Description;

                                            // This round trip sends the name and description; the
                                            // commit and cache update after it go with the next
                                            // one.
                                            clientContext.Load(termGroup);
                                            clientContext.ExecuteQuery();

                                            termStore.CommitAll();
                                            termStore.UpdateCache();
                                            clientContext.Load(termStores);
                                            clientContext.ExecuteQuery();
                                            (termStore).RefreshLoad();
                                            (expPage.DataContext as ExplorerViewModel).ActionsVisibility = Visibility.Collapsed;

                                            _explorerPage.Notification.Visibility = Visibility.Visible;
                                            ((expPage.DataContext as ExplorerViewModel).NotifyTitle) = GenericResources.TermGroup;
                                            ((expPage.DataContext as ExplorerViewModel).NotifyImage) = GenericResources.successImageBitmap;
                                            ((expPage.DataContext as ExplorerViewModel).NotifyText) = GenericResources.UpdateMessageGroupSetting;
                                            // Break leaves only the group loop, so the remaining
                                            // stores are still loaded and searched.
                                            break;
                                        }
                                        catch (Exception ex)
                                        {
                                            LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageUpdateButton_Click, ex.Message);
                                            break;
                                        }
                                    }
                                    (expPage.DataContext as ExplorerViewModel).ActionsVisibility = Visibility.Collapsed;
                                    // The status clears after every group examined, matched or
                                    // not.
                                    _explorerViewModel.StatusMessage = "";
                                    _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                                }
                            }
                        }
                    }

                    return;
                }
                else if (UpdateButton.Tag.ToString() == GenericResources.CTypesNew)
                {
                    try
                    {
                        // New content type branch: name, description, group and parent come from
                        // the content-type page, and ExplorerPage.CreateContentType creates the
                        // type synchronously.
                        var contentTypeName = _cTypesSettingsPage.ContentTypeNametextBox.Text;
                        var Description = _cTypesSettingsPage.Descriptiontextbox.Text;
                        var ContentTypeGroup = _cTypesSettingsPage.GroupSelection.Text;
                        var parentContentType = _cTypesSettingsPage.ContentTypeSelection.Text;
                        _explorerViewModel.StatusMessage = GenericResources.CreatingTermMessage + contentTypeName + GenericResources.CreatingMessage;
                        expPage.CreateContentType(_context, contentTypeName, Description, ContentTypeGroup, parentContentType);

                        (expPage.DataContext as ExplorerViewModel).ActionsVisibility = Visibility.Collapsed;
                        window.ActionBorder.Visibility = Visibility.Collapsed;
                        _explorerViewModel.StatusMessage = "";
                        _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                        return;
                    }
                    catch (Exception ex)
                    {
                        LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageContentType, ex.Message);
                        return;
                    }

                }
                else if (UpdateButton.Tag.ToString() == GenericResources.CTypesSettings)
                {
                    try
                    {
                        var contentTypeName = _cTypesSettingsPage.ContentTypeNametextBox.Text;
                        var Description = _cTypesSettingsPage.Descriptiontextbox.Text;
                        // The update reads the group from GroupContentTypesSelection, where
                        // creation reads GroupSelection, then calls UpdateContentType.
                        var ContentTypeGroup = _cTypesSettingsPage.GroupContentTypesSelection.Text;
                        var parentContentType = _cTypesSettingsPage.ContentTypeSelection.Text;
                        _explorerViewModel.StatusMessage = GenericResources.UpdatingTermMessage + contentTypeName + GenericResources.CreatingMessage;
                        expPage.UpdateContentType(_context, contentTypeName, Description, ContentTypeGroup, parentContentType);

                        (expPage.DataContext as ExplorerViewModel).ActionsVisibility = Visibility.Collapsed;
                        window.ActionBorder.Visibility = Visibility.Collapsed;
                        _explorerViewModel.StatusMessage = "";
                        _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                        return;
                    }
                    catch (Exception ex)
                    {
                        LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.UpdateContentTypes, ex.Message);
                        return;
                    }

                }
                else if (UpdateButton.Tag.ToString() == GenericResources.TaxTermSet)
                {

                    // Term set branch: walks stores, groups and term sets, with one round trip for
                    // each group's term sets. The set whose ID equals the selected item's takes
                    // the page's values.
                    if (_context != null)
                    {
                        var selectedItem = (TreeViewItem)_explorerPage.TaxTreeView.SelectedItem;
                        _explorerViewModel.StatusMessage = GenericResources.UpdatingTermMessage + selectedItem.Title + GenericResources.CreatingMessage;

                        //client context for taxonomy session
                        using (var clientContext = _context.CreateClientContext())
                        {
                            var termStores = Microsoft.SharePoint.Client.Taxonomy.TaxonomySession.GetTaxonomySession(clientContext).TermStores;
                            clientContext.Load(termStores);
                            clientContext.ExecuteQuery();

                            string userName = (termStores.Context.Credentials as NetworkCredential)?.UserName;
                            foreach (Microsoft.SharePoint.Client.Taxonomy.TermStore termStore in termStores)
                            {
                                TreeViewItem storeNode = new TreeViewItem() { IsSelected = false, Language = Convert.ToString(termStore.WorkingLanguage), UserName = userName, ID = termStore.Id, Title = termStore.Name, Image = GenericResources.termStoreIcon, Type = GenericResources.TermStoreString };

                                var termGroupColl = termStore.Groups;
                                clientContext.Load(termGroupColl);
                                clientContext.ExecuteQuery();

                                foreach (TermGroup termGroup in termGroupColl)
                                {
                                    TreeViewItem termGroupNode = new TreeViewItem() { StoreName = termStore.Name, Description = termGroup.Description, Language = Convert.ToString(termStore.WorkingLanguage), ID = termGroup.Id, IsSelected = false, Title = termGroup.Name, UserName = userName, Image = GenericResources.termSetGroup, Type = GenericResources.TermGroupString };

                                    storeNode.Items.Add(termGroupNode);
                                    clientContext.Load(termGroup.TermSets);
                                    clientContext.ExecuteQuery();
                                    foreach (TermSet termSet in termGroup.TermSets)
                                    {
                                        TreeViewItem termSetNode = new TreeViewItem() { GroupID = termGroupNode.ID, Description = termSet.Description, TermSetName = termSet.Name, Language = Convert.ToString(termStore.WorkingLanguage), StoreName = termStore.Name, ID = termSet.Id, GroupName = termGroup.Name, UserName = userName, IsSelected = false, Title = termSet.Name, Image = GenericResources.termSetIcon, Type = GenericResources.TermSetString,Contact = termSet.Contact, Policy = termSet.IsOpenForTermCreation };
                                        termGroupNode.Items.Add(termSetNode);
                                        var termColl = termSet.Terms;
                                        // Looked up under the old title, as in the group branch.
                                        // The term collection is referenced here but loaded only
                                        // for the matched set.
                                        ExplorerItem model = (this.DataContext as ActionsViewModel).ChildNodes.Where(m => m.SelectedItem == selectedItem.Title).FirstOrDefault();
                                        if (termSet.Id == selectedItem.ID)
                                        {
                                            try
                                            {
                                                selectedItem.Title = _taxTermSetPage.TermName.Text;

                                                selectedItem.Description = _taxTermSetPage.DescriptionBox.Text;
                                                selectedItem.Contact = _taxTermSetPage.Contactbox.Text;
                                                termSet.Name = selectedItem.Title;
                                                termSet.Description = selectedItem.Description;
                                                termSet.Contact = _taxTermSetPage.Contactbox.Text;
                                                // Option 1 closes the set to new terms and option 2
                                                // opens it. Both buttons are set again so exactly
                                                // one stays checked.
                                                if (_taxTermSetPage.Radiobuttonoption1.IsChecked == true)
                                                {
                                                    _taxTermSetPage.Radiobuttonoption1.IsChecked = true;
                                                    termSet.IsOpenForTermCreation = false;
                                                    _taxTermSetPage.Radiobuttonoption2.IsChecked = false;
                                                }
                                                else
                                                {
                                                    _taxTermSetPage.Radiobuttonoption2.IsChecked = true;
                                                    termSet.IsOpenForTermCreation = true;
                                                    _taxTermSetPage.Radiobuttonoption1.IsChecked = false;
                                                }
                                                model.Title = termSet.Name;
                                                model.Description = termSet.Description;
                                                model.Contact = termSet.Contact;
                                                // The commit, cache update and all property changes
                                                // reach the server with the ExecuteQuery that loads
                                                // the set's terms.
                                                termStore.CommitAll();
                                                termStore.UpdateCache();
                                                clientContext.Load(termColl);
                                                clientContext.ExecuteQuery();
                                                TreeViewItem termItemNode = new TreeViewItem();

                                                termItemNode.TblForeground = GenericResources.BMTblDefaultForeground;
                                            
                                                _explorerPage.Notification.Visibility = Visibility.Visible;
                                                (expPage.DataContext as ExplorerViewModel).ActionsVisibility = Visibility.Collapsed;
                                                ((expPage.DataContext as ExplorerViewModel).NotifyTitle) = GenericResources.TermSet;
                                                ((expPage.DataContext as ExplorerViewModel).NotifyImage) = GenericResources.successImageBitmap;
                                                ((expPage.DataContext as ExplorerViewModel).NotifyText) = GenericResources.UpdateMessageTermSet;
                                                (expPage.DataContext as ExplorerViewModel).ActionsVisibility = Visibility.Collapsed;
                                                _explorerViewModel.StatusMessage = "";
                                                _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                                                // Break leaves only the term set loop, so the
                                                // remaining groups and stores are still walked. A
                                                // failure is logged and the walk continues.
                                                break;
                                            }
                                            catch (Exception ex)
                                            {
                                                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageUpdateButton_Click, ex.Message);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    return;
                }
                else if (UpdateButton.Tag.ToString() == GenericResources.TaxTermSettings)
                {
                    // Term settings branch: walks down to each term set's top-level terms. Only
                    // these can match the selected item's ID, since child terms are not loaded
                    // here.
                    if (_context != null)
                    {
                        var selectedItem = (TreeViewItem)_explorerPage.TaxTreeView.SelectedItem;
                        _explorerViewModel.StatusMessage = GenericResources.UpdatingTermMessage + selectedItem.Title + GenericResources.CreatingMessage;

                        //client context for taxonomy session
                        using (var clientContext = _context.CreateClientContext())
                        {
                            var termStores = Microsoft.SharePoint.Client.Taxonomy.TaxonomySession.GetTaxonomySession(clientContext).TermStores;
                            clientContext.Load(termStores);
                            clientContext.ExecuteQuery();

                            string userName = (termStores.Context.Credentials as NetworkCredential)?.UserName;
                            foreach (Microsoft.SharePoint.Client.Taxonomy.TermStore termStore in termStores)
                            {


                                TreeViewItem storeNode = new TreeViewItem() { IsSelected = false, Language = Convert.ToString(termStore.WorkingLanguage), UserName = userName, ID = termStore.Id, Title = termStore.Name, Image = GenericResources.termStoreIcon, Type = GenericResources.TermStoreString };

                                var termGroupColl = termStore.Groups;

                                // Only the store whose name matches the selected title takes the
                                // user name from the store settings page, when that page was opened.
                                if (termStore.Name == selectedItem.Title && _taxStoreSettingsPage != null)
                                {
                                    selectedItem.UserName = _taxStoreSettingsPage.Username.Text;
                                }
                                clientContext.Load(termGroupColl);
                                clientContext.ExecuteQuery();

                                foreach (TermGroup termGroup in termGroupColl)
                                {
                                    TreeViewItem termGroupNode = new TreeViewItem() { StoreName = termStore.Name, Language = Convert.ToString(termStore.WorkingLanguage), ID = termGroup.Id, IsSelected = false, Title = termGroup.Name, UserName = userName, Image = GenericResources.termSetGroup, Type = GenericResources.TermGroupString };

                                    storeNode.Items.Add(termGroupNode);
                                    clientContext.Load(termGroup.TermSets);
                                    clientContext.ExecuteQuery();
                                    foreach (TermSet termSet in termGroup.TermSets)
                                    {
                                        TreeViewItem termSetNode = new TreeViewItem() { GroupID = termGroupNode.ID, Description = termSet.Description, TermSetName = termSet.Name, Language = Convert.ToString(termStore.WorkingLanguage), StoreName = termStore.Name, ID = termSet.Id, GroupName = termGroup.Name, UserName = userName, IsSelected = false, Title = termSet.Name, Image = GenericResources.termSetIcon, Type = GenericResources.TermSetString, Contact = termSet.Contact, Policy = termSet.IsOpenForTermCreation };
                                        termGroupNode.Items.Add(termSetNode);
                                        var termColl = termSet.Terms;
                                        // One round trip per term set loads its terms.
                                        clientContext.Load(termColl);
                                        clientContext.ExecuteQuery();
                                        foreach (Term term in termColl)
                                        {
                                            TreeViewItem subTermNode = new TreeViewItem() { GroupID = termSetNode.GroupID, ParentName = termSetNode.Title, StoreName = termSetNode.StoreName, GroupName = termSetNode.GroupName, ID = term.Id, Description = term.Description, Labels = Convert.ToString(term.Labels), TermSetName = termSetNode.TermSetName, IsSelected = false, UserName = termSetNode.UserName, Language = Convert.ToString(termSetNode.Language), Title = term.Name, SubTermName = term.Name, Type = GenericResources.TermString, Image = GenericResources.subTermIcon};
                                            termSetNode.Items.Add(subTermNode);
                                            var termtColl = term.Terms;
                                            if (term.Id == selectedItem.ID)
                                            {
                                                try
                                                {
                                                    // Looked up before the title changes, as in the
                                                    // other branches.
                                                    ExplorerItem model = (this.DataContext as ActionsViewModel).ChildNodes.Where(m => m.SelectedItem == selectedItem.Title).FirstOrDefault();
                                                    selectedItem.Title = _taxTermSettingPage.TermName.Text;
                                                    selectedItem.Description = _taxTermSettingPage.DescriptionTextBox.Text;
                                                    selectedItem.Labels = _taxTermSettingPage.Lablebox.Text;

                                                    term.Name = selectedItem.Title;
                                                    // The description and each label the term
                                                    // lacks go to the server with the name.
                                                    int lcid = Convert.ToInt32(selectedItem.Language);
                                                    term.SetDescription(selectedItem.Description, lcid);
                                                    clientContext.Load(term.Labels);
                                                    // Loads the existing labels and sends the new name
                                                    // and description in the same round trip.
                                                    clientContext.ExecuteQuery();
                                                    // The label text is split on semicolons and trimmed,
                                                    // and blanks and labels already on the term are
                                                    // dropped, using a case-sensitive match. "Red;
                                                    // Crimson ;" with Red present creates only Crimson.
                                                    // New labels are not marked as default.
                                                    foreach (string label in (selectedItem.Labels ?? "").Split(';').Select(l => l.Trim()).Where(l => l != "" && !term.Labels.Any(t => t.Value == l)))
                                                    {
                                                        term.CreateLabel(label, lcid, false);
                                                    }
                                                    model.Title = selectedItem.Title;
                                                    model.Description = selectedItem.Description;
                                                    model.Labels =selectedItem.Labels;
                                                    // The commit, cache update and new labels reach the
                                                    // server with the next ExecuteQuery.
                                                    termStore.CommitAll();
                                                    termStore.UpdateCache();
                                                    clientContext.Load(termStore);
                                                    clientContext.Load(termtColl);
                                                    clientContext.ExecuteQuery();
                                                    TreeViewItem termItemNode = new TreeViewItem();

                                                    termItemNode.TblForeground = GenericResources.BMTblDefaultForeground;
                                                  
                                                    (expPage.DataContext as ExplorerViewModel).ActionsVisibility = Visibility.Collapsed;
                                                    _explorerPage.Notification.Visibility = Visibility.Visible;
                                                    ((expPage.DataContext as ExplorerViewModel).NotifyTitle) = GenericResources.TermNode;
                                                    ((expPage.DataContext as ExplorerViewModel).NotifyImage) = GenericResources.successImageBitmap;
                                                    ((expPage.DataContext as ExplorerViewModel).NotifyText) = GenericResources.UpdateTermSetting;
                                                    _explorerViewModel.StatusMessage = "";
                                                    _explorerViewModel.StatusVisibility = Visibility.Collapsed;
                                                    // Break leaves only the term loop, so other term
                                                    // sets, groups and stores are still walked.
                                                    break;
                                                }
                                                catch (Exception ex)
                                                {
                                                    LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageUpdateButton_Click, ex.Message);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                        }
                    }

                    return;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageUpdateButton_Click, ex.Message);
            }
        }
        /// <summary>
        /// Adds a tree node for term under termSetNode, then recurses depth first into each child,
        /// with one round trip per term to load its children. When the term's ID equals the
        /// explorer selection, the name typed on the term settings page is written to the term and
        /// committed. The selection also takes the page's name, description and label text. Each
        /// call has its own catch, so a failure skips only that term's subtree.
        /// </summary>
        private void LoadTermAndSubTerms(ClientContext clientContext, Term term, TreeViewItem termSetNode, TermStore store)
        {
            try
            {
                TreeViewItem tempTermNode = new TreeViewItem() { GroupID = termSetNode.GroupID, ParentName = termSetNode.Title, StoreName = termSetNode.StoreName, GroupName = termSetNode.GroupName, ID = term.Id, Description = term.Description, Labels = Convert.ToString(term.Labels), TermSetName = termSetNode.TermSetName, IsSelected = false, UserName = termSetNode.UserName, Language = Convert.ToString(termSetNode.Language), Title = term.Name, SubTermName = term.Name, Type = GenericResources.TermString, Image = GenericResources.subTermIcon };
                termSetNode.Items.Add(tempTermNode);
                TermCollection termColl = term.Terms;
                // The selection is read again on every call. With nothing selected, clickedNode is
                // null, and the ID read throws into the outer catch.
                var clickedNode = (TreeViewItem)_explorerPage.TaxTreeView.SelectedItem;
                if (term.Id == clickedNode.ID)
                {
                    try
                    {


                        clickedNode.Title = _taxTermSettingPage.TermName.Text;
                        clickedNode.Description = _taxTermSettingPage.DescriptionTextBox.Text;
                        // The label box text goes into SubTermName.
                        clickedNode.SubTermName = _taxTermSettingPage.Lablebox.Text;

                        term.Name = clickedNode.Title;
                        // The commit and cache update are queued and sent with the ExecuteQuery
                        // below.
                        store.CommitAll();
                        store.UpdateCache();
                        clientContext.Load(termColl);
                        clientContext.ExecuteQuery();
                        TreeViewItem termItemNode = new TreeViewItem();
                       
                        termItemNode.TblForeground = GenericResources.BMTblDefaultForeground;
                        
                        _explorerPage.Notification.Visibility = Visibility.Visible;
                    }
                    catch (Exception ex)
                    {
                        LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageLoadTermAndSubTerms, ex.Message);
                    }
                }
                // Children load here whether or not this term matched, so the walk covers the
                // whole subtree.
                clientContext.Load(termColl);
                clientContext.ExecuteQuery();
                foreach (Term subTerm in termColl)
                {
                    LoadTermAndSubTerms(clientContext, subTerm, tempTermNode, store);
                }
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, GenericResources.MetadataManager, GenericResources.MessageLoadTermAndSubTerms, e.Message);
            }
        }
    }
}
