/*
 * Runs one saved metadata job against SharePoint lists and reports its progress to a UI sink. The
 * constructor stores the task folder, action name, user and authentication mode. RunJob then loads
 * the task's item XML and settings XML, picks a branch by action name, and walks the list or item
 * nodes in document order, awaiting one helper per node. Every helper first calls
 * ConnectToSPOSite(url), which replaces the shared context field, and then edits list properties,
 * writes item metadata, exports through the collator, or applies spreadsheet rows, with
 * GetCompiledValue turning raw text into the form each field type takes. The shared counters
 * currentlistCount and totallistCount feed the progress text that helpers post through the WPF
 * dispatcher to IJobRunnerUpdate; when an action matched and its branch finished, RunJob removes
 * the job, and in every case it then asks the dispatcher to close the window.
 */
using Common;
using Common.Constant;
using static Common.FileReader;
using ListMetadataCollator;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using System.Xml.XPath;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.SharePoint.Core;
using Pelvera.Windows.Application.Text;
using Pelvera.Windows.Logging;
using Pelvera.Windows.Profile_Manager;
using Messages = DMMJobRunner.Resources.Messages;

namespace Core.Exporting
{
    ///<Summary>
    ///Run Job
    ///<Summary>
    public class JobRunner
    {
        #region public Variables And Method

        /// <summary>
        /// Receives progress and completion messages. Calls from this class go through delegates
        /// queued on Application.Current.Dispatcher, and the same object is handed to the collator
        /// for exports.
        /// </summary>
        private IJobRunnerUpdate _IJobRunnerUpdate;
        private string _siteurl;
        private string _taskName;
        private string _actionName;
        private string _userName;
        /// <summary>
        /// Authentication mode as an integer. The value 3 is handled on its own: the constructor
        /// reads no stored credential for it, and ConnectToSPOSite fetches cookies for it. Other
        /// values are compared against SPAuthenticationMode.MsOnline.
        /// </summary>
        private int _authentication;
        /// <summary>
        /// Credential read from the profile store for _userName; it stays null when _authentication
        /// is 3. The MsOnline path in ConnectToSPOSite casts it to NetworkCredential for the user
        /// name and password.
        /// </summary>
        private ICredentials _iCreds;
        /// <summary>
        /// Cookies from the latest successful sign-in. Nothing in this class sets it back to null,
        /// so once filled, later ConnectToSPOSite(url) calls keep taking the cookie path, even if a
        /// later sign-in throws.
        /// </summary>
        private CookieContainer cookieContainer;
        /// <summary>
        /// Total for the current progress phase; it is passed as the second format argument of
        /// Messages.LoadListsProgress and replaced when RunJob starts a new phase.
        /// </summary>
        private int totallistCount;
        /// <summary>
        /// Shared client context, replaced on every ConnectToSPOSite(url) call and set to null when
        /// that call fails. Helpers read it right after connecting, so calls must stay sequential,
        /// as RunJob's awaited loops keep them.
        /// </summary>
        private SPOnlineClaimsContext context;
        private List<string> Errorlist = new List<string>();
        /// <summary>
        /// 1-based position within the current phase. RunJob raises it only after a helper's await
        /// returns, so the report a helper sends for list k reads k; with three list nodes the
        /// reports read 1, 2 and 3.
        /// </summary>
        private int currentlistCount = 1;
        /// <summary>
        /// The same source is passed to every StartExport call of this job.
        /// </summary>
        private CancellationTokenSource _cancelTokenSource = new CancellationTokenSource();
        /// <summary>
        /// One collator instance serves every export call made by this runner.
        /// </summary>
        private Collator collator = new Collator();

        /// <summary>
        /// update critical error during task execution.
        /// </summary>
        private string ErrorMessage = String.Empty;

        ///<Summary>
        /// Create object of Job runner 
        ///<Summary>
        public JobRunner(IJobRunnerUpdate runnerUpdate, string taskName, string actionName, string userName, int authentication, string siteURL)
        {
            // Everything sits in one try: if GetNetworkCredential throws, the Errorlist entries
            // and the Application setup below are skipped and the exception is only logged,
            // leaving the runner with the fields already assigned.
            try
            {
                _IJobRunnerUpdate = runnerUpdate;
                _taskName = taskName;
                _actionName = actionName;
                _userName = userName;
                _authentication = authentication;
                _siteurl = siteURL;
                // For mode 3 no stored credential is loaded; the cookie path in ConnectToSPOSite
                // gets what it needs without one.
                if (authentication != 3)
                {
                    _iCreds = ProfileManagerBase.GetNetworkCredential(userName);
                }
                Errorlist.AddRange(new string[] { OUpdateProperties.RestStatus, OUpdateProperties.XPath, OUpdateProperties.WriteProperties });
                // Later progress reports are queued through Application.Current.Dispatcher, so an
                // Application is created when none exists; OnExplicitShutdown keeps WPF from
                // shutting it down when its last window closes.
                if (Application.Current == null)
                {
                    Application application = new Application();
                    application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, LogMessage.MessageSectionError, MethodInfo.GetCurrentMethod(), ex.Message);
            }
        }

