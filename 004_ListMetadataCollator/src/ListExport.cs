/*
 * Exports one list's or library's metadata to an XLSX or CSV file through two bounded TPL Dataflow
 * stages. ExportMetadata creates the file, the header and the writer, loads the site users, and
 * then RetrieveFileWithVersions pages through the list over REST. It queues each item, carrying
 * the writer, into the enumeration stage. That stage handles one item at a time:
 * ExportFileOrFolder routes it by traversal option and list type, and the handlers build rows
 * keyed by header or version label and send them to the write stage, which writes them serially.
 * Completion must follow ExportMetadata: it drains enumeration before completing the write stage
 * and closing the writers.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.XPath;
using Common;
using Pelvera.Windows.Logging;
using Pelvera.SharePoint.Core;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.SharePoint.SDK.Core;

namespace ListMetadataCollator
    {
    /// <summary>
    /// Holds the state shared by every item the enumeration stage handles: the two dataflow stages,
    /// the writers, the user map and the Folders list. The calling order is ExportMetadata, then
    /// Completion, then Dispose. Completion closes the writers, and Dispose closes them again if
    /// they are still set.
    /// </summary>
    class ListExport : IDisposable
        {

        #region variables
        /// <summary>
        /// Maps a site user's Title to its numeric Id. Keys are unique, so AddPrincipal keeps only
        /// the first of two users with the same Title. Lookups by Id scan the values linearly and
        /// yield a null name for an Id that is not present.
        /// </summary>
        public Dictionary<string, int> userinfo = new Dictionary<string, int>();
        /// <summary>
        /// The list whose BaseType decides between library and list-item handling in
        /// ExportFileOrFolder. Its field schema drives date detection and its content types turn
        /// ContentTypeId values into names.
        /// </summary>
        internal SPListCache _listCache;
        /// <summary>
        /// ExportMetadata sets the writer that matches the configured file type and copies it onto
        /// the list-level info, from which every queued item inherits it.
        /// </summary>
        internal XlsxFileWriter _xlsxFileWriter;
        internal CsvFileWriter _csvFileWriter;
        internal EnumerateFileInfo info;
        internal CsvMetadataExtractor _csvMetadataExtractor;
        internal XlsxMetadataExtractor _xlsxMetadataExtractor;
        /// <summary>
        /// Enumeration stage input. RetrieveFileWithVersions posts one EnumerateFileInfo per item
        /// here. The bounded capacity of Environment.ProcessorCount makes SendAsync wait while the
        /// buffer is full, which paces paging against processing.
        /// </summary>
        BufferBlock<EnumerateFileInfo> _ListItemEnumerationBufferBlock = null;
        /// <summary>
        /// Runs ExportFileOrFolder for each queued item with default execution options, so items
        /// are handled one at a time in queue order. This is what lets Folders be read and written
        /// without locking.
        /// </summary>
        ActionBlock<EnumerateFileInfo> _ListItemEnumerationActionBlock = null;
        /// <summary>
        /// Write stage input. Each message pairs the rows for one item with the EnumerateFileInfo
        /// that carries the writer to use. The outer key is a header or version label and the inner
        /// key is a field name.
        /// </summary>
        BufferBlock<Tuple<Dictionary<string, Dictionary<string, string>>, EnumerateFileInfo>> _writeMetadataIntoExcelBufferBlock = null;
        /// <summary>
        /// Calls the item's writer with MaxDegreeOfParallelism 1, so rows from different items
        /// never reach a writer concurrently.
        /// </summary>
        ActionBlock<Tuple<Dictionary<string, Dictionary<string, string>>, EnumerateFileInfo>> _writeMetadataIntoExcelActionBlock = null;
        internal ListMetadataCollatorSettings _settings;
        /// <summary>
        /// Caches of all lists keyed by list Guid. AssociateMetadataForversions indexes it with the
        /// item's ListID; a missing key throws inside that method and an empty collection is
        /// returned.
        /// </summary>
        internal ConcurrentDictionary<Guid, SPListCache> _allListsCache;
        /// <summary>
        /// Shown as TaskName in every progress update sent from EnumerateMetadataForLatestVersion.
        /// </summary>
        internal string _taskName;
        /// <summary>
        /// Each AssociateMetadataForversions call replaces this with a new instance and disposes
        /// it, so the instance created here is not used before then.
        /// </summary>
        private Lists listservice = new Lists(SPOnlineClaimsContext.CurrentContext);
        /// <summary>
        /// Names of top-level folders recorded in TopLevelFoldersAndFilesOnly mode. Files whose
        /// path below the list holds any of them as a folder are skipped.
        /// </summary>
        public List<string> Folders = new List<string>();
        /// <summary>
        /// Receives the progress updates that EnumerateMetadataForLatestVersion posts through the
        /// UI dispatcher.
        /// </summary>
        internal IJobRunnerUpdate _runnerUpdate;
        /// <summary>
        /// The constructor replaces this default with the caller's source. EnumerateFiles,
        /// DownloadFile, RetrieveFileWithVersions and the latest-version methods check it and
        /// return early once cancellation is requested.
        /// </summary>
        internal CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Count of items whose single row was queued. It is incremented only inside the dispatcher
        /// callback, so updates run on the UI thread one at a time.
        /// </summary>
        public int ItemCount = 0;
        private CancellationToken token;
        /// <summary>
        /// Name of the folder entry DownloadFolder is reading. It is instance state, so only the
        /// most recently read name is kept.
        /// </summary>
        private string _FolderName = "";
        private string _filepath = string.Empty;
        private string _originalDestinationpath = string.Empty;
        private VersionSettings versionSettings = new VersionSettings();

        private string _foldername { get; set; }
        private string _serverRelativeUrl { get; set; }
        private string _latestVersion { get; set; }
        public string _fileSize { get; set; }
        private string _Urlproperty { get; set; }
        private string _versionLabel { get; set; }
        private string _guidforLatestVersion { get; set; }
        private string _guid { get; set; }

        /// <summary>
        /// ID of the entry RetrieveFileWithVersions is reading. It is copied into the queued item's
        /// Splititemid before the next entry overwrites it.
        /// </summary>
        public string _itemid { get; set; }

        #endregion



        /// <summary>
        /// Keeps the shared caches, the cancellation source and the progress sink, then builds the
        /// dataflow stages for the configured file type. For XLSX output, ExportMetadata later
        /// replaces the extractor passed in here.
        /// </summary>
        public ListExport(ListMetadataCollatorSettings settings, XlsxMetadataExtractor xlsxMetadataExtractor, SPListCache listCache, ConcurrentDictionary<Guid, SPListCache> allListsCache, CancellationTokenSource cts, IJobRunnerUpdate runnerUpdate, string taskName)
            {
            _settings = settings;
            _xlsxMetadataExtractor = xlsxMetadataExtractor;
            _listCache = listCache;
            _cts = cts;
            _allListsCache = allListsCache;
            _runnerUpdate = runnerUpdate;
            _taskName = taskName;

            // The XLSX and CSV setups differ only in which writer each write message calls and in
            // the per-item debug log line.
            if (_settings.MetadataFile.FileType == FileTypeOption.XLSX)
                InitializeBufferAndActionBlocks();
            else
                InitializeBufferAndActionBlocksForCSV();
            }

        /// <summary>
        /// Builds the XLSX pipeline. Each buffer is linked to its action block with
        /// PropagateCompletion, so completing a buffer completes its action block once the buffer
        /// has drained.
        /// </summary>
        private void InitializeBufferAndActionBlocks()
            {

            this._ListItemEnumerationBufferBlock = new BufferBlock<EnumerateFileInfo>(new DataflowBlockOptions { BoundedCapacity = Environment.ProcessorCount });
            this._ListItemEnumerationActionBlock = new ActionBlock<EnumerateFileInfo>(
                async info =>
                    {
                        LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), TraceCategories.Custom.General, Constants.Custom.TechnicalDebugging, info.Splititemid);


                        SPOnlineClaimsContext.WaitIfThrottled();
                        await ExportFileOrFolder(info);
                    });
            this._ListItemEnumerationBufferBlock.LinkTo(this._ListItemEnumerationActionBlock, new DataflowLinkOptions { PropagateCompletion = true });

            this._writeMetadataIntoExcelBufferBlock = new BufferBlock<Tuple<Dictionary<string, Dictionary<string, string>>, EnumerateFileInfo>>(new DataflowBlockOptions { BoundedCapacity = Environment.ProcessorCount });
            // Item2 must carry xlsxFileWriter, inherited from ExportMetadata's info. A null writer
            // throws here, which faults the block and makes Completion's await throw.
            this._writeMetadataIntoExcelActionBlock = new ActionBlock<Tuple<Dictionary<string, Dictionary<string, string>>, EnumerateFileInfo>>(info => info.Item2.xlsxFileWriter.WriteRowsInSheet(info.Item1),
                new ExecutionDataflowBlockOptions { BoundedCapacity = Environment.ProcessorCount, MaxDegreeOfParallelism = 1 });
            this._writeMetadataIntoExcelBufferBlock.LinkTo(this._writeMetadataIntoExcelActionBlock, new DataflowLinkOptions { PropagateCompletion = true });
            }


        /// <summary>
        /// CSV variant of the same two stages. The write action calls Item2.csvFileWriter, and no
        /// per-item log line is written.
        /// </summary>
        private void InitializeBufferAndActionBlocksForCSV()
            {

            this._ListItemEnumerationBufferBlock = new BufferBlock<EnumerateFileInfo>(new DataflowBlockOptions { BoundedCapacity = Environment.ProcessorCount });
            this._ListItemEnumerationActionBlock = new ActionBlock<EnumerateFileInfo>(
                async info =>
                    {
                        SPOnlineClaimsContext.WaitIfThrottled();
                        await ExportFileOrFolder(info);
                    }, new ExecutionDataflowBlockOptions());
            this._ListItemEnumerationBufferBlock.LinkTo(this._ListItemEnumerationActionBlock, new DataflowLinkOptions { PropagateCompletion = true });

            this._writeMetadataIntoExcelBufferBlock = new BufferBlock<Tuple<Dictionary<string, Dictionary<string, string>>, EnumerateFileInfo>>(new DataflowBlockOptions { BoundedCapacity = Environment.ProcessorCount });
            this._writeMetadataIntoExcelActionBlock = new ActionBlock<Tuple<Dictionary<string, Dictionary<string, string>>, EnumerateFileInfo>>(info => info.Item2.csvFileWriter.WriteRowsInSheet(info.Item1),
                new ExecutionDataflowBlockOptions { BoundedCapacity = Environment.ProcessorCount, MaxDegreeOfParallelism = 1 });
            this._writeMetadataIntoExcelBufferBlock.LinkTo(this._writeMetadataIntoExcelActionBlock, new DataflowLinkOptions { PropagateCompletion = true });
            }

        /// <summary>
        /// Routes one queued item by its kind, the list's BaseType and
        /// FolderOptions.TraversalOption. Folders go to EnumerateFolders unless the option is
        /// FilesOnly. Library files go to EnumerateFiles unless it is FoldersOnly, and other list
        /// items go to EnumerateListItem under the same rule. In TopLevelFoldersAndFilesOnly mode,
        /// the item's FileRef is fetched first and items below a recorded top-level folder are
        /// skipped.
        /// </summary>
        private async Task ExportFileOrFolder(EnumerateFileInfo fileinfo)
            {

            if (fileinfo.IsFolder)
                {
                if (_settings.FolderOptions.TraversalOption != FolderTraversalOption.FilesOnly)
                    {
                    await EnumerateFolders(fileinfo);
                    }
                }
            else if (_listCache.BaseType == SPBaseType.DocumentLibrary)
                {
                // Folders holds only the folders that DownloadFolder handled earlier in queue
                // order. This check therefore sees just the top-level folders already processed.
                if (_settings.FolderOptions.TraversalOption == FolderTraversalOption.TopLevelFoldersAndFilesOnly)
                    {
                    await InitializeFileInfo(fileinfo);
                    // The path below the list is compared folder by folder, so folder "A" matches
                    // "/Docs/A/x.docx" but not "/Docs/Alpha/x.docx". A file whose FileRef could
                    // not be read is not excluded.
                    if (!Folders.Any((fileinfo.serverRelativeURL ?? "").Replace(fileinfo.ListServerRelativeUrl, "").Split('/').Contains))
                        {
                        await EnumerateFiles(fileinfo);
                        }
                    }
                else if (_settings.FolderOptions.TraversalOption != FolderTraversalOption.FoldersOnly)
                    {
                    await EnumerateFiles(fileinfo);
                    }
                }
            else
                {
                // For non-library items, every option except FoldersOnly and
                // TopLevelFoldersAndFilesOnly exports the item unfiltered; FoldersOnly exports
                // nothing here.
                if (_settings.FolderOptions.TraversalOption != FolderTraversalOption.FoldersOnly && _settings.FolderOptions.TraversalOption != FolderTraversalOption.TopLevelFoldersAndFilesOnly)
                    {
                    await EnumerateListItem(fileinfo);
                    }
                else if (_settings.FolderOptions.TraversalOption == FolderTraversalOption.TopLevelFoldersAndFilesOnly)
                    {
                    await InitializeListItem(fileinfo);
                    // Example: with list "/s/L" and Folders holding "A", an item at
                    // "/s/L/A/3_.000" splits into "", "A" and "3_.000", so it is skipped.
                    if (!Folders.Any((fileinfo.serverRelativeURL ?? "").Replace(fileinfo.ListServerRelativeUrl, "").Split('/').Contains))
                        {
                        await EnumerateListItem(fileinfo);
                        }
                    }
                }

            }

        /// <summary>
        /// Fetches the list item and stores its FileRef in serverRelativeURL, the only value the
        /// top-level filter needs. A null document leaves serverRelativeURL unchanged, and a
        /// missing FileRef is logged per entry.
        /// </summary>
        private async Task InitializeListItem(EnumerateFileInfo listitemInfo)
            {

            // TrimEnd prevents a double slash when the site URL ends with '/'.
            Uri link = new Uri(listitemInfo.URL.TrimEnd(new char[] { '/' }) + "/_api/web/Lists(guid'" + listitemInfo.ListID + "')/items(" + listitemInfo.Splititemid + ")");
            XPathDocument document = await SPOnlineClaimsContext.CurrentContext.GetDocumentAsyncWithRetry(link.AbsoluteUri, token);
            if (document != null)
                {
                XPathNavigator root = document.CreateNavigator();

                XPathNodeIterator filenameiterator = root.Select("//entry", SPOnlineClaimsContext.DefaultNamespaces);

                foreach (XPathNavigator entry in filenameiterator)
                    {
                    try
                        {

                        string ServerUrl = entry.SelectSingleNode("content/m:properties/d:FileRef", SPOnlineClaimsContext.DefaultNamespaces).Value;
                        listitemInfo.serverRelativeURL = ServerUrl;
                        }
                    catch (Exception ex)
                        {
                        LogService.ActiveLogWriter.WriteError(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.RetrievedInitializeListItem, ex.Message);
                        }
                    }
                }
            }

        /// <summary>
        /// Exports one non-library list item. It reads the item's FileRef, builds its absolute URL
        /// from the parent path and Name, and derives the local metadata path. It then fetches the
        /// item document and hands it to EnumerateMetadataForLatestVersion, which queues one row.
        /// </summary>
        private async Task EnumerateListItem(EnumerateFileInfo listitemInfo)
            {
            string Path = string.Empty;

            Uri link = new Uri(listitemInfo.URL.TrimEnd(new char[] { '/' }) + "/_api/web/Lists(guid'" + listitemInfo.ListID + "')/items(" + listitemInfo.Splititemid + ")");
            XPathDocument document = await SPOnlineClaimsContext.CurrentContext.GetDocumentAsyncWithRetry(link.AbsoluteUri, token);
            if (document != null)
                {
                XPathNavigator root = document.CreateNavigator();

                XPathNodeIterator filenameiterator = root.Select("//entry", SPOnlineClaimsContext.DefaultNamespaces);

                foreach (XPathNavigator entry in filenameiterator)
                    {
                    try
                        {

                        string ServerUrl = entry.SelectSingleNode("content/m:properties/d:FileRef", SPOnlineClaimsContext.DefaultNamespaces).Value;
                        listitemInfo.serverRelativeURL = ServerUrl;
                        // Parent of FileRef. For a FileRef without '/', LastIndexOf returns -1 and
                        // Substring throws, so the catch leaves Path empty.
                        string ServerPath = listitemInfo.serverRelativeURL.Substring(0, listitemInfo.serverRelativeURL.LastIndexOf("/"));
                        // A server-relative path starting with '/' replaces the base URI's path,
                        // so only the site's scheme and host remain. For example, parent "/s/L/A"
                        // and Name "3_.000" give the host plus "/s/L/A/3_.000".
                        Path = new Uri(new Uri(listitemInfo.URL), ServerPath.TrimEnd(new char[] { '/' }) + "/" + listitemInfo.Name).AbsoluteUri;
                        }
                    catch (Exception ex)
                        {
                        LogService.ActiveLogWriter.WriteError(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.RetrievedEnumerateListItem, ex.Message);
                        }
                    }
                }
            // The list's root URL is removed from the item's path, so only the subfolder part is
            // mirrored under listitemInfo.path. For example, "/s/L/A/B/1_.000" under list "/s/L"
            // gives the folder "A\B". An item whose FileRef could not be read goes to the list's
            // own folder.
            string currentLocation = (listitemInfo.serverRelativeURL ?? "").Replace(listitemInfo.ListServerRelativeUrl, "").Trim(new char[] { '/' });
            string currentfilepath = "";
            string metadatapath = String.Empty;
            if (currentLocation != "" && currentLocation.Contains("/"))
                {
                currentfilepath = currentLocation.Substring(0, currentLocation.LastIndexOf("/"));
                metadatapath = listitemInfo.path + @"\" + currentfilepath;
                }
            else
                metadatapath = listitemInfo.path;




            listitemInfo.metaDataFilePath = metadatapath + @"\" + listitemInfo.Name;
            FileMetadata fileMetadata = new FileMetadata();

            fileMetadata._FieldName = Constants.Field.Location;
            fileMetadata._FieldValue = Path;
            listitemInfo.MetadataFileVersionCollection.Add(fileMetadata);
            // Takes the directory part of metaDataFilePath, including its trailing backslash, and
            // appends Name plus the original-metadata extension. With no backslash, LastIndexOf +
            // 1 is 0 and the result is only Name plus the extension.
            string opath = listitemInfo.metaDataFilePath.Substring(0, listitemInfo.metaDataFilePath.LastIndexOf(@"\") + 1) + listitemInfo.Name + Constants.MetaDataFile.OriginalMetadataFileExtensionName;
            listitemInfo.originalMetadataPath = opath;



            // fetchMetadata returns null on any failure. A null document makes
            // EnumerateMetadataForLatestVersion queue no row and send no progress update.
            var doc = await fetchMetadata(listitemInfo);
            // SourcePath must be set before EnumerateMetadataForLatestVersion runs, because it
            // becomes the row's Location value.
            listitemInfo.SourcePath = Path;
            await EnumerateMetadataForLatestVersion(listitemInfo, doc);
            }



        /// <summary>
        /// Library counterpart of InitializeListItem. It builds its own namespace table for the d
        /// and m prefixes, requests the item with TimeCreated and TimeLastModified selected, and
        /// keeps only FileRef. Every error is logged, so the caller continues with whatever
        /// serverRelativeURL held before.
        /// </summary>
        private async Task InitializeFileInfo(EnumerateFileInfo fileInfo)
            {
            try

                {
                XmlNamespaceManager filenamespacemanager = new XmlNamespaceManager(new NameTable());
                filenamespacemanager.AddNamespace("o", "urn:schemas-microsoft-com:office:office");
                filenamespacemanager.AddNamespace("d", "http://schemas.microsoft.com/ado/2007/08/dataservices");
                filenamespacemanager.AddNamespace("m", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");
                filenamespacemanager.AddNamespace("ns0", "http://schemas.microsoft.com/ado/2001/SharepointCrawl/dsml");

                XPathDocument latestversiondocument = await SPOnlineClaimsContext.CurrentContext.GetDocumentAsyncWithRetry(fileInfo.URL + "/_api/web/lists(guid'" + fileInfo.ListID + "')/items(" + fileInfo.Splititemid + ")?$select=*,TimeCreated,TimeLastModified", token);
                if (latestversiondocument != null)
                    {
                    XPathNodeIterator filenameiterator = latestversiondocument.CreateNavigator().Select("//entry", filenamespacemanager);

                    foreach (XPathNavigator entry in filenameiterator)
                        {
                        try
                            {

                            string serverrelativeurl = entry.SelectSingleNode("content/m:properties/d:FileRef", filenamespacemanager).Value;
                            fileInfo.serverRelativeURL = serverrelativeurl;

                            }
                        catch (Exception ex)
                            {
                            LogService.ActiveLogWriter.WriteError(Guid.Empty, Constants.Core.InitializeFileInfo, ex.Message);

                            }
                        }
                    }
                }
            catch (Exception ex)
                {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, Constants.Core.InitializeFileInfo, ex.Message);
                }
            }


        /// <summary>
        /// Wraps DownloadFolder so a failure for one folder is logged here. ExportFileOrFolder has
        /// no catch of its own, and an unhandled exception would fault the enumeration action
        /// block.
        /// </summary>
        public async Task EnumerateFolders(EnumerateFileInfo itemInfo)
            {


            try
                {

                SPOnlineClaimsContext.WaitIfThrottled();
                await DownloadFolder(itemInfo);

                }
            catch (Exception ex)
                {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.EnumerateFolders, ex.Message, ex.StackTrace);
                }
            }


        /// <summary>
        /// Reads one folder item, records its name on itemInfo and, in TopLevelFoldersAndFilesOnly
        /// mode, applies the top-level filter. For each entry that survives, it calls
        /// CreateFolderItemWithStatusUpdate to queue its row. Requests use SiteURL, which
        /// RetrieveFileWithVersions sets to the same value as URL for folders.
        /// </summary>
        public async Task DownloadFolder(EnumerateFileInfo itemInfo)
            {
            string folderUrl = string.Format(@"{0}/_api/web/Lists(guid'{1}')/Items({2})?$select=ID,Title,Folder,Modified,Editor,FileLeafRef,*,OData__UIVersion,FileSystemObjectType,FileRef", itemInfo.SiteURL, itemInfo.ListID, itemInfo.Splititemid);

            var xmlDocument = await SPOnlineClaimsContext.CurrentContext.GetDocumentAsyncWithRetry(folderUrl, default(CancellationToken));
            if (xmlDocument != null)
                {
                XPathNavigator foldernavigator = xmlDocument.CreateNavigator();
                string folderVersion = "";
                try
                    {

                    // If this second request fails, the error is logged and folderVersion stays
                    // empty; the folder is still processed.
                    var versionXmlDocument = await SPOnlineClaimsContext.CurrentContext.GetDocumentAsyncWithRetry(string.Format(@"{0}/_api/contextinfo", folderUrl), default(CancellationToken));

                    if (versionXmlDocument != null)
                        {
                        var versionNavigator = versionXmlDocument.CreateNavigator();
                        if (versionNavigator.SelectSingleNode("//FormDigestValue", SPOnlineClaimsContext.DefaultNamespaces) != null)
                            folderVersion = versionNavigator.SelectSingleNode("//FormDigestValue", SPOnlineClaimsContext.DefaultNamespaces).Value;
                        }

                    }
                catch (Exception ex)
                    {
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.EnumerateFolders, Constants.Custom.FileVersion, ex.Message, ex.StackTrace);

                    }
                itemInfo.VersionLabel = folderVersion;
                XPathNodeIterator folderiterator = foldernavigator.Select("//entry", SPOnlineClaimsContext.DefaultNamespaces);



                string foldernamelabel = "";
                string serverRelativeUrl = "";
                string fileLocation = "";
                foreach (XPathNavigator folder in folderiterator)
                    {


                    try
                        {

                        _FolderName = folder.SelectSingleNode("content/m:properties/d:FileLeafRef", SPOnlineClaimsContext.DefaultNamespaces).Value;
                        foldernamelabel = folder.SelectSingleNode("content/m:properties/d:FileLeafRef", SPOnlineClaimsContext.DefaultNamespaces).Value;
                        itemInfo.Name = foldernamelabel;
                        serverRelativeUrl = folder.SelectSingleNode("content/m:properties/d:FileRef", SPOnlineClaimsContext.DefaultNamespaces).Value;
                        // Example with list "/s/Docs": folder "/s/Docs/A" has parent "/s/Docs",
                        // which becomes "" and matches nothing, so "A" stays in Folders and gets a
                        // row. Folder "/s/Docs/A/B" has parent "/s/Docs/A", which splits into ""
                        // and "A", so "B" is removed again and skipped.
                        if (_settings.FolderOptions.TraversalOption == FolderTraversalOption.TopLevelFoldersAndFilesOnly)
                            {
                            fileLocation = folder.SelectSingleNode("content/m:properties/d:FileRef", SPOnlineClaimsContext.DefaultNamespaces).Value;
                            fileLocation = fileLocation.Substring(0, fileLocation.LastIndexOf("/"));

                            // The name is added before the check, so Folders momentarily holds it.
                            // Remove then drops one occurrence, which leaves a same-named
                            // top-level entry in place.
                            Folders.Add(_FolderName);
                            if (Folders.Any(fileLocation.Replace(itemInfo.ListServerRelativeUrl, "").Split('/').Contains))
                                {
                                Folders.Remove(_FolderName);
                                serverRelativeUrl = null;
                                }
                            }
                        }
                    catch (Exception ex)
                        {
                        LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.EnumerateFolders, ex.Message, ex.StackTrace);
                        }

                    // serverRelativeUrl is set to null only by the top-level filter above. Outside
                    // that mode, every entry read here is passed on.
                    if (serverRelativeUrl != null)
                        await CreateFolderItemWithStatusUpdate(serverRelativeUrl, itemInfo);
                    }

                }
            }


        /// <summary>
        /// Exports one library file. With Allversions selected, it first loads the item with its
        /// versions expanded. It then loads the latest item properties and queues the
        /// latest-version row through DownloadLatestDocumentMetadata. For Allversions, it also
        /// walks each version to record its label and Location before AssociateMetadataForversions
        /// and EnumerateMetadataForAllVersions queue one multi-version row set. Any exception is
        /// logged here, so the action block keeps running.
        /// </summary>
        private async Task EnumerateFiles(EnumerateFileInfo fileinfo)
            {

            // Stays LatestVersion unless the versions document yields at least one entry.
            // DownloadSingleVersion builds versioned folder paths only when this becomes
            // Allversions.
            VersionType fileType = VersionType.LatestVersion;
            try
                {
                XmlNamespaceManager namespacemanager = new XmlNamespaceManager(new NameTable());
                namespacemanager.AddNamespace("o", "urn:schemas-microsoft-com:office:office");
                namespacemanager.AddNamespace("d", "http://schemas.microsoft.com/ado/2007/08/dataservices");
                namespacemanager.AddNamespace("m", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");
                namespacemanager.AddNamespace("ns0", "http://schemas.microsoft.com/ado/2001/SharepointCrawl/dsml");


                SPOnlineClaimsContext.WaitIfThrottled();

                XPathDocument document = null;

                double fileversionConditionCount = 0;
                XPathNodeIterator itemversioncountiterator = null;
                XPathNodeIterator itemversioniterator = null;
                int itemversionCount = 0;
                // Without Allversions, document stays null and the next block is skipped.
                if (_settings.VersionOption.VersionOption == VersionType.Allversions)
                    {
                    document = (await SPOnlineClaimsContext.CurrentContext.GetDocumentAsyncWithRetry(fileinfo.URL + "/_api/web/lists(guid'" + fileinfo.ListID + "')/items(" + fileinfo.Splititemid + ")/?$expand=versions", token));
                    }

                if (document != null)
                    {
                    XPathNavigator itemversioncountnavigator = document.CreateNavigator();
                    itemversioncountiterator = itemversioncountnavigator.Select("//entry", namespacemanager);

                    if (fileversionConditionCount > 0)
                        {
                        itemversionCount = itemversioncountiterator.Count;
                        double exorstartformversion = fileinfo.versionCount - fileversionConditionCount;
                        string topval = string.Format("&amp;$top={0}", exorstartformversion);

                        SPOnlineClaimsContext.WaitIfThrottled();

                        string versionurl = fileinfo.URL + "/_api/web/lists(guid'" + fileinfo.ListID + "')/items(" + fileinfo.Splititemid + ")/?$expand=versions" + topval + "";

                        XPathDocument newdocument = await SPOnlineClaimsContext.CurrentContext.GetDocumentAsyncWithRetry(versionurl, token);
                        XPathNavigator newitemsNavigator = newdocument.CreateNavigator();

                        itemversioniterator = newitemsNavigator.Select("//entry", namespacemanager);


                        }
                    else
                        {
                        itemversioniterator = itemversioncountiterator;
                        }
                    if (itemversioncountiterator.Count > 0)
                        {
                        fileType = VersionType.Allversions;
                        }
                    }



                XmlNamespaceManager filenamespacemanager = new XmlNamespaceManager(new NameTable());
                filenamespacemanager.AddNamespace("o", "urn:schemas-microsoft-com:office:office");
                filenamespacemanager.AddNamespace("d", "http://schemas.microsoft.com/ado/2007/08/dataservices");
                filenamespacemanager.AddNamespace("m", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");
                filenamespacemanager.AddNamespace("ns0", "http://schemas.microsoft.com/ado/2001/SharepointCrawl/dsml");


                SPOnlineClaimsContext.WaitIfThrottled();

                // Fetched in every mode, because the latest-version row is written whether or not
                // versions are exported.
                XPathDocument latestversiondocument = await SPOnlineClaimsContext.CurrentContext.GetDocumentAsyncWithRetry(fileinfo.URL + "/_api/web/lists(guid'" + fileinfo.ListID + "')/items(" + fileinfo.Splititemid + ")?$select=*,TimeCreated,TimeLastModified", token);
                if (latestversiondocument != null)
                    {
                    XPathNodeIterator filenameiterator = latestversiondocument.CreateNavigator().Select("//entry", filenamespacemanager);


                    long listItemSize = 0;
                    foreach (XPathNavigator entry in filenameiterator)
                        {
                        try
                            {
                            // Cancellation is checked per entry. Returning here skips both the
                            // latest row and the version loop for this file.
                            CancellationToken cancellationToken = _cts.Token;
                            if (cancellationToken.IsCancellationRequested)
                                return;

                            string _filename = entry.SelectSingleNode("content/m:properties/d:FileLeafRef", filenamespacemanager).Value;
                            fileinfo.Name = _filename;

                            string serverrelativeurl = entry.SelectSingleNode("content/m:properties/d:FileRef", filenamespacemanager).Value;
                            fileinfo.serverRelativeURL = serverrelativeurl;
                            string itemversion = entry.SelectSingleNode("content/m:properties/d:OData__UIVersion", filenamespacemanager).Value;
                            fileinfo.Version = itemversion;


                            if (entry.SelectSingleNode("content/m:properties/d:TimeLastModified", filenamespacemanager) != null)
                                {
                                string _TimeLastModified = entry.SelectSingleNode("content/m:properties/d:TimeLastModified", filenamespacemanager).Value;
                                fileinfo.TimeLastModified = _TimeLastModified;
                                }

                            if (entry.SelectSingleNode("content/m:properties/d:TimeCreated", filenamespacemanager) != null)
                                {
                                string _TimeCreated = entry.SelectSingleNode("content/m:properties/d:TimeCreated", filenamespacemanager).Value;
                                fileinfo.TimeCreated = _TimeCreated;
                                }

                            fileinfo.LatestFileVersionLabel = itemversion;

                            // A missing size node throws on Value, so the entry is logged and no
                            // latest row is queued for it.
                            string listitemSize = entry.SelectSingleNode("content/m:properties/d:File_x005f_x0020_x005f_Size", filenamespacemanager).Value;
                            // Sizes are parsed as long, so files above about 2 GB keep their
                            // latest row.
                            listItemSize = long.Parse(listitemSize);

                            string _versionLabel = entry.SelectSingleNode("content/m:properties/d:OData__UIVersion", filenamespacemanager).Value;
                            fileinfo.UIVersion = _versionLabel;




                            // int.Parse throws for a non-numeric UI version, which also skips the
                            // latest row for this entry.
                            int UIVersion = int.Parse(fileinfo.UIVersion);
                            string _guidforLatestVersion = entry.SelectSingleNode("content/m:properties/d:TimeLastModified", filenamespacemanager).Value;

                            if (fileversionConditionCount <= 0)
                                {
                                fileinfo.isLatestVersionDownloaded = true;

                                // DownloadLatestDocumentMetadata works on its own copy of
                                // fileinfo, so the name, FileRef and times set above stay on
                                // fileinfo for the version loop.
                                await DownloadLatestDocumentMetadata(fileinfo, listItemSize, itemversionCount);
                                }
                            }
                        catch (Exception ex)
                            {
                            LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.EnumerateFoldersAndFiles, Constants.Custom.Enumeratelatestversion, ex.Message, ex.StackTrace, fileinfo.Name);
                            }
                        }
                    }
                latestversiondocument = null;
                if (_settings.VersionOption.VersionOption == VersionType.Allversions)
                    {
                    foreach (XPathNavigator multiversion in itemversioniterator)
                        {

                        try
                            {
                            CancellationToken cancellationToken = _cts.Token;
                            if (cancellationToken.IsCancellationRequested)
                                return;

                            long filesizeforallversions = 0;

                            string urlProperty = multiversion.SelectSingleNode("content/m:properties/d:ServerRelativeUrl", namespacemanager).Value;
                            // Each version overwrites urlProperty, size, TimeLastModified,
                            // VersionHistory and VersionLabel on the shared fileinfo.
                            // DownloadSingleVersion copies them before the next iteration replaces
                            // them.
                            fileinfo.urlProperty = urlProperty;
                            string _versionsize = multiversion.SelectSingleNode("content/m:properties/d:Size", namespacemanager).Value;
                            fileinfo.size = long.Parse(_versionsize);
                            string _createDate = multiversion.SelectSingleNode("content/m:properties/d:Created", namespacemanager).Value;
                            fileinfo.TimeLastModified = _createDate;
                            if (multiversion.SelectSingleNode("content/m:properties/d:File_x005f_x0020_x005f_Size", SPOnlineClaimsContext.DefaultNamespaces) != null)
                                {
                                string File_x005f_x0020_x005f_Size = multiversion.SelectSingleNode("content/m:properties/d:File_x005f_x0020_x005f_Size", filenamespacemanager).Value;
                                filesizeforallversions = long.Parse(File_x005f_x0020_x005f_Size);
                                }
                            string _versionHistory = multiversion.SelectSingleNode("content/m:properties/d:OData__UIVersionString", namespacemanager).Value;

                            fileinfo.VersionHistory = _versionHistory;

                            string _versionLabel = multiversion.SelectSingleNode("content/m:properties/d:Version", SPOnlineClaimsContext.DefaultNamespaces).Value;
                            fileinfo.VersionLabel = _versionLabel;
                            // Requests the version by its UI version string. A null result throws
                            // on CreateNavigator, so this version is logged and never recorded in
                            // downloadedVersions.
                            XPathDocument multiversiondocument = await SPOnlineClaimsContext.CurrentContext.GetDocumentAsyncWithRetry(fileinfo.URL + "/_api/web/lists(guid'" + fileinfo.ListID + "')/items(" + fileinfo.Splititemid + ")/versions/getbyversionlabel(versionlabel'" + _versionHistory + "')?$select=id,versionlabel,url,istoporist,File_x005f_x0020_x005f_Size,Created,FileLeafRef", token);
                            XPathNavigator multiversionNavigator = multiversiondocument.CreateNavigator();

                            String id = String.Empty;
                            if (multiversionNavigator != null && multiversionNavigator.SelectSingleNode("content/m:properties/d:ID", filenamespacemanager) != null)
                                id = multiversionNavigator.SelectSingleNode("content/m:properties/d:ID", filenamespacemanager).Value;

                            // The key is the UI version string and the value is the Version label;
                            // later steps match metadata by the value. A repeated key throws, so a
                            // duplicate version is logged and handled only once.
                            fileinfo.downloadedVersions.Add(_versionHistory, _versionLabel);

                            await DownloadSingleVersion(fileinfo, fileType, filesizeforallversions);

                            }
                        catch (Exception ex)
                            {
                            LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.EnumerateFilesAndMetadata, ex.Message, ex.StackTrace);
                            }


                        }

                    // Per-field version metadata is gathered only when the run was not cancelled
                    // and a FileRef was read; otherwise no multi-version rows are queued.
                    if (!_cts.Token.IsCancellationRequested && fileinfo.serverRelativeURL != null)
                        {
                        FileMetadataCollection metadataCollection = await AssociateMetadataForversions(fileinfo);
                        await EnumerateMetadataForAllVersions(fileinfo, metadataCollection);
                        }
                    }
                document = null;
                itemversioncountiterator = null;
                itemversioniterator = null;
                }
            catch (Exception ex)
                {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.EnumerateFoldersAndFiles, ex.Message, ex.StackTrace);
                }
            }



        /// <summary>
        /// Builds a flat FileMetadata collection for the item's versions through the lists.asmx
        /// version history. One request gives each version's label and Modified time. One request
        /// per field, except Modified, gives that field's value history, matched to versions by
        /// position and Modified time. It then adds a Modified entry per version and turns
        /// ContentType values into content-type names. Errors are logged, and whatever was
        /// collected is returned.
        /// </summary>
        private async Task<FileMetadataCollection> AssociateMetadataForversions(EnumerateFileInfo metadatafileversionInfo)
            {
            FileMetadataCollection metadataCollection = FileMetadataCollection.CreateInstance(true, "");
            try
                {
                if (!_cts.Token.IsCancellationRequested)
                    {
                    listservice = new Lists(SPOnlineClaimsContext.CurrentContext);
                    using (listservice)
                        {
                        listservice.Url = metadatafileversionInfo.URL + @"/_vti_bin/lists.asmx";
                        // Indexer lookup: an unknown ListID throws KeyNotFoundException, which the
                        // outer catch logs, and the empty collection is returned.
                        SPListCache listcachemetadata = _allListsCache[new Guid(metadatafileversionInfo.ListID)];

                        if (listcachemetadata != null)
                            {

                            // One request lists each version node with its OData__UIVersionString
                            // and Modified attributes. Every field history below is aligned
                            // against these nodes.
                            XmlNode resultMetadata = listservice.GetVersionCollection(metadatafileversionInfo.ListID, metadatafileversionInfo.Splititemid, "OData__UIVersionString");
                            foreach (SPFieldCache field in await listcachemetadata.Fields)
                                {
                                // Modified is skipped here because WriteModifiedDateInMetadata
                                // adds it for each labelled version node after this loop.
                                if (field.InternalName != Constants.Schema.Modified)
                                    {
                                    try
                                        {
                                        XmlNode result = listservice.GetVersionCollection(metadatafileversionInfo.ListID, metadatafileversionInfo.Splititemid, field.InternalName);

                                        if (result != null)
                                            {
                                            // index points at the child of the field's history
                                            // that should belong to the current version node. It
                                            // advances once per version node.
                                            // WriteMetadataForSingleVersion steps it back by one
                                            // when the Modified times disagree, so the next
                                            // version node retries the same child.
                                            int index = 0;
                                            foreach (XmlElement metadataNode in resultMetadata.ChildNodes)
                                                {
                                                string versionlabel;
                                                try
                                                    {
                                                    versionlabel = string.Empty;
                                                    if (metadataNode.Attributes["OData__UIVersionString"] != null)
                                                        {
                                                        versionlabel = metadataNode.Attributes["OData__UIVersionString"].Value;
                                                        // Only versions collected in EnumerateFiles
                                                        // (downloadedVersions values) get field rows.
                                                        if (metadatafileversionInfo.downloadedVersions.Values.Contains(versionlabel))
                                                            {
                                                            index = await WriteMetadataForSingleVersion(metadataNode, result, field, index, metadataCollection);
                                                            }
                                                        }

                                                    }


                                                catch (Exception ex)
                                                    {
                                                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.WriteMetadataForMultipleVersion, Constants.Custom.Getversioncollection, metadatafileversionInfo.ListName, field.DisplayName, ex.Message);
                                                    }
                                                index++;
                                                }
                                            continue;
                                            }
                                        }
                                    catch (Exception ex)
                                        {
                                        LogService.ActiveLogWriter.WriteLine(Guid.Empty, Constants.Custom.WriteMetadataForLatestVersions, Constants.Custom.Getversions, Constants.Custom.FieldError, field.DisplayName, ex.Message);
                                        }

                                    }


                                }

                            // Both branches add a Modified entry, so every labelled version node
                            // gets one. Entries for labels outside downloadedVersions are never
                            // read, because EnumerateMetadataForAllVersions selects by those
                            // values.
                            foreach (XmlElement metadataNode in resultMetadata.ChildNodes)
                                {

                                string versionlabel = string.Empty;
                                if (metadataNode.Attributes["OData__UIVersionString"] != null)
                                    {
                                    versionlabel = metadataNode.Attributes["OData__UIVersionString"].Value;

                                    if (metadatafileversionInfo.downloadedVersions.Values.Contains(versionlabel))
                                        {
                                        await WriteModifiedDateInMetadata(metadataNode, metadataCollection);
                                        }
                                    else
                                        {
                                        await WriteModifiedDateInMetadata(metadataNode, metadataCollection);
                                        continue;
                                        }
                                    }



                                }


                            try
                                {

                                // Resolves content types per version. Each ContentTypeId entry is
                                // paired with the ContentType entry that has the same version
                                // label and Modified value. That entry's value becomes the name of
                                // the list content type whose ID matches case-insensitively, or
                                // null when none matches.
                                IEnumerable<FileMetadata> metadataContentTypes = from m in metadataCollection.MetadataCollection where m._FieldName == Constants.Schema.ContentTypeId select m;
                                foreach (FileMetadata fileMetadata in metadataContentTypes)
                                    {
                                    FileMetadata contentTypeFileMetadata = metadataCollection.MetadataCollection.Where(m => m._FieldName == Constants.Schema.ContentType && m._UIVersionLabel == fileMetadata._UIVersionLabel && m._ModifiedValue == fileMetadata._ModifiedValue).FirstOrDefault();
                                    if (contentTypeFileMetadata != null)
                                        {
                                        IList<SPContentTypeCache> contenttypecollection = await _listCache.ContentTypes;
                                        contentTypeFileMetadata._FieldValue = (from m in contenttypecollection where m.ID.Equals(fileMetadata._FieldValue, StringComparison.InvariantCultureIgnoreCase) select m.Name).FirstOrDefault();

                                        }
                                    }
                                }
                            catch (Exception ex)
                                {
                                LogService.ActiveLogWriter.WriteError(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.WriteMetadataForMultipleVersion, ex.Message);
                                }

                            }
                        }
                    }


                }
            catch (Exception ex)
                {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, Constants.Custom.WriteMetadataForLatestVersions, Constants.Custom.Getversions, ex.Message, ex.StackTrace);
                }
            return metadataCollection;
            }
        /// <summary>
        /// Turns the collected entries into one dictionary per downloaded version, keyed by version
        /// label. Each holds the version's Location entries from MetadataFileVersionCollection
        /// first, then its field values. The whole set is sent as one write message.
        /// </summary>
        private async Task EnumerateMetadataForAllVersions(EnumerateFileInfo fileInfo, FileMetadataCollection metadataCollection)
            {
            try
                {
                bool boolValue = false;
                string stringBoolValue = "";
                Dictionary<string, Dictionary<string, string>> data = new Dictionary<string, Dictionary<string, string>>();
                if (metadataCollection != null && fileInfo.downloadedVersions != null)
                    {
                    foreach (KeyValuePair<string, string> version in fileInfo.downloadedVersions)
                        {
                        try
                            {
                            Dictionary<string, string> fieldwithValue = new Dictionary<string, string>();
                            var metaDatavalues = from m in metadataCollection.MetadataCollection where m._UIVersionLabel == version.Value select m;
                            var filteredversionFields = from m in fileInfo.MetadataFileVersionCollection where m._UIVersionLabel == version.Value select m;
                            foreach (FileMetadata metaDatafilterdValue in filteredversionFields)
                                {
                                // Add throws on a repeated field name. Here that ends the
                                // version's try, so the version is logged and left out of data.
                                fieldwithValue.Add(metaDatafilterdValue._FieldName, metaDatafilterdValue._FieldValue);
                                }
                            foreach (FileMetadata metaDatafilterdValue in metaDatavalues)
                                {
                                try
                                    {
                                    // bool.TryParse accepts only "True" or "False" in any case,
                                    // with optional surrounding whitespace. Values such as "1" or
                                    // "Yes" are written as they are, and parsed booleans go
                                    // through ToYesNoString.
                                    if (bool.TryParse(metaDatafilterdValue._FieldValue, out boolValue))
                                        {
                                        stringBoolValue = boolValue.ToYesNoString();
                                        }
                                    else
                                        stringBoolValue = metaDatafilterdValue._FieldValue;
                                    // A repeated field name throws here, inside the per-field try,
                                    // so only that entry is logged and the first value stays.
                                    fieldwithValue.Add(metaDatafilterdValue._FieldName, stringBoolValue);
                                    }
                                catch (Exception ex)
                                    {
                                    LogService.ActiveLogWriter.WriteError(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.SetMetadataValue, ex.Message, ex.StackTrace);
                                    }

                                }
                            // A version label already in data throws and that version is logged.
                            // The remaining versions still go out in the single SendAsync below.
                            data.Add(version.Value, fieldwithValue);
                            }
                        catch (Exception ex)
                            {
                            LogService.ActiveLogWriter.WriteError(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.AssociateMetadataForversionValue, ex.Message, ex.StackTrace);
                            }
                        }

                    // SendAsync waits while the write buffer is full and returns false once the
                    // buffer has been completed. This call must therefore happen before Completion
                    // completes the write stage.
                    await _writeMetadataIntoExcelBufferBlock.SendAsync(new Tuple<Dictionary<string, Dictionary<string, string>>, EnumerateFileInfo>(data, fileInfo)).ConfigureAwait(false);
                    }
                }
            catch (Exception ex)
                {
                LogService.ActiveLogWriter.WriteError(Guid.NewGuid(), TraceCategories.Custom.General, Constants.Custom.SetMetadataValue, ex.Message);
                }

            }

        /// <summary>
        /// Adds one Modified entry for a version node. It parses the node's Modified attribute with
        /// the web's locale and converts it from UTC to the web's time zone when one is known. The
        /// entry is tagged with the node's OData__UIVersionString. A missing attribute throws and
        /// is logged, and no entry is added for that node.
        /// </summary>
        private async Task WriteModifiedDateInMetadata(XmlElement metadataNode, FileMetadataCollection metadataCollection)
            {
            try
                {

                DateTime metaDatamodifiedValue = DateTime.MinValue;
                // This TryParse returns false only when the locale ID cannot create a culture;
                // DateTime.Parse with the current culture is then used instead.
                if (!TryParse(metadataNode.Attributes["Modified"].Value, (await SPOnlineClaimsContext.CurrentContext.Web.LocaleId), out metaDatamodifiedValue))
                    {
                    metaDatamodifiedValue = DateTime.Parse(metadataNode.Attributes["Modified"].Value);

                    }


                TimeZoneInfo timeZoneInfo = await _listCache.ParentWeb.TimeZone;
                if (timeZoneInfo == null)
                    {
                    string webTimeZoneDescription = await _listCache.ParentWeb.WebTimeZoneDescription;
                    TimeZoneInfo.GetSystemTimeZones();

                    }

                FileMetadata modifiedMetadata = new FileMetadata();
                modifiedMetadata._FieldName = Constants.Schema.Modified;
                if (timeZoneInfo == null)
                    {
                    modifiedMetadata._ModifiedValue = metaDatamodifiedValue.ToString();
                    modifiedMetadata._FieldValue = metaDatamodifiedValue.ToString();
                    }
                else
                    {
                    // Values from TryParse carry Kind Utc because of AdjustToUniversal, which
                    // ConvertTimeFromUtc accepts. Both stored strings use the current culture's
                    // default DateTime format.
                    DateTime localModifiedValue = TimeZoneInfo.ConvertTimeFromUtc(metaDatamodifiedValue, timeZoneInfo);
                    modifiedMetadata._ModifiedValue = localModifiedValue.ToString();
                    modifiedMetadata._FieldValue = localModifiedValue.ToString();
                    }
                modifiedMetadata._UIVersionLabel = metadataNode.Attributes["OData__UIVersionString"].Value;
                metadataCollection.MetadataCollection.Add(modifiedMetadata);
                }
            catch (Exception ex)
                {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.ModifiedValue, ex.Message, ex.StackTrace);
                }

            }

        /// <summary>
        /// Splits a multi-value field string. Values wrapped in #" go to SplitComplexStringLiteral;
        /// anything else is split on ';' with empty parts dropped. For example,
        /// "1;#Name1;#2;#Name2" gives "1", "#Name1", "#2" and "#Name2".
        /// </summary>
        protected string[] SplitRawValue(string rawValue)
            {
            if (IsComplexStringLiteral(rawValue))
                return SplitComplexStringLiteral(rawValue);

            return rawValue.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
        /// <summary>
        /// True only when the value both starts and ends with #". A value of exactly #" also
        /// counts, because the same two characters satisfy both tests.
        /// </summary>
        protected bool IsComplexStringLiteral(string value)
            {
            return (value.StartsWith("#\"") && value.EndsWith("#\""));
            }
        /// <summary>
        /// Splits on #" and rejoins the pieces. A piece ending in ";# is held in the builder and
        /// joined to the next piece; any other piece closes the current value, and blank values are
        /// dropped. For example, #"x";##"y#" splits into "", x";#, y and "", which yields the
        /// single value x";#y.
        /// </summary>
        protected string[] SplitComplexStringLiteral(string value)
            {
            string currentValue = string.Empty;
            List<string> list = new List<string>();
            StringBuilder currentValueBuilder = new StringBuilder();

            string[] stringSplit = value.Split(new string[] { "#\"" }, StringSplitOptions.None);
            foreach (string tmpValue in stringSplit)
                {
                try
                    {

                    if (tmpValue.EndsWith("\";#"))
                        {
                        currentValueBuilder.AppendFormat("{0}", tmpValue);
                        }
                    else
                        {
                        currentValueBuilder.Append(tmpValue);

                        currentValue = currentValueBuilder.ToString();

                        if (!string.IsNullOrWhiteSpace(currentValue))
                            {
                            list.Add(currentValue);
                            }

                        currentValueBuilder.Clear();
                        }
                    }

                catch (Exception ex)
                    {
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.SplitComplexStringLiteral, value, ex.Message);

                    }

                }

            // Flushes a held piece when the input ends with a piece that closes in ";#.
            currentValue = currentValueBuilder.ToString();

            if (!string.IsNullOrWhiteSpace(currentValue))
                {
                list.Add(currentValue);
                }

            return list.ToArray();
            }




        /// <summary>
        /// Closes the XLSX and the CSV writer, also when Completion() did not get to them.
        /// </summary>
        public void Dispose()
            {
            if (_xlsxFileWriter != null)
                {
                _xlsxFileWriter.CloseWriter();
                }

            if (_csvFileWriter != null)
                {
                _csvFileWriter.CloseWriter();
                }

            }



        /// <summary>
        /// Queues the latest-version row for a library file. It gives the item a fresh guid and
        /// fetches the item document through a trimmed copy that carries only request and path
        /// values. The file's absolute URL, built from its FileRef, becomes SourcePath. The
        /// original info, which carries the writers, goes to EnumerateMetadataForLatestVersion.
        /// </summary>
        private async Task DownloadLatestVersionMetadata(EnumerateFileInfo info)
            {

            try
                {
                CancellationToken cancellationToken = _cts.Token;
                if (cancellationToken.IsCancellationRequested)
                    return;

                Guid guid = Guid.NewGuid();
                info.guid = guid.ToString();




                EnumerateFileInfo metadatafileversioninfo = new EnumerateFileInfo();
                metadatafileversioninfo.URL = info.URL;
                metadatafileversioninfo.ListName = info.ListName;
                metadatafileversioninfo.ListID = info.ListID;
                metadatafileversioninfo.WebId = info.WebId;
                metadatafileversioninfo.Splititemid = info.Splititemid;
                metadatafileversioninfo.guid = guid.ToString();
                metadatafileversioninfo.path = info.path;
                metadatafileversioninfo.Name = info.Name;
                metadatafileversioninfo.serverRelativeURL = info.serverRelativeURL;
                metadatafileversioninfo.ListServerRelativeUrl = info.ListServerRelativeUrl;
                metadatafileversioninfo.metaDataFilePath = info.metaDataFilePath;

                // A FileRef beginning with '/' keeps only the scheme and host of URL. For example,
                // "/s/Docs/A/f.docx" gives the site host plus that path.
                string Path = new Uri(new Uri(info.URL), info.serverRelativeURL).AbsoluteUri;

                // Same derivation as in EnumerateListItem. The result is set only on the copy used
                // for the request.
                string opath = info.metaDataFilePath.Substring(0, info.metaDataFilePath.LastIndexOf(@"\") + 1) + info.Name + Constants.MetaDataFile.OriginalMetadataFileExtensionName;
                metadatafileversioninfo.originalMetadataPath = opath;

                XPathDocument document = await fetchMetadata(metadatafileversioninfo);
                info.SourcePath = Path;
                await EnumerateMetadataForLatestVersion(info, document);




                }
            catch (Exception ex)
                {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.Enumeratelatestversion, ex.Message);
                }

            }

        /// <summary>
        /// Downloads the item's file content through GetFile/$value, reading headers first and
        /// streaming the body straight into an XPathDocument. A non-success status returns null.
        /// Any exception, including a body that is not XML, is logged and also returns null. Only
        /// URL, ListID and Splititemid are read from itemInfo.
        /// </summary>
        private async Task<XPathDocument> fetchMetadata(EnumerateFileInfo itemInfo)
            {
            XPathDocument resultdocument = null;

            try
                {
                XmlNamespaceManager listitemnamespacemanager = new XmlNamespaceManager(new NameTable());
                listitemnamespacemanager.AddNamespace("s", "http://schemas.microsoft.com/ado/2001/SharepointCrawl/dsml");
                listitemnamespacemanager.AddNamespace("m", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");
                listitemnamespacemanager.AddNamespace("o", "urn:schemas-microsoft-com:office:office");
                string absoluteUrl = itemInfo.URL + "/_api/web/lists(guid'" + itemInfo.ListID + "')/items(" + itemInfo.Splititemid + ")/GetFile/$value";
                SPOnlineClaimsContext.WaitIfThrottled();
                using (HttpResponseMessage httpResponse = (await SPOnlineClaimsContext.CurrentContext.GetAsyncWithRetry(absoluteUrl, HttpCompletionOption.ResponseHeadersRead, token)))
                    {
                    if (httpResponse.IsSuccessStatusCode)
                        {
                        using (Stream resultstream = await httpResponse.Content.ReadAsStreamAsync())
                            {
                            resultdocument = new XPathDocument(resultstream);
                            }
                        }

                    }

                }
            catch (Exception ex)
                {

                LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.RetrieveMetadata, ex.Message);
                return null;
                }

            return resultdocument;
            }




        /// <summary>
        /// Builds the single row under Constants.MetaData.Primaryheader for one item. The row holds
        /// Location from SourcePath, then every child of the document's first entry whose decoded
        /// name is in fileInfo.fields, with dates reformatted, then ContentType resolved from
        /// ContentTypeId. The method posts a progress update on the UI thread and sends the row to
        /// the write stage. A null document does nothing.
        /// </summary>
        private async Task EnumerateMetadataForLatestVersion(EnumerateFileInfo fileInfo, XPathDocument latestVersionDocument)
            {
            try
                {
                Dictionary<string, Dictionary<string, string>> data = new Dictionary<string, Dictionary<string, string>>();
                if (latestVersionDocument != null)
                    {
                    XPathNavigator metaDatanavigator = latestVersionDocument.CreateNavigator();

                    Dictionary<string, string> fieldwithValue = new Dictionary<string, string>();

                    try
                        {
                        // Example with ExportAbsolute off: ".../Docs/A%20B/f.docx" decodes to
                        // ".../Docs/A B/f.docx" and is cut to ".../Docs/A B". A value with no '/'
                        // throws in Substring, and the catch logs it, so the row has no Location.
                        string val = HttpUtility.UrlDecode(fileInfo.SourcePath);
                        if (!_settings.ExportFile.ExportAbsolute)
                            {
                            val = val.Substring(0, val.LastIndexOf(@"/"));
                            }
                        // Only a null or empty result falls back to OriginalPath, which receives
                        // the undecoded SourcePath.
                        if (!string.IsNullOrEmpty(val))
                            fieldwithValue.Add(Constants.Field.Location, val);
                        else
                            fieldwithValue.Add(Constants.Field.OriginalPath, fileInfo.SourcePath);
                        }
                    catch (Exception ex)
                        {
                        LogService.ActiveLogWriter.WriteError(Guid.NewGuid(), TraceCategories.Custom.General, Constants.Core.UrlDecode, ex.Message);
                        }


                    // In a document without an entry, fieldNavigator is null and the outer catch
                    // drops the whole row.
                    XPathNavigator fieldNavigator = metaDatanavigator.SelectSingleNode("//entry", SPOnlineClaimsContext.DefaultNamespaces);
                    // Walks the children of the first entry in document order; each child is one
                    // candidate field.
                    fieldNavigator.MoveToFirstChild();
                    string latestVersionContentTypeId = string.Empty;
                    do
                        {
                        try
                            {
                            string itemValue = fieldNavigator.Value;
                            // DecodeName unescapes _xHHHH_ sequences, and Replace then strips any
                            // literal _x0020_ left after decoding before the name is looked up in
                            // fileInfo.fields.
                            string fieldName = XmlConvert.DecodeName(fieldNavigator.LocalName);
                            string internalFieldName = fieldName.Replace("_x0020_", "");
                            string _fieldtoProcess = (from m in fileInfo.fields where m.Equals(internalFieldName) select m).FirstOrDefault();

                            // The field kind comes from the list schema by exact internal name. A
                            // name that is not in the schema yields kind 0.
                            IList<SPFieldCache> fields = await _listCache.Fields;

                            var localeId = await SPOnlineClaimsContext.CurrentContext.Web.LocaleId;
                            int fieldType = (from m in fields where m.InternalName.Equals(internalFieldName) select m.FieldTypeKind).FirstOrDefault();
                            // Created, Modified and any field of kind 4 are reparsed;
                            // WriteMetadataForSingleVersion pairs kind 4 with the DateTime field
                            // type. A value that TryParse cannot read becomes DateTime.MinValue,
                            // so the raw text is kept.
                            if (string.Equals(_fieldtoProcess, Constants.Schema.Created, StringComparison.InvariantCultureIgnoreCase) || string.Equals(_fieldtoProcess, Constants.Schema.Modified, StringComparison.InvariantCultureIgnoreCase) || fieldType == 4)
                                {
                                DateTime dateTimevalue = DateTime.MinValue;
                                if (!TryParse(itemValue, localeId, out dateTimevalue))
                                    {
                                    dateTimevalue = DateTime.Parse(itemValue);
                                    }
                                if (dateTimevalue != DateTime.MinValue)
                                    {
                                    // Formats the UTC-adjusted value with the current culture,
                                    // without the time-zone conversion that the per-version path
                                    // applies.
                                    itemValue = dateTimevalue.ToString();
                                    }
                                }
                            else if (string.Equals(_fieldtoProcess, Constants.Schema.ContentTypeId, StringComparison.InvariantCultureIgnoreCase) || string.Equals(internalFieldName, Constants.Schema.ContentTypeId, StringComparison.InvariantCultureIgnoreCase))
                                {
                                // Remembered even when ContentTypeId is not an exported field, so
                                // ContentType can still be resolved after the loop.
                                latestVersionContentTypeId = itemValue;
                                }
                            // Only names listed in fileInfo.fields are written. A duplicate child
                            // name throws in Add and is logged, and the first value is kept.
                            if(_fieldtoProcess != null)
                            fieldwithValue.Add(_fieldtoProcess, itemValue);

                            }
                        catch (Exception ex)
                            {
                            LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), TraceCategories.Custom.General, Constants.Custom.Enumeratelatestversion, Constants.Custom.Metadatainfo, ex.Message);
                            }
                        }
                    while (fieldNavigator.MoveToNext());

                    // Without a ContentTypeId, fileInfo.ContentType keeps whatever value it
                    // already had.
                    if (!string.IsNullOrEmpty(latestVersionContentTypeId))
                        {
                        IList<SPContentTypeCache> contenttypecollection = await _listCache.ContentTypes;
                        fileInfo.ContentType = (from m in contenttypecollection where m.ID.Equals(latestVersionContentTypeId, StringComparison.InvariantCultureIgnoreCase) select m.Name).FirstOrDefault();
                        }
                    // Added whether or not a content type was found, so the value can be null.
                    fieldwithValue.Add(Constants.Schema.ContentType, fileInfo.ContentType);
                    data.Add(Constants.MetaData.Primaryheader, fieldwithValue);
                    // Progress is counted on the UI dispatcher, so ItemCount changes one at a
                    // time, and the log line shows the count before the increment. With 1234 items
                    // counted and a list count of 5000, the update shows "1,235" and "5,000" under
                    // a culture that groups with ','. Errors in the update are swallowed, so the
                    // row is still sent.
                    await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                            {
                            LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), TraceCategories.Custom.General, Constants.VirtualDiskMapper.MapVirtualDiskAction, ItemCount.ToString("N0"));
                            ++ItemCount;
                            _runnerUpdate.Update(new SignalR
                              {
                              ActionName = Constants.Update.ActionName,
                              TaskName = _taskName,
                              ProcessedItems = string.Format(Constants.Update.EnumeratedItemsStatusFromLibrary, ItemCount.ToString("N0"), _listCache.ItemCount.ToString("N0"))
                              });
                            }
                        catch (Exception) { }
                    }));

                    // As in the multi-version path, this send must happen before Completion
                    // completes the write buffer.
                    await _writeMetadataIntoExcelBufferBlock.SendAsync(new Tuple<Dictionary<string, Dictionary<string, string>>, EnumerateFileInfo>(data, fileInfo)).ConfigureAwait(false);
                    }
                }
            catch (Exception ex)
                {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), TraceCategories.Custom.General, Constants.Custom.Enumeratelatestversion, Constants.Custom.Metadatainfo, ex.Message);

                }

            }

        /// <summary>
        /// Creates one FileMetadata for a field at one version. The version node supplies the
        /// Modified time and label, and the history child at index supplies the value when its
        /// Modified time equals the version's to the second. The value is then shaped by field
        /// type: date, single or multiple users, choice index, multi-choice, currency or raw. The
        /// method returns index, minus one on a time mismatch.
        /// </summary>
        private async Task<int> WriteMetadataForSingleVersion(XmlElement metadataNode, XmlNode result, SPFieldCache field, int index, FileMetadataCollection metadataCollection)
            {
            try
                {


                FileMetadata fileMetadata = new FileMetadata();
                fileMetadata._FieldName = field.InternalName;
                if (metadataNode.Attributes[Constants.Schema.Modified] != null)
                    fileMetadata._ModifiedValue = metadataNode.Attributes[Constants.Schema.Modified].Value;
                if (metadataNode.Attributes["OData__UIVersionString"] != null)
                    fileMetadata._UIVersionLabel = metadataNode.Attributes["OData__UIVersionString"].Value;
                // An empty history leaves the value unset, but the entry is still added.
                if (result.ChildNodes.Count > 0)
                    {
                    // XmlNodeList's indexer returns null past the end. A history shorter than the
                    // version list therefore yields no value instead of throwing.
                    XmlNode childNode = result.ChildNodes[index];

                    if (childNode != null)
                        {
                        // Milliseconds are trimmed on both sides before comparing, so times that
                        // differ only below a second count as the same version. A child without a
                        // Modified attribute fails the check and steps index back.
                        if (childNode.Attributes[Constants.Schema.Modified] != null &&
                            DateTime.Equals(DateTimeExtensions.TrimMilliseconds(Convert.ToDateTime(childNode.Attributes[Constants.Schema.Modified].Value)),
                                            DateTimeExtensions.TrimMilliseconds(Convert.ToDateTime(fileMetadata._ModifiedValue))))
                            {
                            if (childNode.Attributes[field.InternalName] != null)
                                {


                                // Date fields follow the same parse-then-convert rules as
                                // WriteModifiedDateInMetadata, ending in the web's time zone when
                                // one is known.
                                if (string.Equals(field.InternalName, Constants.Schema.Created, StringComparison.InvariantCultureIgnoreCase) || string.Equals(field.InternalName, Constants.Schema.Modified, StringComparison.InvariantCultureIgnoreCase) || (field.FieldType == Constants.FieldType.DateTime && field.FieldTypeKind == 4))
                                    {
                                    DateTime modifiedValue = DateTime.MinValue;
                                    if (!TryParse(childNode.Attributes[field.InternalName].Value, (await SPOnlineClaimsContext.CurrentContext.Web.LocaleId), out modifiedValue))
                                        {
                                        modifiedValue = DateTime.Parse(childNode.Attributes[field.InternalName].Value);

                                        }
                                    fileMetadata._FieldValue = modifiedValue.ToString();


                                    TimeZoneInfo timeZoneInfo = await _listCache.ParentWeb.TimeZone;
                                    if (timeZoneInfo == null)
                                        {
                                        string webTimeZoneDescription = await _listCache.ParentWeb.WebTimeZoneDescription;
                                        TimeZoneInfo.GetSystemTimeZones();

                                        }
                                    if (timeZoneInfo == null)
                                        fileMetadata._FieldValue = modifiedValue.ToString();
                                    else
                                        {
                                        DateTime timeoffset = TimeZoneInfo.ConvertTimeFromUtc(modifiedValue, timeZoneInfo);
                                        fileMetadata._FieldValue = timeoffset.ToString();
                                        }
                                    }
                                else if (field.FieldType == Constants.FieldType.UserMulti && field.FieldTypeKind == 20 && SplitRawValue(childNode.Attributes[field.InternalName].Value).Length <= 2)
                                    {

                                    try
                                        {
                                        // Example: "7;#Name7" splits into "7" and "#Name7", and ID
                                        // 7 is looked up in userinfo, so the field gets that
                                        // user's Title.
                                        string[] _value = SplitRawValue(childNode.Attributes[field.InternalName].Value);

                                        // A value of one user is resolved by looking up its
                                        // numeric ID in userinfo; several users go to the next
                                        // branch. An unknown ID yields the default pair, so the
                                        // field becomes null.
                                        if (_value != null && _value.Count() > 0 && userinfo != null && userinfo.Count > 0)
                                            {
                                            int UserId = 0;
                                            int.TryParse(_value[0].Trim(new char[] { '#' }), out UserId);
                                            // A leading part that is not a number parses to 0 and
                                            // leaves the field unset.
                                            if (UserId != 0)
                                                {
                                                KeyValuePair<string, int> user = (from m in userinfo where m.Value == UserId select m).FirstOrDefault();
                                                fileMetadata._FieldValue = user.Key;
                                                }
                                            }
                                        else
                                            fileMetadata._FieldValue = childNode.Attributes[field.InternalName].Value;
                                        }
                                    catch (Exception ex)
                                        {
                                        LogService.ActiveLogWriter.WriteError(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.WriteMetadataForMultipleVersion, Constants.Custom.UserMulti, ex.Message);
                                        fileMetadata._FieldValue = childNode.Attributes[field.InternalName].Value;
                                        }
                                    }
                                else if (field.FieldType == Constants.FieldType.UserMulti && field.FieldTypeKind == 20)
                                    {
                                    try
                                        {
                                        string userNames = string.Empty;
                                        // GetUserIdFromCollection keeps the parts at positions 0,
                                        // 2, 4 and so on. For example, "1;#Name1;#2;#Name2" gives
                                        // "1" and "#2", which trim to 1 and 2 and produce
                                        // "Name1;Name2".
                                        IEnumerable<string> userIds = GetUserIdFromCollection(SplitRawValue(childNode.Attributes[field.InternalName].Value));
                                        if (userIds != null && userinfo != null && userinfo.Count > 0)
                                            {
                                            foreach (var userId in userIds)
                                                {
                                                try
                                                    {
                                                    int UserId = 0;
                                                    int.TryParse(userId.Trim(new char[] { '#' }), out UserId);
                                                    if (UserId != 0)
                                                        {
                                                        KeyValuePair<string, int> user = (from m in userinfo where m.Value == UserId select m).FirstOrDefault();
                                                        userNames = userNames + user.Key + ";";
                                                        }
                                                    }
                                                catch (Exception ex)
                                                    {
                                                    LogService.ActiveLogWriter.WriteError(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.WriteMetadataForMultipleVersion, Constants.Custom.UserMultiDetails, ex.Message);
                                                    }
                                                }
                                            // An ID missing from userinfo adds an empty name plus
                                            // ';'. TrimEnd removes only trailing separators, so a
                                            // missing ID in the middle leaves ";;".
                                            userNames = userNames.TrimEnd(new char[] { ';' });
                                            fileMetadata._FieldValue = userNames;
                                            }
                                        else
                                            fileMetadata._FieldValue = childNode.Attributes[field.InternalName].Value;
                                        }
                                    catch (Exception ex)
                                        {
                                        LogService.ActiveLogWriter.WriteError(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.WriteMetadataForMultipleVersion, Constants.Custom.UserMultiDetails, ex.Message);
                                        fileMetadata._FieldValue = childNode.Attributes[field.InternalName].Value;
                                        }
                                    }
                                else if (field.FieldTypeKind == 28 || field.FieldTypeKind == 23)
                                    {
                                    // The stored value is read as an index into field.Choices. A
                                    // non-number or 0 keeps the raw text, and an index that cannot
                                    // be read throws into the catch, which also falls back to the
                                    // raw text.
                                    int checkedChoice = 0;
                                    int.TryParse(childNode.Attributes[field.InternalName].Value, out checkedChoice);
                                    if (checkedChoice != 0)
                                        {
                                        try
                                            {
                                            if (field.Choices.Count > 0 && field.Choices[checkedChoice] != null)
                                                {
                                                var choice = field.Choices[checkedChoice];
                                                fileMetadata._FieldValue = choice;
                                                }
                                            }
                                        catch (Exception ex)
                                            {
                                            LogService.ActiveLogWriter.WriteError(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.WriteMetadataForMultipleVersion, Constants.Custom.UserInfo, Constants.Custom.FieldInfo, ex.Message);
                                            fileMetadata._FieldValue = childNode.Attributes[field.InternalName].Value;
                                            }
                                        }
                                    else
                                        fileMetadata._FieldValue = childNode.Attributes[field.InternalName].Value;

                                    }
                                else if (field.FieldType == Constants.FieldType.MultiChoice && field.FieldTypeKind == 0)
                                    {
                                    // Example: "a;#b|c" contains ";#", so it is split on '|' and
                                    // "a;#b" is kept. A value without ";#", or whose first piece
                                    // is empty, is stored unchanged.
                                    string checkedMultiChoice = string.Empty;
                                    string availableMultiChoice = childNode.Attributes[field.InternalName].Value;
                                    if (availableMultiChoice.Contains(";#"))
                                        {
                                        string[] listofMultichoiceValues = availableMultiChoice.Split('|');

                                        if (listofMultichoiceValues.Count() > 0)
                                            {
                                            checkedMultiChoice = listofMultichoiceValues[0];
                                            }
                                        }
                                    if (string.IsNullOrEmpty(checkedMultiChoice))
                                        {
                                        checkedMultiChoice = availableMultiChoice;
                                        }
                                    fileMetadata._FieldValue = checkedMultiChoice;
                                    }

                                else if (field.FieldType == Constants.FieldType.Currency && field.FieldTypeKind == 10)
                                    {
                                    // The symbol comes from the field's own currency locale, not
                                    // the web's; a culture whose symbol is "$" turns "12.5" into
                                    // "$12.5". CurrencyLocaleId 0 leaves the number bare. A locale
                                    // ID that cannot create a culture throws into the method's
                                    // catch, and the entry is not added.
                                    string currencyValueWithSeparator = string.Empty;
                                    string currencySeparator = string.Empty;
                                    string cost = childNode.Attributes[field.InternalName].Value;
                                    if (field.CurrencyLocaleId != 0)
                                        {
                                        currencySeparator = new CultureInfo(field.CurrencyLocaleId).NumberFormat.CurrencySymbol;
                                        }

                                    if (!string.IsNullOrEmpty(currencySeparator))
                                        {
                                        currencyValueWithSeparator = currencySeparator + cost;
                                        }
                                    else
                                        {
                                        currencyValueWithSeparator = cost;
                                        }
                                    fileMetadata._FieldValue = currencyValueWithSeparator;
                                    }
                                else
                                    fileMetadata._FieldValue = childNode.Attributes[field.InternalName].Value;
                                }

                            }
                        else
                            {
                            // No value for this version. Returning index - 1 lets the caller's
                            // increment keep the same history child for the next version node.
                            index = index - 1;
                            }

                        }
                    }

                metadataCollection.MetadataCollection.Add(fileMetadata);

                }
            catch (Exception ex)
                {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.WriteMetadataForMultipleVersion, ex.Message);
                }
            return index;

            }

        /// <summary>
        /// Copies the values the latest-version row needs, including both writers, into a new
        /// EnumerateFileInfo and derives two local paths from the file's subfolder. The copy's path
        /// is the file inside a folder suffixed with "_" and the version. Its metaDataFilePath is
        /// the file inside the plain mirrored folder. The copy then goes to
        /// DownloadLatestVersionMetadata.
        /// </summary>
        private async Task DownloadLatestDocumentMetadata(EnumerateFileInfo fileinfo, long listItemSize, int itemversionCount)
            {
            EnumerateFileInfo current = new EnumerateFileInfo();
            current.URL = fileinfo.URL;
            current.ListName = fileinfo.ListName;
            current.ListID = fileinfo.ListID;
            current.WebId = fileinfo.WebId;
            current.serverRelativeURL = fileinfo.serverRelativeURL;
            current.Name = fileinfo.Name;
            current.Version = fileinfo.Version;
            // VersionLabel is set from Version, the UI version that EnumerateFiles read.
            current.VersionLabel = fileinfo.Version;

            current.ListServerRelativeUrl = fileinfo.ListServerRelativeUrl;
            current.size = listItemSize;
            current.fields = fileinfo.fields;
            current.originalMetadataPath = fileinfo.originalMetadataPath;

            current.Splititemid = fileinfo.Splititemid;
            current.xlsxFileWriter = fileinfo.xlsxFileWriter;
            current.csvFileWriter = fileinfo.csvFileWriter;
            current.TimeCreated = fileinfo.TimeCreated;
            current.TimeLastModified = fileinfo.TimeLastModified;

            // Example with path "C:\out", list "/s/Docs" and version "3": FileRef
            // "/s/Docs/A/f.docx" gives "C:\out\A_3\f.docx" as path and "C:\out\A\f.docx" as
            // metaDataFilePath. A file at the list root gives "C:\out_3\f.docx" and
            // "C:\out\f.docx".
            string currentLocation = fileinfo.serverRelativeURL.Replace(fileinfo.ListServerRelativeUrl, "").Trim(new char[] { '/' });
            string currentfilepath = "";
            if (currentLocation != "" && currentLocation.Contains("/"))
                {
                currentfilepath = currentLocation.Substring(0, currentLocation.LastIndexOf("/"));
                }

            current.versionCount = itemversionCount;

            string metaDataFilePath = "";

            try
                {
                string folderpath = "";
                if (currentfilepath != "")
                    {
                    //create folder - latest version
                    folderpath = fileinfo.path + @"\" + currentfilepath + "_" + fileinfo.Version;
                    //create folder - main location
                    string metaDataFolderPath = fileinfo.path + @"\" + currentfilepath;
                    // Directories are created only with SupportLongPath; otherwise this method
                    // does not touch the disk.
                    if (_settings.SupportLongPath)
                        Native.Directory.CreateDirectory(folderpath);


                    //create file - latest version
                    metaDataFilePath = folderpath + @"\" + fileinfo.Name;

                    //path for metadata inserting
                    current.metaDataFilePath = metaDataFolderPath + @"\" + fileinfo.Name;

                    }
                else
                    {
                    //create folder - latest version                
                    string folderlocation = fileinfo.path + "_" + fileinfo.Version;



                    //create folder - main location
                    string metaDataFolderPath = fileinfo.path;
                    if (_settings.SupportLongPath)
                        Native.Directory.CreateDirectory(folderlocation);


                    metaDataFilePath = folderlocation + @"\" + fileinfo.Name;
                    //path for metadata inserting
                    current.metaDataFilePath = metaDataFolderPath + @"\" + fileinfo.Name;
                    }

                }
            catch (Exception ex)
                {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.EnumerateFoldersAndFiles, Constants.Custom.RetrievedSize, ex.Message, ex.StackTrace);
                }

            current.path = metaDataFilePath;
            

                {
                // Checked after the paths are built, so a cancelled run queues no row for this
                // file.
                CancellationToken cancellationToken = _cts.Token;
                if (cancellationToken.IsCancellationRequested)
                    return;

                await DownloadLatestVersionMetadata(current);
                }

            fileinfo.isLatestVersionDownloaded = true;

            

            }


        /// <summary>
        /// Queues the row for one folder. It creates the export root when SupportLongPath is set
        /// and uses the folder's absolute URL, built from SiteURL and its server-relative URL, as
        /// SourcePath. It then fetches the item document and passes it to
        /// EnumerateMetadataForLatestVersion. Failures are logged per folder.
        /// </summary>
        public async Task CreateFolderItemWithStatusUpdate(string serverRelativeUrl, EnumerateFileInfo itemInfo)
            {
            try
                {
                string currentLocation = serverRelativeUrl.Replace(itemInfo.ListServerRelativeUrl, "").Trim(new char[] { '/' }).Replace("/", @"\");

                if (_settings.SupportLongPath)
                    Native.Directory.CreateDirectory(itemInfo.path);

                string folderpath = (itemInfo.path + @"\" + currentLocation).Trim();

                string path = new Uri(new Uri(itemInfo.SiteURL), serverRelativeUrl).AbsoluteUri;

                var doc = await fetchMetadata(itemInfo);
                itemInfo.SourcePath = path;
                await EnumerateMetadataForLatestVersion(itemInfo, doc);

                }
            catch (Exception ex)
                {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.CreateFolderItemWithStatusUpdate, ex.Message);
                }
            }



        /// <summary>
        /// Copies one version's values from the shared fileinfo into a new EnumerateFileInfo named
        /// after the last segment of the version URL. When versions were found, it gives the copy a
        /// local path in a folder suffixed with the version label. DownloadFile records its
        /// Location, and those entries are appended to fileinfo.
        /// </summary>
        private async Task DownloadSingleVersion(EnumerateFileInfo fileinfo, VersionType fileType, long filesizeforallversions)
            {



            // Example: ".../A/f.docx" gives "f.docx". A urlProperty without '/' is used whole,
            // because LastIndexOf returns -1.
            string versionsurl = fileinfo.urlProperty.Substring(fileinfo.urlProperty.LastIndexOf('/') + 1);


            EnumerateFileInfo versioninfo = new EnumerateFileInfo();
            versioninfo.Name = versionsurl;
            versioninfo.URL = fileinfo.URL;
            versioninfo.ListName = fileinfo.ListName;
            versioninfo.Splititemid = fileinfo.Splititemid;
            versioninfo.urlProperty = fileinfo.urlProperty;
            versioninfo.VersionHistory = fileinfo.VersionHistory;
            versioninfo.VersionLabel = fileinfo.VersionLabel;
            versioninfo.ListID = fileinfo.ListID;
            versioninfo.WebId = fileinfo.WebId;
            versioninfo.ListServerRelativeUrl = fileinfo.ListServerRelativeUrl;
            versioninfo.size = filesizeforallversions;
            versioninfo.serverRelativeURL = fileinfo.serverRelativeURL;
            versioninfo.LatestFileVersionLabel = fileinfo.LatestFileVersionLabel;
            versioninfo.xlsxFileWriter = fileinfo.xlsxFileWriter;
            versioninfo.csvFileWriter = fileinfo.csvFileWriter;
            versioninfo.TimeCreated = fileinfo.TimeCreated;
            versioninfo.TimeLastModified = fileinfo.TimeLastModified;



            if (fileType == VersionType.Allversions)
                {
                string currentLocation = fileinfo.serverRelativeURL.Replace(fileinfo.ListServerRelativeUrl, "").Trim(new char[] { '/' });
                string currentfilepath = "";
                if (currentLocation != "" && currentLocation.Contains("/"))
                    {
                    currentfilepath = currentLocation.Substring(0, currentLocation.LastIndexOf("/"));
                    }


                string folderpath = "";
                string filepath = "";
                // Example with path "C:\out", list "/s/Docs" and label "2.0": FileRef
                // "/s/Docs/A/f.docx" gives folder "C:\out\A_2.0", and a root file gives
                // "C:\out_2.0".
                if (currentfilepath != "")
                    {
                    //create folder - version
                    folderpath = fileinfo.path + @"\" + currentfilepath + "_" + fileinfo.VersionLabel;
                    }
                else
                    {
                    folderpath = fileinfo.path + "_" + fileinfo.VersionLabel;
                    }
                if (_settings.SupportLongPath)
                    Native.Directory.CreateDirectory(folderpath);


                //create file - version
                filepath = folderpath + @"\" + versioninfo.Name;

                versioninfo.path = filepath;
                }

            bool isVersionContentNeedToBeDownloaded = false;
            // versioninfo.path is null when fileType is LatestVersion. File.Exists returns false
            // for null, so the flag is then true.
            if (!System.IO.File.Exists(versioninfo.path))
                {
                isVersionContentNeedToBeDownloaded = true;
                }
            else
                {
                isVersionContentNeedToBeDownloaded = false;
                }

            await DownloadFile(versioninfo,
                               isVersionContentNeedToBeDownloaded);
            // This is how each version's Location entry, tagged with its VersionLabel, reaches
            // EnumerateMetadataForAllVersions.
            fileinfo.MetadataFileVersionCollection.AddRange(versioninfo.MetadataFileVersionCollection);
            }


        /// <summary>
        /// Records the Location entry for one version: the site's scheme and host plus the
        /// version's server-relative urlProperty. Unless ExportAbsolute is set, it is cut to the
        /// parent folder, and it is tagged with the version label. The entry is added only when
        /// every earlier step succeeds; errors are logged.
        /// </summary>
        private async Task DownloadFile(EnumerateFileInfo info,
                                        bool IsVersionContentNeedToBeDownloaded
                                        )
            {


            string absoluteUrl = string.Empty;
            try
                {
                CancellationToken cancellationToken = _cts.Token;
                if (cancellationToken.IsCancellationRequested)
                    return;

                Guid guid = Guid.NewGuid();
                _guid = guid.ToString();
                info.guid = _guid;

                EnumerateFileInfo fileinformation = new EnumerateFileInfo();
                fileinformation.URL = info.URL;
                fileinformation.ListName = info.ListName;
                fileinformation.Splititemid = info.Splititemid;
                fileinformation.guid = _guid;
                fileinformation.ListID = info.ListID;
                fileinformation.path = info.path;
                // urlProperty is server-relative, so it follows the site URL's scheme and host.
                absoluteUrl = new Uri(info.URL).GetLeftPart(UriPartial.Authority) + info.urlProperty;
                // Example: a urlProperty ending in "/Docs/A/f.docx" becomes ".../Docs/A" once the
                // host is prefixed.
                if (!_settings.ExportFile.ExportAbsolute)
                    absoluteUrl = absoluteUrl.Substring(0, absoluteUrl.LastIndexOf(@"/"));

                FileMetadata fileMetadata = new FileMetadata();
                fileMetadata._UIVersionLabel = info.VersionLabel;
                fileMetadata._FieldName = Constants.Field.Location;
                fileMetadata._FieldValue = absoluteUrl;
                info.MetadataFileVersionCollection.Add(fileMetadata);
                fileinformation.SiteURL = absoluteUrl;
                }
            catch (Exception ex)
                {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.DownloadFile, ex.Message);
                }
            }


        /// <summary>
        /// Parses with the given locale's culture, then with the current culture. Values without an
        /// offset are treated as UTC, and results are returned as UTC. It returns true even when
        /// both parses fail, with result DateTime.MinValue. It returns false only when the locale
        /// ID cannot create a culture, which is when callers fall back to DateTime.Parse.
        /// </summary>
        private bool TryParse(string value, int localeId, out DateTime result)
            {
            try
                {
                CultureInfo culture = new CultureInfo(localeId, false);
                if (!DateTime.TryParse(value, culture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result))
                    {
                    DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result);
                    }
                return true;
                }
            catch (Exception ex)
                {
                result = DateTime.MinValue;
                LogService.ActiveLogWriter.WriteError(Guid.Empty, TraceCategories.Custom.General, "TryParse", ex.Message, ex.StackTrace);
                return false;
                }
            }


        /// <summary>
        /// Yields every second element starting at index 0, because both the loop body and the
        /// header add one to i. For example, "1", "#Name1", "#2", "#Name2" yields "1" and "#2".
        /// Count() and ElementAt run at each step, which is cheap for the arrays SplitRawValue
        /// returns.
        /// </summary>
        static IEnumerable<T> GetUserIdFromCollection<T>(IEnumerable<T> collection)
            {
            for (int i = 0; i < collection.Count(); i = i + 1)
                {
                var current = collection.ElementAt(i);
                yield return current;
                i = i + 1;
                }
            }

        /// <summary>
        /// Reads one page of list items from listInfo.URL and queues each item as a folder or file
        /// EnumerateFileInfo into the enumeration stage. It then follows the page's next link by
        /// recursing with listInfo.URL replaced. Each queued item copies the list-level paths,
        /// fields, writers and time stamps from listInfo. Errors are logged.
        /// </summary>
        internal async Task RetrieveFileWithVersions(EnumerateFileInfo listInfo)
            {
            try
                {

                if (listInfo.URL.Contains("VirtualDiskTest") && listInfo.ListName.Contains("VirtualDiskTest"))
                    {
                    listInfo.URL = listInfo.URL.Replace("VirtualDiskTest", "VirtualDiskTest1");
                    listInfo.ListName = listInfo.ListName.Replace("VirtualDiskTest", "VirtualDiskTest1");
                    }
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.RetrieveFileWithVersions, Constants.Custom.URL, listInfo.URL);
                XPathDocument document = await SPOnlineClaimsContext.CurrentContext.GetDocumentAsyncWithRetry(listInfo.URL, token);
                if (document != null)
                    {

                    XPathNavigator navigator = document.CreateNavigator();
                    // first element load only 100 records if exists - skip token url
                    XPathNavigator link = navigator.SelectSingleNode("//link[@rel='next']", SPOnlineClaimsContext.DefaultNamespaces);

                    // iterate thr all entries
                    XPathNodeIterator iterator = navigator.Select("//entry", SPOnlineClaimsContext.DefaultNamespaces);

                    string folderName = "";

                    string _fsobjectType = "";
                    foreach (XPathNavigator entry in iterator)
                        {
                        try
                            {
                            CancellationToken cancellationToken = _cts.Token;
                            if (cancellationToken.IsCancellationRequested)
                                return;

                            // FileSystemObjectType "1" marks a folder below; any other value is
                            // queued as a file or list item.
                            _fsobjectType = entry.SelectSingleNode("content/m:properties/d:FileSystemObjectType", SPOnlineClaimsContext.DefaultNamespaces).Value;

                            _itemid = entry.SelectSingleNode("content/m:properties/d:ID", SPOnlineClaimsContext.DefaultNamespaces).Value;

                            // In search mode, only IDs listed in ListItemIds are queued, and the
                            // rest are skipped before any other property is read.
                            if (listInfo.IsSearch)
                                {
                                if (!listInfo.ListItemIds.Contains(_itemid))
                                    continue;
                                }
                            if (entry.SelectSingleNode("content/m:properties/d:FileLeafRef", SPOnlineClaimsContext.DefaultNamespaces) != null)
                                folderName = entry.SelectSingleNode("content/m:properties/d:FileLeafRef", SPOnlineClaimsContext.DefaultNamespaces).Value;
                            if (entry.SelectSingleNode("content/m:properties/d:Modified", SPOnlineClaimsContext.DefaultNamespaces) != null)
                                {
                                string modified = entry.SelectSingleNode("content/m:properties/d:Modified", SPOnlineClaimsContext.DefaultNamespaces).Value;
                                // Modified and Created are stored on listInfo and copied into
                                // later queued items, so an entry lacking them inherits the
                                // previous entry's values.
                                listInfo.TimeLastModified = modified;
                                }
                            if (entry.SelectSingleNode("content/m:properties/d:Created", SPOnlineClaimsContext.DefaultNamespaces) != null)
                                {
                                string created = entry.SelectSingleNode("content/m:properties/d:Created", SPOnlineClaimsContext.DefaultNamespaces).Value;
                                listInfo.TimeCreated = created;
                                }
                            }
                        catch (Exception ex)
                            {
                            LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.RetrieveFileWithVersions, ex.Message, ex.StackTrace);
                            }

                        if (_fsobjectType == "1")
                            {
                            EnumerateFileInfo folderinfo = new EnumerateFileInfo();
                            folderinfo.SiteURL = listInfo.SiteURL;
                            // Folders get the site URL in both SiteURL and URL, and DownloadFolder
                            // builds its request from SiteURL.
                            folderinfo.URL = listInfo.SiteURL;
                            folderinfo.ListName = listInfo.ListName;
                            folderinfo.Name = folderName;
                            folderinfo.Splititemid = _itemid;
                            folderinfo.ListID = listInfo.ListID;
                            folderinfo.WebId = listInfo.WebId;
                            folderinfo.path = listInfo.path;
                            folderinfo.ListServerRelativeUrl = listInfo.ListServerRelativeUrl;
                            folderinfo.originalMetadataPath = listInfo.originalMetadataPath;
                            folderinfo.fields = listInfo.fields;
                            folderinfo.TimeCreated = listInfo.TimeCreated;
                            folderinfo.TimeLastModified = listInfo.TimeLastModified;
                            folderinfo.xlsxFileWriter = listInfo.xlsxFileWriter;
                            folderinfo.csvFileWriter = listInfo.csvFileWriter;

                            folderinfo.IsFolder = true;
                            LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.RetrieveFileWithVersions, Constants.Custom.QueuedItem, _itemid);
                            // SendAsync waits while the bounded buffer is full, so paging pauses
                            // until the action block catches up.
                            await _ListItemEnumerationBufferBlock.SendAsync(folderinfo).ConfigureAwait(false);
                            }
                        else
                            {
                            EnumerateFileInfo fileinfo = new EnumerateFileInfo();
                            fileinfo.URL = listInfo.SiteURL;
                            fileinfo.ListName = listInfo.ListName;
                            fileinfo.Name = folderName;
                            fileinfo.Splititemid = _itemid;
                            fileinfo.ListID = listInfo.ListID;
                            fileinfo.WebId = listInfo.WebId;
                            fileinfo.path = listInfo.path;
                            fileinfo.ListServerRelativeUrl = listInfo.ListServerRelativeUrl;
                            fileinfo.originalMetadataPath = listInfo.originalMetadataPath;
                            fileinfo.fields = listInfo.fields;

                            fileinfo.TimeCreated = listInfo.TimeCreated;
                            fileinfo.TimeLastModified = listInfo.TimeLastModified;
                            fileinfo.xlsxFileWriter = listInfo.xlsxFileWriter;
                            fileinfo.csvFileWriter = listInfo.csvFileWriter;

                            fileinfo.IsFolder = false;
                            LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.RetrieveFileWithVersions, Constants.Custom.QueuedItem, _itemid);
                            await _ListItemEnumerationBufferBlock.SendAsync(fileinfo).ConfigureAwait(false);
                            }
                        }

                    // An empty URL marks the last page. The recursion depth equals the number of
                    // pages.
                    listInfo.URL = link != null ? link.GetAttribute("href", SPOnlineClaimsContext.DefaultNamespaces.DefaultNamespace) : "";
                    if (listInfo.URL != "")
                        {
                        CancellationToken cancellationToken = _cts.Token;
                        if (cancellationToken.IsCancellationRequested)
                            return;
                        LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.RetrieveFileWithVersions, Constants.Custom.RetrievedNextURL);
                        await RetrieveFileWithVersions(listInfo);
                        }

                    // Set on the way back from each page, after all following pages have been
                    // queued.
                    listInfo.CanListDeleteorReadOnly = true;
                    }
                }
            catch (Exception ex)
                {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.RetrieveFileWithVersions, ex.Message, ex.StackTrace);

                }
            }



        /// <summary>
        /// Rebuilds userinfo from the web's site users, requesting only Title and Id. It follows
        /// next-page links and stops when the returned href is blank. Any failure is logged and
        /// leaves userinfo holding the users read so far.
        /// </summary>
        internal async Task LoadUsersAndGroupAsync()
            {
            try
                {
                userinfo = new Dictionary<string, int>();
                string userInfoUrl = SPOnlineClaimsContext.CurrentContext.Web.ServerRelativeUrl.TrimEnd(new char[] { '/' }) + "/_api/web/siteusers?$select=Title,Id";
                while (true)
                    {
                    XPathDocument queryDocument = await SPOnlineClaimsContext.CurrentContext.GetDocumentAsyncWithRetry(userInfoUrl, default(CancellationToken));
                    XPathNavigator navigator = queryDocument.CreateNavigator();
                    // LoadPrincipals catches its own errors, so one bad page does not stop paging.
                    LoadPrincipals(queryDocument);
                    userInfoUrl = navigator.SelectSingleNode("//link[@rel='next']", SPOnlineClaimsContext.DefaultNamespaces).GetAttribute("href", SPOnlineClaimsContext.DefaultNamespaces.DefaultNamespace);

                    if (string.IsNullOrWhiteSpace(userInfoUrl))
                        break;

                    }

                }
            catch (Exception ex)
                {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.LoadUsersAndGroupAsync, ex.Message);
                }
            }
        private void LoadPrincipals(XPathDocument document)
            {
            try
                {
                XPathNavigator navigator = document.CreateNavigator();
                XPathNodeIterator iterator = navigator.Select("//entry", SPOnlineClaimsContext.DefaultNamespaces);
                foreach (XPathNavigator properties in iterator)
                    {
                    AddPrincipal(properties);
                    }
                }
            catch (Exception ex)
                {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.AddPrincipal, ex.Message);
                }
            }
        /// <summary>
        /// Adds one Title-to-Id pair. A missing Title or Id node, or a non-numeric Id, throws, and
        /// only that user is skipped. The Where scan makes each add linear in the number of users
        /// already loaded.
        /// </summary>
        private void AddPrincipal(XPathNavigator properties)
            {
            try
                {

                string _siteUserInfoTitle = properties.SelectSingleNode("content/m:properties/d:Title", SPOnlineClaimsContext.DefaultNamespaces).Value;

                int UserId = int.Parse(properties.SelectSingleNode("content/m:properties/d:Id", SPOnlineClaimsContext.DefaultNamespaces).Value);

                if (userinfo.Where(m => m.Key == _siteUserInfoTitle).Count() == 0)
                    userinfo.Add(_siteUserInfoTitle, UserId);
                }
            catch (Exception ex)
                {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, TraceCategories.Custom.General, Constants.Custom.AddPrincipal, ex.Message);
                }
            }
        /// <summary>
        /// Starts the export for one list. It creates the metadata file at
        /// MetadatafilePath/FileName plus the file-type extension, builds its writer and writes the
        /// header row. The writer is stored on info so every queued item inherits it. It then loads
        /// site users and pages through the list, returning once every item is queued, not
        /// processed; Completion waits for the rest.
        /// </summary>
        internal async Task ExportMetadata(EnumerateFileInfo info)
            {

            if (_settings.MetadataFile.FileType == FileTypeOption.XLSX)
                {
                this._xlsxMetadataExtractor = new XlsxMetadataExtractor();



                string filepath;
                filepath = Path.Combine(this._settings.ExportFile.MetadatafilePath, this._settings.MetadataFile.FileName);

                // The FileTypeOption value is concatenated after Constants.General.Dot, so the
                // extension text is the enum value's name.
                this._xlsxMetadataExtractor._fileName = filepath + Constants.General.Dot + this._settings.MetadataFile.FileType;

                this._xlsxMetadataExtractor.CreateDocument();



                _xlsxFileWriter = new XlsxFileWriter(info.ListName,
                                                     this._xlsxMetadataExtractor,
                                                     info.fields, info.DisplayFields
                                                    );
                //metadata excel sheet
                _xlsxFileWriter.CreateNewWorkSheetPartForLibrary();
                _xlsxFileWriter.WriteColumnsInSheet();

                info.xlsxFileWriter = _xlsxFileWriter;
                }
            else
                {
                _csvMetadataExtractor = new CsvMetadataExtractor();



                string filepath;
                filepath = Path.Combine(this._settings.ExportFile.MetadatafilePath, this._settings.MetadataFile.FileName);

                this._csvMetadataExtractor._fileName = filepath + Constants.General.Dot + this._settings.MetadataFile.FileType;




                _csvFileWriter = new CsvFileWriter(info.ListName,
                                                   _csvMetadataExtractor,
                                                   info.fields, info.DisplayFields,
                                                   _csvMetadataExtractor._fileName
                                                      );
                _csvFileWriter.CreateDocument(_csvMetadataExtractor._fileName, info.fields, info.DisplayFields);
                _csvFileWriter.WriteColumnsInSheet();

                info.csvFileWriter = _csvFileWriter;



                }

            // Users must be loaded before items are queued, because per-version user fields are
            // resolved from userinfo while the enumeration stage runs.
            await LoadUsersAndGroupAsync();

            await RetrieveFileWithVersions(info);


            }

        /// <summary>
        /// Shuts the pipeline down in order. It completes the enumeration buffer and waits for it
        /// and its action block, so no handler can still send rows. It then completes the write
        /// stage and waits for the last row to be written, and finally closes the writers. If a
        /// block faulted, the awaited WhenAll throws and the writers are left for Dispose.
        /// </summary>
        internal async Task Completion()
            {

            if (_ListItemEnumerationBufferBlock != null)
                {
                this._ListItemEnumerationBufferBlock.Complete();
                await Task.WhenAll(new Task[] { _ListItemEnumerationBufferBlock.Completion, _ListItemEnumerationActionBlock.Completion }).ConfigureAwait(false);
                }

            if (_writeMetadataIntoExcelBufferBlock != null)
                {
                this._writeMetadataIntoExcelBufferBlock.Complete();
                await Task.WhenAll(new Task[] { _writeMetadataIntoExcelBufferBlock.Completion, _writeMetadataIntoExcelActionBlock.Completion }).ConfigureAwait(false);
                }

            if (_xlsxFileWriter != null)
                {
                _xlsxFileWriter.CloseWriter();
                }

            if (_csvFileWriter != null)
                {
                _csvFileWriter.CloseWriter();
                }
            }

        }
    }