        /// <summary>
        /// Run Job
        /// </summary>
        public async void RunJob(MainWindow window)
        {
            // Declared async void, so the caller gets control back at the first await and cannot
            // await completion or observe exceptions; everything is caught and logged inside. The
            // branches compare _actionName with ==, which is ordinal and case-sensitive, so an
            // unknown action runs no branch and only the window close step happens.
            try
            {
                // Both XML files sit in the folder named by the task. A missing file leaves an
                // empty XmlDocument, whose SelectNodes returns an empty list, so no nodes are
                // processed; settingsNode is then null, and a helper that reads its attributes
                // throws inside its own try and only logs.
                string itemsPath = Path.Combine(_taskName, Parameter.EditProperties);
                string settingsPath = Path.Combine(_taskName, Parameter.TaskSettings);
                XmlDocument itemsXml = new XmlDocument();
                if (File.Exists(itemsPath))
                {
                    itemsXml.Load(itemsPath);
                }
                XmlDocument settingsXml = new XmlDocument();
                if (File.Exists(settingsPath))
                {
                    settingsXml.Load(settingsPath);
                }
                XmlNode settingsNode = settingsXml.SelectSingleNode(Parameter.SettingsPath);
                if (_actionName == Parameter.editMetadataAction)
                {
                    XmlNodeList nodes = itemsXml.SelectNodes(Parameter.ListNodes);
                    totallistCount = nodes.Count;
                    // Lists are handled one at a time, each helper awaited before the next starts,
                    // which keeps the shared context and counters consistent.
                    foreach (XmlNode node in nodes)
                    {
                        // A list node lacking the URL or ListID attribute makes the indexer return
                        // null and .Value throw; that ends the whole branch in the outer catch, so
                        // the remaining nodes and the completion message are skipped, though the
                        // window is still closed.
                        string metadataListUrl = node.Attributes[OUpdateProperties.URL].Value;
                        string metadataListID = node.Attributes[OUpdateProperties.ListID].Value;
                        await EditMetadataValues(metadataListUrl, metadataListID, _taskName, settingsNode);
                        currentlistCount++;
                    }
                    // Awaiting the DispatcherOperation waits until the delegate has run on the UI
                    // thread, so the job is removed before the window close is queued.
                    await Application.Current.Dispatcher.BeginInvoke((Action)delegate
                    {
                        _IJobRunnerUpdate.RemoveCompletedJob(new SignalR
                        {
                            ActionName = Parameter.editMetadataAction,
                            TaskName = _taskName
                        });
                    });
                }
                else if (_actionName == Parameter.updateFilesMetadata)
                {
                    // Both node sets are selected before any work starts. The list phase runs only
                    // when list nodes exist, and the item phase only when item nodes exist.
                    XmlNodeList itemNodes = itemsXml.SelectNodes(Parameter.ItemNodes);
                    XmlNodeList nodes = itemsXml.SelectNodes(Parameter.ListNodes);
                    if (nodes != null && nodes.Count > 0)
                    {
                        totallistCount = nodes.Count;
                        foreach (XmlNode node in nodes)
                        {
                            string URL = node.Attributes[OUpdateProperties.URL].Value;
                            string listID = node.Attributes[OUpdateProperties.ListID].Value;
                            // Here ItemID is passed where UpdateFilesAndFoldersMetadata expects a
                            // web id. In the item node loop below, the same attribute is used as
                            // the item id.
                            string webID = node.Attributes[OUpdateProperties.ItemID].Value;
                            await UpdateFilesAndFoldersMetadata(URL, listID, webID, _taskName, settingsNode);
                            currentlistCount++;
                        }
                    }
                    // Whole-list updates (list nodes) run first, then single-item
                    // updates (item nodes). The counter is reset to 1 and the total replaced,
                    // so the progress count restarts for the second phase.
                    if (itemNodes != null && itemNodes.Count > 0)
                    {
                        currentlistCount = 1;
                        totallistCount = itemNodes.Count;
                        foreach (XmlNode node in itemNodes)
                        {
                            string URL = node.Attributes[OUpdateProperties.URL].Value;
                            string listID = node.Attributes[OUpdateProperties.ListID].Value;
                            // For item nodes the ItemID attribute is used as the item id of a
                            // single item.
                            string itemID = node.Attributes[OUpdateProperties.ItemID].Value;
                            await UpdateMetadataValue(URL, listID, itemID, _taskName, settingsNode);
                            currentlistCount++;
                        }
                    }
                    // Posted after both phases, whether or not either phase had nodes.
                    await Application.Current.Dispatcher.BeginInvoke((Action)delegate
                    {
                        _IJobRunnerUpdate.RemoveCompletedJob(new SignalR
                        {
                            ActionName = Parameter.updateFilesMetadata,
                            TaskName = _taskName,
                        });
                    });
                }
                else if (_actionName == Parameter.exportMetadataFiles)
                {
                    XmlNodeList nodes = itemsXml.SelectNodes(Parameter.ListNodes);
                    XmlNodeList itemNodes = itemsXml.SelectNodes(Parameter.ItemNodes);
                    // One total spans both loops of the export, so with two list nodes and three
                    // item nodes the total is 5.
                    totallistCount = nodes.Count + itemNodes.Count;
                    // Posted before any export starts, so the first progress text shows position 1
                    // against the full total.
                    await Application.Current.Dispatcher.BeginInvoke((Action)delegate
                    {
                        _IJobRunnerUpdate.Update(new SignalR
                        {
                            ActionName = Parameter.exportMetadataFiles,
                            TaskName = _taskName,
                            ProcessedLists = string.Format(Messages.LoadListsProgress, currentlistCount, totallistCount)
                        });
                    });
                    foreach (XmlNode node in nodes)
                    {
                        string URL = node.Attributes[OUpdateProperties.URL].Value;
                        string listID = node.Attributes[OUpdateProperties.ListID].Value;
                        // Each list is exported whole; ExportMetadata reports the current position
                        // after the collator finishes.
                        await ExportMetadata(URL, listID, _taskName, settingsNode);
                        currentlistCount++;
                    }

                    // Item nodes are grouped by their ListID, so one export runs per list with all
                    // of that list's item ids. GroupBy keeps the order in which keys first appear:
                    // items A in list X, B in list Y and C in list X give the groups [A, C] and
                    // [B].
                    List<List<XmlNode>> itemList = new List<XmlNode>(itemNodes.Cast<XmlNode>()).GroupBy(p => p.Attributes[OUpdateProperties.ListID].Value).Select(g => g.ToList()).ToList();
                    foreach (List<XmlNode> singleNode in itemList)
                    {
                        //Get the Item ids
                        List<string> itemids = new List<string>();
                        // These hold the values of the last node in the group when the inner loop
                        // ends; all nodes in a group share the ListID, and the URL passed on is
                        // the one on the group's last node.
                        string metadataListUrl = "";
                        string metadataListID = "";
                        string metadataItemIDs = "";
                        foreach (XmlNode node in singleNode)
                        {
                            metadataListUrl = node.Attributes[OUpdateProperties.URL].Value;
                            metadataListID = node.Attributes[OUpdateProperties.ListID].Value;
                            // For item nodes the ItemID attribute holds the item id, not a web id.
                            metadataItemIDs = node.Attributes[OUpdateProperties.ItemID].Value;
                            itemids.Add(metadataItemIDs);
                            // The counter rises once per item node, not once per group, before the
                            // group's export runs.
                            currentlistCount++;
                        }
                        await ExportMetadataFiles(metadataListUrl, metadataListID, _taskName, settingsNode, itemids);
                    }
                    await Application.Current.Dispatcher.BeginInvoke((Action)delegate
                    {
                        _IJobRunnerUpdate.RemoveCompletedJob(new SignalR
                        {
                            ActionName = Parameter.exportMetadataFiles,
                            TaskName = _taskName
                        });
                    });
                }
                else if (_actionName == Parameter.editMetadataORC)
                {
                    // Lists for this action are updated from spreadsheet rows; the initial report
                    // below shows position 1 before any list is handled.
                    XmlNodeList nodes = itemsXml.SelectNodes(Parameter.ListNodes);
                    totallistCount = nodes.Count;
                    await Application.Current.Dispatcher.BeginInvoke((Action)delegate
                    {
                        _IJobRunnerUpdate.Update(new SignalR
                        {
                            ActionName = Parameter.editMetadataORC,
                            TaskName = _taskName,
                            ProcessedLists = string.Format(Messages.LoadListsProgress, currentlistCount, totallistCount)
                        });
                    });
                    foreach (XmlNode node in nodes)
                    {
                        string metadataListUrl = node.Attributes[OUpdateProperties.URL].Value;
                        string metadataListID = node.Attributes[OUpdateProperties.ListID].Value;
                        // Each list node here must also carry an ItemType attribute, read under
                        // the same missing-attribute rule as the other attributes.
                        string metadataListORC = node.Attributes[OUpdateProperties.ItemType].Value;
                        await UpdateMetadataValueByORC(metadataListUrl, metadataListID, metadataListORC, _taskName, settingsNode);
                        currentlistCount++;
                    }
                    await Application.Current.Dispatcher.BeginInvoke((Action)delegate
                    {
                        _IJobRunnerUpdate.RemoveCompletedJob(new SignalR
                        {
                            ActionName = Parameter.editMetadataORC,
                            TaskName = _taskName,
                        });
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception from a branch lands here, which skips that branch's
                // RemoveCompletedJob call; the close step below still runs.
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, LogMessage.MessageSectionError, MethodInfo.GetCurrentMethod(), ex.Message);
            }
            // A separate try, so a failure in the job itself does not stop the window from being
            // closed.
            try
            {
                await Application.Current.Dispatcher.BeginInvoke((Action)delegate { window.Close(); });
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, LogMessage.MessageSectionError, MethodInfo.GetCurrentMethod(), ex.Message);
            }
        }

        #endregion public Variables And Method

        #region Private Methods

        /// <summary>
        /// Gets the authentication cookies for a site hosted in SPO
        /// </summary>
        /// <returns>flag to represent connection state</returns>
        private async Task<bool> ConnectToSPOSite()
        {
            // The caller, ConnectToSPOSite(url), ignores the returned flag and uses only the side
            // effects on cookieContainer and ErrorMessage. Cookies are requested for _siteurl, not
            // for the list URL the caller connects to.
            bool isConnected = false;
            try
            {
                // The MsOnline mode signs in with the stored user name and password and takes the
                // helper's cookie container.
                if (_authentication == (int)SPAuthenticationMode.MsOnline)
                {
                    MsOnlineClaimsHelper helper = new MsOnlineClaimsHelper(_siteurl, ((NetworkCredential)_iCreds).UserName, ((NetworkCredential)_iCreds).Password);
                    cookieContainer = helper.CookieContainer;
                }
                else if (_authentication == 3)
                {
                    // Mode 3 gets its cookies from SPOnlineClaimsContext without the stored
                    // credential. For any other mode neither branch runs and cookieContainer keeps
                    // its earlier value.
                    cookieContainer = await SPOnlineClaimsContext.GetCookiesAsync(_siteurl, true);
                }
            }
            catch (Exception siteConnectionException)
            {
                // On failure the error is logged and recorded in ErrorMessage; cookieContainer is
                // not cleared, so a container from an earlier sign-in stays in use.
                LogService.ActiveLogWriter.WriteError(Guid.Empty, LogMessage.MessageSectionError, MethodInfo.GetCurrentMethod(), siteConnectionException.Message);
                ErrorMessage = siteConnectionException.Message;
                isConnected = false;
            }
            return isConnected;
        }

        /// <summary>
        /// Connect to site
        /// </summary>
        /// <returns>flag to represent connection was success</returns>
        private async Task<bool> ConnectToSPOSite(string url)
        {
            // Refreshes cookies first, then builds a new context for the given list URL: from
            // cookies when any are held, otherwise from the stored credential. Returns true only
            // when CreateContextAsync succeeds; on failure context becomes null, so callers that
            // check both the flag and context skip their work for that list.
            bool isConnected = false;
            await ConnectToSPOSite();
            try
            {
                if (cookieContainer != null)
                {
                    context = await SPOnlineClaimsContext.CreateContextAsync(url, cookieContainer);
                    // Same Application setup as the constructor, repeated here for the cookie
                    // path.
                    if (Application.Current == null)
                    {
                        Application application = new Application();
                        application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    }
                }
                else
                {
                    context = await SPOnlineClaimsContext.CreateContextAsync(url, _iCreds);
                }
                isConnected = true;
            }
            catch (Exception siteConnectionException)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, LogMessage.MessageSectionError, MethodInfo.GetCurrentMethod(), siteConnectionException.Message);
                ErrorMessage = siteConnectionException.Message;
                context = null;
                isConnected = false;
            }
            return isConnected;
        }

        /// <summary>
        /// Updates the properties of the metadata list with the settings values
        /// </summary>
        private async Task EditMetadataValues(string metadataListCheckURL, string metadataListCheckID, string path, XmlNode settingNode)
        {
            // Connects to the list's URL and loads the list by ID; the ID text must parse as a
            // Guid, or the Guid constructor throws and this list is only logged. Any failure,
            // including in UpdateList, means no progress report for this list.
            try
            {
                bool isConnected = await ConnectToSPOSite(metadataListCheckURL);
                if (isConnected && context != null)
                {
                    SPListCache getMetadataList = await context.Web.GetListByIdAsync(new Guid(metadataListCheckID));
                    Dictionary<string, string> listProperties = new Dictionary<string, string>();
                    // Settings attributes become list properties, skipping any whose value equals
                    // Constant.NOCHANGE; for example A="x" and B set to NOCHANGE give just {A: x}.
                    // XML allows no duplicate attribute names on one element, so Add cannot meet a
                    // duplicate key.
                    foreach (XmlAttribute attrib in settingNode.Attributes)
                    {
                        if (attrib.Value != Constant.NOCHANGE)
                        {
                            listProperties.Add(attrib.Name, attrib.Value);
                        }
                    }
                    await getMetadataList.UpdateList(listProperties);
                    // The report carries the list URL and the current position, read from the
                    // shared counters before RunJob raises them.
                    await Application.Current.Dispatcher.BeginInvoke((Action)delegate { _IJobRunnerUpdate.Update(new SignalR { ActionName = Parameter.editMetadataAction, TaskName = _taskName, ProcessedLists = string.Format(Messages.LoadListsProgress, currentlistCount, totallistCount), URL = metadataListCheckURL }); });
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, LogMessage.MessageSectionError, MethodInfo.GetCurrentMethod(), ex.Message);
            }
        }

        /// <summary>
        /// Resolves a lookup value to the item id through the list data service
        /// </summary>
        protected async Task<int> ResolveLookupIdAsync(SPFieldCache field, string value)
        {
            // Returns the ID of the first lookup-list item whose lookup field equals value, or -1
            // when the lookup lives in another web or any step throws; GetCompiledValue treats -1
            // as unresolved. The list GUID is formatted with "B", the brace-enclosed form used as
            // the listdata.svc entity set name in the query below.
            try
            {
                string lookupWebId = field.LookupWebId;
                string lookupList = new Guid(field.LookupList).ToString("B");
                string lookupField = field.LookupField;
                LogService.Trace(() => LogService.ActiveLogWriter.WriteLine(Guid.Empty, Messages.DiagnosticMessageSection, MethodInfo.GetCurrentMethod(), "ResolveValueToUserField",
lookupWebId, lookupList, lookupField, value));
                // The query is sent to the field's own web, so lookups whose target web differs
                // are refused with an error log.
                if (!field.ParentList.ParentWeb.ID.Equals(new Guid(lookupWebId)))
                {
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, Messages.DiagnosticMessageSection, MethodInfo.GetCurrentMethod(),
                      string.Format(Messages.ErrorUserFieldResolveFromOtherWeb, lookupField));
                    return -1;
                }
                // The value is URI-escaped and put into an OData string literal of a $filter on
                // listdata.svc, its single quotes doubled. Only the first entry's ID is taken. For
                // example, filtering Title eq 'Alpha' returns the ID of the first item titled Alpha.
                string escapedValue = Uri.EscapeUriString(value);
                string webQuery = string.Format("{0}/_vti_bin/listdata.svc/{1}?$filter={2} eq '{3}'",
                                                         field.ParentList.ParentWeb.ServerRelativeUrl.TrimEnd('/'),
                                                         lookupList, lookupField, escapedValue.Replace("'", "''"));
                // ConfigureAwait(false) lets the rest run off the captured context; nothing after
                // this point touches the dispatcher.
                XPathDocument xmlDoc = await field.ParentList.ParentWeb.Context.GetDocumentAsync(webQuery).ConfigureAwait(false);
                XPathNavigator nav = xmlDoc.CreateNavigator();
                // The XPath picks the ID of the first entry in the Atom feed. Any exception here
                // or from the request ends in the catch blocks below and the method returns -1.
                int itemID = XPathNavigatorExtension.RequireNotNull(nav.SelectSingleNode("//a:entry/a:content/m:properties/d:ID", SPOnlineClaimsContext.DefaultNamespaces), Metadata.ID).ValueAsInt;
                LogService.Trace(() => LogService.ActiveLogWriter.WriteLine(Guid.Empty, Messages.DiagnosticMessageSection, MethodInfo.GetCurrentMethod(), "ResultValue",
lookupWebId, lookupList, lookupField, value, itemID.ToString()));
                return itemID;
            }
            catch (AggregateException ae)
            {
                // Each inner exception is logged and marked handled, so Handle rethrows nothing
                // and control falls through to the -1 return.
                ae.Handle(ex =>
                {
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, Messages.DiagnosticMessageSection, MethodInfo.GetCurrentMethod(), value, ex.Message);
                    return true;
                });
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, Messages.DiagnosticMessageSection, MethodInfo.GetCurrentMethod(), value, ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// Resolves a lookup value to the item id through the client object model
        /// </summary>
        protected async Task<int> ResolveLookupIdViaClientAsync(SPFieldCache field, string value)
        {
            // Used for versions before SharePoint 2013. The method has no await, so it runs
            // synchronously, including the blocking ExecuteQuery call. It returns the ID of the
            // first item matching the CAML query, or -1 when anything throws.
            try
            {
                string lookupWebId = field.LookupWebId;
                string lookupList = new Guid(field.LookupList).ToString("B");
                string lookupField = field.LookupField;
                LogService.Trace(() => LogService.ActiveLogWriter.WriteLine(Guid.Empty, Messages.DiagnosticMessageSection, MethodInfo.GetCurrentMethod(), "ResolveValueToUserField",
lookupWebId, lookupList, lookupField, value));
                // The value is XML-escaped, so it can sit inside the CAML Value element without
                // breaking the markup.
                string escapedValue = SecurityElement.Escape(value);

                using (var clientContext = field.ParentList.ParentWeb.Context.CreateClientContext())
                {
                    // Unlike the listdata.svc path, this one does not check the lookup's web; it
                    // queries the list by GUID through the field's own client context.
                    var list = clientContext.Web.Lists.GetById(new Guid(field.LookupList));
                    var query = new Microsoft.SharePoint.Client.CamlQuery();
                    // The comparison is made as a Text value on the lookup field, whatever that
                    // field's real type is.
                    query.ViewXml = string.Format("<View><Query><Where><Eq><FieldRef Name='{0}' /><Value Type='Text'>{1}</Value></Eq></Where></Query></View>", lookupField, escapedValue);
                    query.DatesInUtc = false;

                    var items = list.GetItems(query);
                    clientContext.Load(items);
                    clientContext.ExecuteQuery();

                    // When no item matches, FirstOrDefault gives null and the indexer throws,
                    // which the catch turns into -1. The client context is disposed when the using
                    // block ends.
                    return int.Parse(items.FirstOrDefault()[Metadata.ID].ToString());
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, Messages.DiagnosticMessageSection, MethodInfo.GetCurrentMethod(), value, ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// Get Image Content
        /// </summary>
        /// <param name="content">content to format</param>
        /// <returns>formated string</returns>
        public static string GetImageFieldContent(string content)
        {
            // Null or empty input returns an empty string. Text that already starts with "<img" in
            // any case is returned trimmed; other text is wrapped in an img tag whose src is the
            // trimmed text passed through Quoted(). If anything throws, the trimmed text is
            // returned.
            string imageContent = string.Empty;
            if (!string.IsNullOrEmpty(content))
            {

                imageContent = content.Trim();
                try
                {
                    if (!imageContent.StartsWith("<img", StringComparison.InvariantCultureIgnoreCase))
                    {
                        imageContent = "<img src="
                             + content.Trim().Quoted()
                            + "/>";
                    }

                }
                catch (Exception)
                {
                }
            }
            return imageContent;
        }

        /// <summary>
        /// Get Link Content
        /// </summary>
        /// <param name="content">content to format</param>
        /// <returns>formated string</returns>
        public static string GetLinkFieldContent(string content)
        {
            // Null or empty input returns an empty string. Text starting with "<a" and ending with
            // "</a>" is returned trimmed; anything else is wrapped in an anchor whose href is the
            // trimmed text through Quoted() and whose link text is the part after the last slash.
            // For example "a/b/report.pdf" gets the link text "report.pdf", while "a/b/" keeps the
            // whole string because it ends with a slash.
            string linkContent = string.Empty;
            if (!string.IsNullOrEmpty(content))
            {

                linkContent = content.Trim();
                try
                {
                    if ((!linkContent.StartsWith("<a", StringComparison.InvariantCultureIgnoreCase))
                         || !linkContent.EndsWith("</a>", StringComparison.InvariantCultureIgnoreCase)
                     )
                    {
                        string LinkText = content.Trim();
                        if (!LinkText.EndsWith("/") && (LinkText.LastIndexOf("/") > -1))
                        {
                            LinkText = LinkText.Substring(LinkText.LastIndexOf("/") + 1);
                        }
                        linkContent = "<a href="
                             + content.Trim().Quoted()
                            + ">" + LinkText + "</a>";
                    }

                }
                catch (Exception)
                {
                }
            }
            return linkContent;
        }

        /// <summary>
        /// Get Compiled value to push to library
        /// </summary>
        /// <param name="field">Source Field</param>
        /// <param name="value">Value to compile</param>
        /// <returns>Compiled value</returns>
        public async Task<string> GetCompiledValue(SPFieldCache field, string value, bool isDateOnlyValue = false)
        {
            // Turns the raw text value for one field into the string written to the item, choosing
            // the conversion by field.FieldType. field must not be null, since its InternalName is
            // read first; callers pass FirstOrDefault results and catch that exception per field.
            // Several cases also call methods on value and throw when it is null. Unresolved or
            // invalid input mostly yields an empty string, and the final guard turns a null result
            // into empty too.
            string internalFieldName = field.InternalName;
            string errorMessage = string.Empty;
            string resultedValue = string.Empty;
            string[] multivalues = null;
            string compiledValue = string.Empty;
            string trimmedInternalFieldName = RpcText.GetRpcInternalName(internalFieldName);
            var fieldType = field.FieldType;

            switch (fieldType)
            {
                // Taxonomy values are looked up as a term by the trimmed text. A found term gives
                // its label and GUID joined by "|" inside a CDATA section, for example label
                // Finance and GUID g give <![CDATA[Finance|g]]>; no term gives an empty string.
                // Callers write the same result to the related field with
                // Metadata.TaxonomyValueMarker removed.
                case Metadata.Taxonomy:
                case Metadata.TaxonomyMulti:
                    {
                        TaxonomyService service = new TaxonomyService(field.ParentList.ParentWeb.Context, field);
                        var term = service.GetTerm(value.Trim());
                        if (term != null)
                        {
                            string taxonomyValue = String.Format("{0}|{1}", term.TermLabel, term.TermGuid);
                            compiledValue = string.Format("<![CDATA[{0}]]>", taxonomyValue);
                        }
                        else
                        {
                            compiledValue = "";
                        }
                        break;
                    }
                // The value is lowercased and trimmed, then mapped to Constant.ONE or
                // Constant.ZERO. Text matching none of the listed constants leaves compiledValue
                // empty.
                case Metadata.Boolean:
                    value = value.ToLower().Trim();
                    switch (value)
                    {
                        case Constant.YES:
                        case Constant.ONE:
                        case Constant.TRUE:
                        case Constant.TRUEVALUE:
                            value = Constant.ONE;
                            compiledValue = value;
                            break;
                        case Constant.NO:
                        case Constant.ZERO:
                        case Constant.FALSE:
                            value = Constant.ZERO;
                            compiledValue = value;
                            break;
                    }

                    break;
                case Metadata.Number:
                case Metadata.Currency:
                case Metadata.Integer:
                    {
                        double numValue;
                        await field.ParentList.ParentWeb.TimeZone;
                        if (!string.IsNullOrEmpty(value))
                        {
                            // Trailing percent signs are cut off, and the regex empties a value
                            // that both starts and ends with a double quote, so such a value fails
                            // to parse and takes the error branch.
                            value = value.Trim().TrimEnd('%');
                            value = Regex.Replace(value, @"(^\" + '\"' + @".*\" + '\"' + "$)", "");

                            // Parsed with NumberStyles.Any and the invariant culture, so "1,234.5"
                            // reads as 1234.5. On a percentage field the number is divided by 100:
                            // "45%" becomes 45, then 0.45. Output uses the invariant culture,
                            // giving a dot as the decimal separator.
                            if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out numValue))
                            {
                                if (field.IsPercentage)
                                {
                                    numValue = numValue / 100;
                                }
                                value = numValue.ToString(CultureInfo.InvariantCulture);
                                compiledValue = value;
                            }
                            else if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out numValue))
                            {
                                value = numValue.ToString(CultureInfo.InvariantCulture);
                                compiledValue = value;
                            }
                            else
                            {
                                // Unparsable text gives an empty result and an error message
                                // naming the field and the rejected text.
                                string testValue = value;
                                value = string.Empty;
                                compiledValue = "";
                                errorMessage = Messages.ErrorColumnText1 + field.DisplayName + Messages.ErrorNumber + testValue + Messages.ErrorNumberValidate;
                            }
                        }
                        break;
                    }
                case Metadata.Text:
                    {
                        compiledValue = value;
                        break;
                    }
                case Metadata.DateTime:
                case Metadata.PublishingScheduleStartDate:
                case Metadata.PublishingScheduleEndDate:
                    // An empty value compiles to an empty string. Both format strings start empty
                    // here, so DateTime.Parse reads the value with the current culture; the result
                    // is written with Constant.DateConversionFormat followed by Constant.ZULU. A
                    // parse failure records an error and gives an empty result.
                    if (!string.IsNullOrEmpty(value))
                    {

                        string displayDateFormat = "";
                        string displayTimeFormat = "";

                        try
                        {
                            DateTime result;
                            if (displayDateFormat.Trim() == "")
                            {
                                result = DateTime.Parse(value);
                            }
                            else
                            {
                                if (string.Equals(field.Format, "DateOnly", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    if (displayTimeFormat.Trim() == "" || isDateOnlyValue)
                                    {
                                        result = DateTime.ParseExact(value, displayDateFormat.Trim(), CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        result = DateTime.ParseExact(value, displayDateFormat.Trim() + Constant.BLANKSPACE + displayTimeFormat.Trim(), CultureInfo.InvariantCulture);
                                    }
                                }
                                else
                                {
                                    result = DateTime.ParseExact(value, displayDateFormat.Trim() + Constant.BLANKSPACE + displayTimeFormat.Trim(), CultureInfo.InvariantCulture);
                                }
                            }
                            value = result.ToString(Constant.DateConversionFormat) + Constant.ZULU;
                        }
                        catch (Exception ex)
                        {
                            errorMessage = Messages.ErrorColumnText1 + field.DisplayName + Messages.ErrorDate + ex.Message + Constant.BLANKSPACE + value.Quoted();
                            value = string.Empty;
                        }
                    }
                    else
                    {
                        value = string.Empty;
                    }
                    compiledValue = value;
                    break;
                case Metadata.Choice:
                case Metadata.OutcomeChoice:
                    {
                        // A non-delimited choice is returned trimmed. If the split throws, the
                        // original text is kept unchanged.
                        if (!string.IsNullOrEmpty(value))
                        {
                            string choiceValue = value;
                            value = string.Empty;
                            try
                            {
                                // Both checks use the non-short-circuit &, so all sides are always
                                // evaluated. A delimited choice value must hold exactly one entry.
                                // More than one sets the number error and clears the value.
                                if (choiceValue.StartsWith(Constant.DELIMITTER) & choiceValue.EndsWith(Constant.DELIMITTER))
                                {
                                    string[] splValue = RpcText.SplitRpcMultiValueString(choiceValue);
                                    if (splValue != null & splValue.Length != 0)
                                    {
                                        if (splValue.Length == 1)
                                        {
                                            value = splValue[0].Trim();
                                        }
                                        else
                                        {
                                            errorMessage = Messages.ErrorColumnText1 + field.DisplayName + Messages.ErrorNumberValidate;
                                        }
                                    }
                                }
                                else
                                {
                                    value = choiceValue.Trim();
                                }
                            }
                            catch (Exception)
                            {
                                value = choiceValue;
                            }
                        }
                        compiledValue = value;
                        break;
                    }
                case Metadata.MultiChoice:
                    {
                        // Trim values and remove blank values
                        if (value != null & value != string.Empty)
                        {
                            // A delimited value has Constant.DELIMITTER replaced by
                            // Constant.UNIQUEAFFIX before SplitRpcMultiValueString; other text is
                            // split on semicolons. The entries are trimmed, blanks dropped, and
                            // each followed by the delimiter, then a leading delimiter is added.
                            // Writing D for Constant.DELIMITTER, "a; b;;c" becomes "DaDbDcD"; if
                            // every entry is blank the result is empty. A null value skips the
                            // block and ends as an empty string.
                            if (value.StartsWith(Constant.DELIMITTER) & value.EndsWith(Constant.DELIMITTER))
                            {
                                value = value.Replace(Constant.DELIMITTER, Constant.UNIQUEAFFIX);
                                multivalues = RpcText.SplitRpcMultiValueString(value);
                            }
                            else
                            {
                                multivalues = value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            }
                            value = "";
                            if (multivalues != null)
                            {
                                foreach (var singleValue in multivalues)
                                {
                                    if (!string.IsNullOrEmpty(singleValue.Trim()))
                                    {
                                        value += singleValue.Trim() + Constant.DELIMITTER;
                                    }
                                }
                            }
                            if (value != null & value != string.Empty)
                            {
                                if (!value.StartsWith(Constant.DELIMITTER))
                                {
                                    value = Constant.DELIMITTER + value;
                                }
                                if (!value.EndsWith(Constant.DELIMITTER))
                                {
                                    value += Constant.DELIMITTER;
                                }
                            }
                        }
                        compiledValue = value;
                        break;
                    }
                case Metadata.Lookup_Single:
                    {
                        // A lookup field displayed as Attachments, in any case, compiles to an
                        // empty string and nothing is resolved.
                        if (string.Compare("Attachments", field.DisplayName, true) == 0)
                        {
                            return "";
                        }
                        if (!string.IsNullOrEmpty(value.TrimEnd()))
                        {
                            string checkValue = value;
                            try
                            {
                                // The value is split by the RPC delimiter when wrapped in it, or
                                // by Constant.DELIMITTER_COLLUMNS when that separator appears
                                // after the first character; only the first entry is used, and
                                // extra entries add an error message. If the split throws,
                                // compiledValue is emptied but value keeps the original text.
                                if (checkValue.StartsWith(Constant.DELIMITTER) && checkValue.EndsWith(Constant.DELIMITTER))
                                {
                                    multivalues = RpcText.SplitRpcMultiValueString(checkValue);
                                }
                                else if (value.IndexOf(Constant.DELIMITTER_COLLUMNS) > 0)
                                {
                                    multivalues = value.Split(new string[] { Constant.DELIMITTER_COLLUMNS }, StringSplitOptions.RemoveEmptyEntries);
                                }
                                else
                                {
                                    multivalues = new string[] { checkValue };
                                }
                                if (multivalues != null && multivalues.Length != 0)
                                {
                                    value = multivalues[0];
                                    if (multivalues.Length > 1)
                                    {
                                        errorMessage = Messages.ErrorColumnText1 + field.DisplayName + Messages.ErrorLookUpMultiFound + Environment.NewLine;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                compiledValue = string.Empty;
                            }
                        }
                        if (!string.IsNullOrEmpty(value.TrimEnd()))
                        {
                            int val = -1;
                            value = value.TrimStart();
                            // SharePoint 2013 and later resolve through listdata.svc; older
                            // versions use the CAML client query. A -1 result empties the value
                            // and appends an error; a resolved ID becomes the compiled value as
                            // text. An empty value skips this block, so compiledValue stays empty.
                            if ((int)field.ParentList.ParentWeb.Context.Version >= (int)SharePointFromVersion.SharePoint2013)
                            {
                                val = await ResolveLookupIdAsync(field, value.TrimEnd());
                            }
                            else
                            {
                                val = await ResolveLookupIdViaClientAsync(field, value.TrimEnd());
                            }
                            if (val != -1)
                            {
                                value = val.ToString();
                            }
                            else
                            {
                                if (errorMessage != string.Empty && !errorMessage.EndsWith(Environment.NewLine))
                                {
                                    errorMessage += Environment.NewLine;
                                }
                                errorMessage += Messages.ErrorColumnText1 + field.DisplayName + Messages.ErrorLookUpResolve + value.Quoted() + Environment.NewLine;
                                value = string.Empty;
                            }
                            compiledValue = value;
                        }
                        break;
                    }
                case Metadata.LookupMulti:
                    {
                        // Every non-blank entry is resolved separately and each resolved ID is
                        // written as delimiter, ID, delimiter; with D for the delimiter, IDs 4 and
                        // 7 give "D4DD7D". Unresolved entries are left out and named in the error
                        // text, and input with no resolvable entry gives an empty string.
                        if (value.StartsWith(Constant.DELIMITTER) && value.EndsWith(Constant.DELIMITTER))
                        {
                            multivalues = RpcText.SplitRpcMultiValueString(value);
                        }
                        else
                        {
                            multivalues = value.Split(new string[] { Constant.DELIMITTER_COLLUMNS }, StringSplitOptions.RemoveEmptyEntries);
                        }
                        if (multivalues != null)
                        {
                            foreach (var singleValue in multivalues)
                            {
                                int lookupID = -1;
                                if (singleValue.TrimEnd() != string.Empty)
                                {
                                    if ((int)field.ParentList.ParentWeb.Context.Version >= (int)SharePointFromVersion.SharePoint2013)
                                    {
                                        lookupID = await ResolveLookupIdAsync(field, singleValue.TrimEnd());
                                    }
                                    else
                                    {
                                        lookupID = await ResolveLookupIdViaClientAsync(field, singleValue.TrimEnd());
                                    }
                                    if (errorMessage != string.Empty && !errorMessage.EndsWith(Environment.NewLine))
                                    {
                                        errorMessage += Environment.NewLine;
                                    }
                                    if (lookupID != -1)
                                    {
                                        resultedValue += Constant.DELIMITTER + lookupID.ToString() + Constant.DELIMITTER;

                                    }
                                    else
                                    {
                                        errorMessage += Messages.ErrorColumnText2 + singleValue.Quoted() + Environment.NewLine;
                                    }
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(errorMessage))
                        {
                            errorMessage = Messages.ErrorColumnText1 + field.DisplayName + Messages.ErrorColumnText3 + errorMessage;
                        }
                        value = resultedValue;
                        compiledValue = value;

                        break;
                    }
                case Metadata.User:
                    {
                        // Single-user values take the first entry the same way as single lookups.
                        // The lookup returns an ID and a name; when the ID text differs from
                        // Metadata.Person, the result is the ID, the delimiter and the name, for
                        // example 12, D and n give "12Dn"; otherwise the result is empty.
                        if (!string.IsNullOrEmpty(value.Trim()))
                        {
                            string checkValue = value;
                            try
                            {
                                if (checkValue.StartsWith(Constant.DELIMITTER) && checkValue.EndsWith(Constant.DELIMITTER))
                                {
                                    multivalues = RpcText.SplitRpcMultiValueString(checkValue);
                                }
                                else if (value.IndexOf(Constant.DELIMITTER_COLLUMNS) > 0)
                                {
                                    multivalues = value.Split(new string[] { Constant.DELIMITTER_COLLUMNS }, StringSplitOptions.RemoveEmptyEntries);
                                }
                                else
                                {
                                    multivalues = new string[] { checkValue.Trim() };
                                }
                                if (multivalues != null && multivalues.Length != 0)
                                {
                                    value = multivalues[0].Trim();
                                    if (multivalues.Length > 1)
                                    {
                                        errorMessage = Messages.ErrorColumnText1 + field.DisplayName + Messages.ErrorLookUpMultiFound + Environment.NewLine;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                compiledValue = string.Empty;
                            }
                        }

                        if (!string.IsNullOrEmpty(value.Trim()))
                        {
                            string userID = Metadata.Person;
                            string userName = string.Empty;
                            var queryResult = await field.ParentList.ParentWeb.Context.QueryUserIDAsync(value.Trim());
                            userID = queryResult.UserId.ToString();
                            userName = queryResult.UserName;
                            if (userID != Metadata.Person)
                            {
                                value = userID + Constant.DELIMITTER + userName;
                            }
                            else
                            {
                                if (errorMessage != string.Empty && !errorMessage.EndsWith(Environment.NewLine))
                                {
                                    errorMessage += Environment.NewLine;
                                }
                                value = "";
                            }
                        }
                        compiledValue = value;
                        break;
                    }
                case Metadata.UserMulti:
                    {
                        // Each non-blank entry is looked up and every found user adds its ID and
                        // name, with the delimiter between all parts: users (12, a) and (15, b)
                        // give "12DaD15Db". Users not found are dropped.
                        if (value.StartsWith(Constant.DELIMITTER) && value.EndsWith(Constant.DELIMITTER))
                        {
                            multivalues = RpcText.SplitRpcMultiValueString(value);
                        }
                        else
                        {
                            multivalues = value.Split(new string[] { Constant.DELIMITTER_COLLUMNS }, StringSplitOptions.RemoveEmptyEntries);
                        }
                        if (multivalues != null)
                        {
                            foreach (var singleValue in multivalues)
                            {
                                string userID = Metadata.Person;
                                string userName = string.Empty;
                                if (singleValue.Trim() != string.Empty)
                                {
                                    var queryResult = await field.ParentList.ParentWeb.Context.QueryUserIDAsync(singleValue.Trim());
                                    userID = queryResult.UserId.ToString();
                                    userName = queryResult.UserName;
                                    if (errorMessage != string.Empty && !errorMessage.EndsWith(Environment.NewLine))
                                    {
                                        errorMessage += Environment.NewLine;
                                    }
                                    if (userID != Metadata.Person)
                                    {
                                        if (resultedValue == "")
                                        {
                                            resultedValue = userID + Constant.DELIMITTER + userName;
                                        }
                                        else
                                        {
                                            resultedValue = resultedValue + Constant.DELIMITTER + userID + Constant.DELIMITTER + userName;
                                        }
                                    }
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(errorMessage))
                        {
                            errorMessage = Messages.ErrorColumnText1 + field.DisplayName + Messages.ErrorColumnText3 + errorMessage;
                        }
                        value = resultedValue;
                        compiledValue = value;
                        break;
                    }
                case Metadata.Note:
                    {
                        // Occurrences of Constant.ENTERCHAR become Environment.NewLine, so
                        // multi-line text arrives with real line breaks.
                        value = value.Replace(Constant.ENTERCHAR, Environment.NewLine);
                        compiledValue = value;
                        break;
                    }
                case Metadata.URL:
                    {
                        value = GetLinkFieldContent(value);
                        compiledValue = value;
                        break;
                    }
                case Metadata.Image:
                    {
                        value = GetImageFieldContent(value);
                        compiledValue = value;
                        break;
                    }
                case Constant.FILENAME:
                    // A blank value compiles to empty with no error. A value starting with any of
                    // the listed prefixes, in any case, is kept as is; the single | operators
                    // evaluate every StartsWith call. "NA" in any case gives an empty value
                    // without error, and any other text gives an empty value plus
                    // Messages.ErrorFile.
                    if (string.IsNullOrEmpty(value.Trim()))
                    {
                        compiledValue = string.Empty;
                        value = string.Empty;
                        errorMessage = "";
                    }
                    else if (value.StartsWith(Metadata.Person, StringComparison.InvariantCultureIgnoreCase) |
                       value.StartsWith(Metadata.editor, StringComparison.InvariantCultureIgnoreCase) |
                        value.StartsWith(Metadata.contentType, StringComparison.InvariantCultureIgnoreCase) |
                        value.StartsWith(Metadata.title, StringComparison.InvariantCultureIgnoreCase) |
                        value.StartsWith(Metadata.modified, StringComparison.InvariantCultureIgnoreCase) |
                        value.StartsWith(Metadata.created, StringComparison.InvariantCultureIgnoreCase) |
                        value.StartsWith(Metadata.createdBy, StringComparison.InvariantCultureIgnoreCase) |
                        value.StartsWith(Metadata.modifiedBy, StringComparison.InvariantCultureIgnoreCase) |
                        value.StartsWith(Metadata.checkInComment, StringComparison.InvariantCultureIgnoreCase) |
                        value.StartsWith("_VirusVendorID", StringComparison.InvariantCultureIgnoreCase) |
                        value.StartsWith("_VirusStatus", StringComparison.InvariantCultureIgnoreCase) |
                        value.StartsWith("_VirusInfo", StringComparison.InvariantCultureIgnoreCase))
                    {
                        compiledValue = value;
                    }
                    else if (string.Equals(value.Trim(), "NA", StringComparison.InvariantCultureIgnoreCase))
                    {
                        compiledValue = string.Empty;
                        value = string.Empty;
                    }
                    else
                    {
                        compiledValue = string.Empty;
                        value = string.Empty;
                        errorMessage = Messages.ErrorFile;
                    }
                    break;
                case "Thumbnail":
                    compiledValue = value;
                    // Values over 255 characters are cut to their first 255; shorter values pass
                    // through unchanged.
                    if (value.Length > 255)
                    {
                        try
                        {
                            compiledValue = value.Substring(0, 255);
                            value = compiledValue;
                        }
                        catch (Exception)
                        {
                            compiledValue = value;
                        }
                    }
                    break;
                default:
                    compiledValue = value;
                    break;
            }
            // Cases that pass value straight through, such as Text and default, can return null
            // for a null input; this guard turns that into an empty string.
            if (compiledValue == null)
            {
                compiledValue = string.Empty;
            }
            return compiledValue;
        }

        /// <summary>
        /// Updates the metadata of a single item with the values of the settings node
        /// </summary>
        /// <returns>Void</returns>
        private async Task UpdateMetadataValue(string metadataListCheckURL, string metadataListCheckID, string metadataItemID, string path, XmlNode settingNode)
        {
            // Updates one item: connects, loads the list, its fields and the item by ID, then
            // compiles each settings attribute against the field whose internal name matches it
            // case-insensitively. An attribute with no matching field makes GetCompiledValue throw
            // on a null field; that attribute is logged and the others still apply.
            try
            {
                bool isConnected = await ConnectToSPOSite(metadataListCheckURL);
                if (isConnected && context != null)
                {
                    SPListCache getMetadataList = await context.Web.GetListByIdAsync(new Guid(metadataListCheckID));
                    IList<SPFieldCache> fieldCache = await getMetadataList.Fields;
                    Dictionary<string, string> metadataCollection = new Dictionary<string, string>();
                    List<string> multiLineFields = new List<string>();

                    SPItemCache listItem = await getMetadataList.GetItemByIdAsync(metadataItemID);
                    foreach (XmlAttribute attribute in settingNode.Attributes)
                    {
                        IEnumerable<SPFieldCache> reqField = fieldCache.Where(p => string.Equals(p.InternalName, attribute.Name, StringComparison.InvariantCultureIgnoreCase));
                        try
                        {
                            string computedField = await GetCompiledValue(reqField.FirstOrDefault(), attribute.Value);
                            SPFieldCache field = reqField.FirstOrDefault();
                            // A taxonomy field writes the compiled value to itself and, with
                            // Metadata.TaxonomyValueMarker removed, to its related field found by
                            // RelatedFieldId.
                            if (field.FieldType.StartsWith(Metadata.TaxonomyPrefix))
                            {
                                SPFieldCache relatedField = fieldCache.Where(p => string.Equals(p.ID, field.RelatedFieldId, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                                metadataCollection.Add(attribute.Name, computedField);
                                metadataCollection.Add(relatedField.InternalName, computedField.Replace(Metadata.TaxonomyValueMarker, ""));
                            }
                            else if (string.IsNullOrEmpty(computedField))
                            {
                                // An empty compiled value is sent only for Thumbnail, Note,
                                // Number, Currency and Integer fields, so those get cleared; other
                                // types with an empty result stay untouched on the item.
                                if (field.FieldType == "Thumbnail" || field.FieldType == Metadata.Note || field.FieldType == Metadata.Number || field.FieldType == Metadata.Currency || field.FieldType == Metadata.Integer)
                                {
                                    metadataCollection.Add(attribute.Name, computedField);
                                }
                            }
                            else
                            {
                                metadataCollection.Add(attribute.Name, computedField);
                                // Fields whose upper-cased type contains
                                // CommonVariable.MultilineFieldType are also listed in
                                // multiLineFields for UpdateMetadata.
                                if (field.FieldType.ToUpper().Contains(CommonVariable.MultilineFieldType))
                                {
                                    multiLineFields.Add(attribute.Name);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogService.ActiveLogWriter.WriteLine(Guid.Empty, LogMessage.MessageSectionError, MethodInfo.GetCurrentMethod(), ex.Message);
                        }
                    }
                    // All collected values go in one UpdateMetadata call. The report fills
                    // ProcessedItems with the position in the item phase, which RunJob reset to 1
                    // before that phase began.
                    await listItem.UpdateMetadata(metadataCollection, multiLineFields);
                    await Application.Current.Dispatcher.BeginInvoke((Action)delegate { _IJobRunnerUpdate.Update(new SignalR { ActionName = Parameter.updateFilesMetadata, TaskName = _taskName, ProcessedItems = string.Format(Messages.LoadListsProgress, currentlistCount, totallistCount), URL = metadataListCheckURL }); });
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, LogMessage.MessageSectionError, MethodInfo.GetCurrentMethod(), ex.Message);
            }
        }

        /// <summary>
        /// Updates the metadata of every file and folder of the list with the values of the settings node
        /// </summary>
        /// <returns>Void</returns>
        private async Task UpdateFilesAndFoldersMetadata(string metadataListCheckURL, string metadataListCheckID, string metadataListCheckWebID, string path, XmlNode settingNode)
        {
            // Applies the settings attribute values as they are, without GetCompiledValue, to
            // every file and folder GetFilesAndFoldersAsync passes to the callback under the
            // list's server-relative URL. The same dictionary serves every item; the indexer
            // assignment overwrites keys instead of adding them, so repeated items cannot hit a
            // duplicate key. multiLineFields stays empty throughout.
            try
            {
                bool isConnected = await ConnectToSPOSite(metadataListCheckURL);
                if (isConnected && context != null)
                {
                    SPListCache getMetadataList = await context.Web.GetListByIdAsync(new Guid(metadataListCheckID));
                    Dictionary<string, string> metadataCollection = new Dictionary<string, string>();
                    List<string> multiLineFields = new List<string>();
                    // ItemCount is read once before enumeration and used as the item total in
                    // every report.
                    int totalItems = getMetadataList.ItemCount;
                    int index = 0;
                    string listUrl = await getMetadataList.ServerRelativeUrl;
                    await getMetadataList.GetFilesAndFoldersAsync(listUrl, async spItem =>
                    {
                        foreach (XmlAttribute attribute in settingNode.Attributes)
                        {
                            metadataCollection[attribute.Name] = attribute.Value;
                        }
                        await spItem.UpdateMetadata(metadataCollection, multiLineFields);
                        // The item counter starts at 0 and is raised before the report, so the
                        // first report after one item reads 1 of totalItems and the last reads
                        // ItemCount of ItemCount.
                        index++;
                        // Each report carries both the list position from the shared counters and
                        // the item position within this list.
                        await Application.Current.Dispatcher.BeginInvoke((Action)delegate { _IJobRunnerUpdate.Update(new SignalR { ActionName = Parameter.updateFilesMetadata, TaskName = _taskName, ProcessedLists = string.Format(Messages.LoadListsProgress, currentlistCount, totallistCount), ProcessedItems = string.Format(Messages.LoadListsProgress, index, totalItems), URL = metadataListCheckURL }); });
                        return true;
                    });
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, LogMessage.MessageSectionError, MethodInfo.GetCurrentMethod(), ex.Message);
            }
        }

        /// <summary>
        /// Exports the metadata of the list
        /// </summary>
        /// <returns>Void</returns>
        private async Task ExportMetadata(string metadataListCheckURL, string metadataListCheckID, string path, XmlNode settingNode)
        {
            // Hands a whole-list export to the collator: false and an empty id list select every
            // item, while ExportMetadataFiles passes true and the chosen item ids. The user name
            // fills two parameters. A missing File or LatestVersionOnly attribute makes the
            // indexer return null and .Value throw, so only a log line is written for this list.
            try
            {
                bool isConnected = await ConnectToSPOSite(metadataListCheckURL);
                if (isConnected && context != null)
                {
                    // For exports, File is passed on to the collator as its first
                    // argument. LatestVersionOnly must parse as an integer, or int.Parse throws
                    // and this list is only logged.
                    string targetLocation = settingNode.Attributes[Parameter.File].Value;
                    int versionOption = int.Parse(settingNode.Attributes[Parameter.LatestVersionOnly].Value);
                    // The progress report below is posted only after StartExport completes.
                    await collator.StartExport(targetLocation, context, _cancelTokenSource, metadataListCheckURL, _userName, _userName, _authentication, _IJobRunnerUpdate, _taskName, false, new List<string>(), versionOption);
                    await Application.Current.Dispatcher.BeginInvoke((Action)delegate { _IJobRunnerUpdate.Update(new SignalR { ActionName = Parameter.exportMetadataFiles, TaskName = _taskName, ProcessedLists = string.Format(Messages.LoadListsProgress, currentlistCount, totallistCount), URL = metadataListCheckURL }); });
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, LogMessage.MessageSectionError, MethodInfo.GetCurrentMethod(), ex.Message);
            }
        }

        /// <summary>
        /// Exports the metadata of the selected items of the list
        /// </summary>
        /// <returns>Void</returns>
        private async Task ExportMetadataFiles(string metadataListCheckURL, string metadataListCheckID, string path, XmlNode settingNode, List<string> itemIds)
        {
            // Exports only the given item ids of one list, using the same settings attributes as
            // ExportMetadata. The start and completion messages are written with the error section
            // tag, as the other log lines in this class are.
            try
            {
                bool isConnected = await ConnectToSPOSite(metadataListCheckURL);
                if (isConnected && context != null)
                {
                    string targetLocation = settingNode.Attributes[Parameter.File].Value;
                    int versionOption = int.Parse(settingNode.Attributes[Parameter.LatestVersionOnly].Value);
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, LogMessage.MessageSectionError, MethodInfo.GetCurrentMethod(), Messages.ExportStarted);
                    await collator.StartExport(targetLocation, context, _cancelTokenSource, metadataListCheckURL, _userName, _userName, _authentication, _IJobRunnerUpdate, _taskName, true, itemIds, versionOption);
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, LogMessage.MessageSectionError, MethodInfo.GetCurrentMethod(), Messages.ExportCompleted);
                    await Application.Current.Dispatcher.BeginInvoke((Action)delegate { _IJobRunnerUpdate.Update(new SignalR { ActionName = Parameter.exportMetadataFiles, TaskName = _taskName, ProcessedLists = string.Format(Messages.LoadListsProgress, currentlistCount, totallistCount), URL = metadataListCheckURL }); });
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, LogMessage.MessageSectionError, MethodInfo.GetCurrentMethod(), ex.Message);
            }
        }

        /// <summary>
        /// Updates the list items with the values of the selected columns of the metadata file
        /// </summary>
        /// <returns>Void</returns>
        private async Task UpdateMetadataValueByORC(string metadataListCheckURL, string metadataListCheckID, string metadataListORC, string path, XmlNode settingNode)
        {
            // Applies spreadsheet rows to list items. The sheet must pass IsValidMetadataTable
            // before the read call with 0 and FileInfoFetcher.TotalRecordCount; only then is
            // ExtractedMetadataTable iterated, and these calls share state held on
            // FileInfoFetcher. An invalid sheet means no rows are applied, yet the list's progress
            // report is still posted.
            try
            {
                bool isConnected = await ConnectToSPOSite(metadataListCheckURL);
                if (isConnected && context != null)
                {
                    // For this action the File attribute carries the path of the
                    // metadata spreadsheet.
                    string metadataFilePath = settingNode.Attributes[Parameter.File].Value;
                    string metadataSheetName = settingNode.Attributes[Parameter.SheetName].Value;
                    // The first child of the settings node holds the selected column names as the
                    // inner text of its own children.
                    XmlNode columnsNode = settingNode.ChildNodes[0];
                    if (FileInfoFetcher.IsValidMetadataTable(metadataFilePath, metadataSheetName, true))
                    {
                        FileInfoFetcher.ReadMetadataFileAsPage(0, (int)FileInfoFetcher.TotalRecordCount);
                        foreach (DataRow row in FileInfoFetcher.ExtractedMetadataTable().Rows)
                        {
                            // Each row must carry the file URL column and the ID column. The list
                            // and its fields are loaded again for every row.
                            string itemUrl = row[Parameter.FileUrlColumn].ToString();
                            string itemID = row[Metadata.ID].ToString();
                            SPListCache getMetadataList = await context.Web.GetListByIdAsync(new Guid(metadataListCheckID));
                            Dictionary<string, string> metadataCollection = new Dictionary<string, string>();
                            List<string> multiLineFields = new List<string>();
                            IList<SPFieldCache> fieldCache = await getMetadataList.Fields;
                            // The item is looked up by absolute URL first and by ID when that
                            // returns null. A URL that new Uri cannot parse throws into the
                            // method's catch, which stops the remaining rows of this list.
                            SPItemCache listItem = await getMetadataList.GetItemByUrlAsync(new Uri(itemUrl));
                            if (listItem == null)
                            {
                                listItem = await getMetadataList.GetItemByIdAsync(itemID);
                            }
                            foreach (DataColumn column in FileInfoFetcher.ExtractedMetadataTable().Columns)
                            {
                                bool isSelectedColumn = false;
                                foreach (XmlNode columnNode in columnsNode.ChildNodes)
                                {
                                    // Column names are matched case-insensitively after trimming
                                    // the sheet column name; the URL and ID columns are skipped
                                    // even when selected, since their names are compared exactly.
                                    if (string.Equals(columnNode.InnerText, column.ColumnName.Trim(), StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        isSelectedColumn = true;
                                        break;
                                    }
                                }
                                if (!isSelectedColumn || column.ColumnName == Parameter.FileUrlColumn || column.ColumnName == Metadata.ID)
                                {
                                    continue;
                                }
                                // Columns map to fields by display name; when several fields share
                                // that display name, the internal name decides. Exactly one match
                                // is required; a column with none or with several is skipped. For
                                // example, two fields both displayed as Status are told apart by
                                // internal name.
                                IEnumerable<SPFieldCache> reqField = fieldCache.Where(p => string.Equals(p.DisplayName, column.ColumnName, StringComparison.InvariantCultureIgnoreCase));
                                if (reqField != null && reqField.Count() > 1)
                                {
                                    reqField = fieldCache.Where(p => string.Equals(p.InternalName, column.ColumnName, StringComparison.InvariantCultureIgnoreCase));
                                }
                                if (reqField == null || reqField.Count() != 1)
                                {
                                    continue;
                                }
                                SPFieldCache field = reqField.FirstOrDefault();
                                // Read-only, hidden or non-updateable fields are skipped, except
                                // Author, Editor, Created and Modified, which are still written.
                                if ((field.ReadOnlyField || field.Hidden || !field.IsUpdateable) &&
                                    !string.Equals(field.InternalName, Metadata.Author, StringComparison.InvariantCultureIgnoreCase) &&
                                    !string.Equals(field.InternalName, Metadata.Editor, StringComparison.InvariantCultureIgnoreCase) &&
                                    !string.Equals(field.InternalName, Metadata.Created, StringComparison.InvariantCultureIgnoreCase) &&
                                    !string.Equals(field.InternalName, Metadata.Modified, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    continue;
                                }
                                try
                                {
                                    // Compilation and the empty-value rules match
                                    // UpdateMetadataValue, but values are keyed by the field's
                                    // internal name instead of the sheet's column name.
                                    string computedField = await GetCompiledValue(field, row[column.ColumnName].ToString());
                                    if (field.FieldType.StartsWith(Metadata.TaxonomyPrefix))
                                    {
                                        SPFieldCache relatedField = fieldCache.Where(p => string.Equals(p.ID, field.RelatedFieldId, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                                        metadataCollection.Add(field.InternalName, computedField);
                                        metadataCollection.Add(relatedField.InternalName, computedField.Replace(Metadata.TaxonomyValueMarker, ""));
                                    }
                                    else if (string.IsNullOrEmpty(computedField))
                                    {
                                        if (field.FieldType == "Thumbnail" || field.FieldType == Metadata.Note || field.FieldType == Metadata.Number || field.FieldType == Metadata.Currency || field.FieldType == Metadata.Integer)
                                        {
                                            metadataCollection.Add(field.InternalName, computedField);
                                        }
                                    }
                                    else
                                    {
                                        metadataCollection.Add(field.InternalName, computedField);
                                        if (field.FieldType.ToUpper().Contains(CommonVariable.MultilineFieldType))
                                        {
                                            multiLineFields.Add(field.InternalName);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, LogMessage.MessageSectionError, MethodInfo.GetCurrentMethod(), ex.Message);
                                }
                            }
                            // One UpdateMetadata call per row with all that row's collected
                            // values. If no item was found by URL or ID, listItem is null here and
                            // the method's catch stops the remaining rows.
                            await listItem.UpdateMetadata(metadataCollection, multiLineFields);
                        }
                    }
                    // One report per list, posted after all rows have been applied.
                    await Application.Current.Dispatcher.BeginInvoke((Action)delegate { _IJobRunnerUpdate.Update(new SignalR { ActionName = Parameter.editMetadataORC, TaskName = _taskName, ProcessedLists = string.Format(Messages.LoadListsProgress, currentlistCount, totallistCount), URL = metadataListCheckURL }); });
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, LogMessage.MessageSectionError, MethodInfo.GetCurrentMethod(), ex.Message);
            }
        }

        #endregion Private Methods
    }
}
