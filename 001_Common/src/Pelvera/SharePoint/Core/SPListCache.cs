using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.BrivoLix.Core.Utilities;
using Pelvera.SharePoint.Core.Utilities;
using Pelvera.Windows.Logging;

namespace Pelvera.SharePoint.Core
{
    /// <summary>
    /// Caches the properties and settings of one list. Its template and root folder, its fields and
    /// its content types are fetched on first access and then reused; items are found, walked and
    /// written through it.
    /// </summary>
    public class SPListCache
    {
        private const string LogCategory = "SPListCache";

        private readonly SPOnlineClaimsContext _context;
        private readonly SPWebCache _parentWeb;
        private readonly AsyncLazy<XPathNavigator> _rootFolderInitializer;
        private readonly AsyncLazy<IList<SPFieldCache>> _fieldsInitializer;
        private readonly AsyncLazy<IList<SPContentTypeCache>> _contentTypesInitializer;
        private string _itemEntityTypeName;

        #region Settings the GUI writes

        private enum SettingKind
        {
            Text,
            Flag,
            InvertedFlag,
            Limit
        }

        /// <summary>
        /// The settings' names as the GUI writes them, with the list property each one sets. Search
        /// and quick edit are written as what the list turns off (NoCrawl, DisableGridEditing).
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, SettingKind>> Settings =
            new Dictionary<string, KeyValuePair<string, SettingKind>>(StringComparer.InvariantCultureIgnoreCase)
            {
                { "Title", new KeyValuePair<string, SettingKind>("Title", SettingKind.Text) },
                { "Description", new KeyValuePair<string, SettingKind>("Description", SettingKind.Text) },
                { "RequireCheckout", new KeyValuePair<string, SettingKind>("ForceCheckout", SettingKind.Flag) },
                { "AppearInSearch", new KeyValuePair<string, SettingKind>("NoCrawl", SettingKind.InvertedFlag) },
                { "ContentApproval", new KeyValuePair<string, SettingKind>("EnableModeration", SettingKind.Flag) },
                { "ContentTypes", new KeyValuePair<string, SettingKind>("ContentTypesEnabled", SettingKind.Flag) },
                { "MajorLimit", new KeyValuePair<string, SettingKind>("MajorVersionLimit", SettingKind.Limit) },
                { "MinorLimit", new KeyValuePair<string, SettingKind>("MajorWithMinorVersionsLimit", SettingKind.Limit) },
                { "Versioning", new KeyValuePair<string, SettingKind>("EnableVersioning", SettingKind.Flag) },
                { "MinorVersioning", new KeyValuePair<string, SettingKind>("EnableMinorVersions", SettingKind.Flag) },
                { "NewFolders", new KeyValuePair<string, SettingKind>("EnableFolderCreation", SettingKind.Flag) },
                { "QuickEdit", new KeyValuePair<string, SettingKind>("DisableGridEditing", SettingKind.InvertedFlag) },
            };

        #endregion

        /// <summary>
        /// The properties are loaded by MountAsync; the lazy values are fetched on first access,
        /// after that.
        /// </summary>
        public SPListCache(SPOnlineClaimsContext context, SPWebCache parentWeb, Guid id)
        {
            _context = context;
            _parentWeb = parentWeb;
            ID = id;

            // As in the web cache, concurrent first readers may each send the request; the first
            // finished answer is kept.
            _rootFolderInitializer = new AsyncLazy<XPathNavigator>(() => GetRootFolderAsync(),
                LazyThreadSafetyMode.PublicationOnly);

            _fieldsInitializer = new AsyncLazy<IList<SPFieldCache>>(() => GetFieldsAsync(),
                LazyThreadSafetyMode.PublicationOnly);

            _contentTypesInitializer = new AsyncLazy<IList<SPContentTypeCache>>(() => GetContentTypesAsync(),
                LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// A list read from an entry of the web's lists; no MountAsync is needed.
        /// </summary>
        internal SPListCache(SPOnlineClaimsContext context, SPWebCache parentWeb, XPathNavigator properties)
            : this(context, parentWeb, Guid.Empty)
        {
            LoadProperties(properties);
        }

        public async Task MountAsync()
        {
            XPathDocument document = await _context.GetDocumentAsync(ListUri(SPListResources.List), true);

            LoadProperties(document.CreateNavigator()
                .SelectSingleNode(SPListResources.EntryProperties, SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(SPListResources.MissingProperty));
        }

        private void LoadProperties(XPathNavigator properties)
        {
            // An empty or malformed identifier makes the Guid constructor throw and the load fail.
            ID = new Guid(properties.SelectSingleNode("d:Id", SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(SPListResources.MissingProperty)
                .GetNodeValueOrEmpty());

            Title = properties.SelectSingleNode("d:Title", SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(SPListResources.MissingProperty)
                .GetNodeValueOrEmpty();

            Description = properties.SelectSingleNode("d:Description", SPOnlineClaimsContext.DefaultNamespaces)
                .GetNodeValueOrEmpty();

            ItemCount = ReadInt(properties, "d:ItemCount");
            BaseType = (SPBaseType)ReadInt(properties, "d:BaseType");
            ForceCheckOut = ReadFlag(properties, "d:ForceCheckout");
            // The list says whether search skips it; the setting shown is the opposite.
            AppearInSearch = !ReadFlag(properties, "d:NoCrawl");
            ContentTypesEnabled = ReadFlag(properties, "d:ContentTypesEnabled");
            EnableFolderCreation = ReadFlag(properties, "d:EnableFolderCreation");
            EnableMinorVersions = ReadFlag(properties, "d:EnableMinorVersions");
            EnableModeration = ReadFlag(properties, "d:EnableModeration");
            EnableVersioning = ReadFlag(properties, "d:EnableVersioning");
            MajorLimit = ReadInt(properties, "d:MajorVersionLimit");
            MinorLimit = ReadInt(properties, "d:MajorWithMinorVersionsLimit");

            _itemEntityTypeName = properties.SelectSingleNode("d:ListItemEntityTypeFullName", SPOnlineClaimsContext.DefaultNamespaces)
                .GetNodeValueOrEmpty();
        }

        private static int ReadInt(XPathNavigator properties, string xpath)
        {
            XPathNavigator node = properties.SelectSingleNode(xpath, SPOnlineClaimsContext.DefaultNamespaces);
            return node == null || string.IsNullOrEmpty(node.Value) ? 0 : node.ValueAsInt;
        }

        private static bool ReadFlag(XPathNavigator properties, string xpath)
        {
            XPathNavigator node = properties.SelectSingleNode(xpath, SPOnlineClaimsContext.DefaultNamespaces);
            return node != null && !string.IsNullOrEmpty(node.Value) && node.ValueAsBoolean;
        }

        #region Properties

        public SPWebCache ParentWeb => _parentWeb;

        public Guid ID { get; private set; }

        public string Title { get; private set; }

        public string Description { get; private set; }

        /// <summary>
        /// Items, files and folders of the list, as counted when the list was read.
        /// </summary>
        public int ItemCount { get; private set; }

        public SPBaseType BaseType { get; private set; }

        public bool ForceCheckOut { get; private set; }

        public bool AppearInSearch { get; private set; }

        public bool ContentTypesEnabled { get; private set; }

        public bool EnableFolderCreation { get; private set; }

        public bool EnableMinorVersions { get; private set; }

        public bool EnableModeration { get; private set; }

        public bool EnableVersioning { get; private set; }

        public int MajorLimit { get; private set; }

        /// <summary>
        /// How many major versions keep their drafts.
        /// </summary>
        public int MinorLimit { get; private set; }

        /// <summary>
        /// The template number; read with the root folder.
        /// </summary>
        public Task<int> BaseTemplate => ReadBaseTemplateAsync();

        /// <summary>
        /// The root folder's server-relative URL, e.g. "/sites/a/Shared Documents".
        /// </summary>
        public Task<string> ServerRelativeUrl => ReadServerRelativeUrlAsync();

        /// <summary>
        /// The root folder's address with the web's scheme and host, unescaped.
        /// </summary>
        public Task<string> AbsoluteUrl => ReadAbsoluteUrlAsync();

        public Task<IList<SPFieldCache>> Fields => _fieldsInitializer.Value;

        public Task<IList<SPContentTypeCache>> ContentTypes => _contentTypesInitializer.Value;

        internal SPOnlineClaimsContext Context => _context;

        /// <summary>
        /// The type name the list's items are written under, e.g. "SP.Data.Shared_x0020_DocumentsItem".
        /// </summary>
        internal string ItemEntityTypeName => _itemEntityTypeName;

        #endregion

        #region Lazy values

        private async Task<XPathNavigator> GetRootFolderAsync()
        {
            XPathDocument document = await _context.GetDocumentAsync(ListUri(SPListResources.ListRootFolder), true);
            return document.CreateNavigator()
                .SelectSingleNode("/entry", SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(SPListResources.MissingProperty);
        }

        private async Task<int> ReadBaseTemplateAsync()
        {
            XPathNavigator entry = await _rootFolderInitializer.Value;
            return entry.SelectSingleNode(SPListResources.EntryContentProperties + "/d:BaseTemplate", SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(SPListResources.MissingProperty)
                .ValueAsInt;
        }

        private async Task<string> ReadServerRelativeUrlAsync()
        {
            XPathNavigator entry = await _rootFolderInitializer.Value;
            return entry.SelectSingleNode(SPListResources.InlineProperties + "/d:ServerRelativeUrl", SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(SPListResources.MissingProperty)
                .GetNodeValueOrEmpty();
        }

        private async Task<string> ReadAbsoluteUrlAsync()
        {
            string serverRelativeUrl = await ReadServerRelativeUrlAsync();
            return new Uri(_parentWeb.Url).GetLeftPart(UriPartial.Authority) + serverRelativeUrl;
        }

        private async Task<IList<SPFieldCache>> GetFieldsAsync()
        {
            XPathDocument document = await _context.GetDocumentAsync(ListUri(SPListResources.Fields), true);

            List<SPFieldCache> fields = new List<SPFieldCache>();
            foreach (XPathNavigator properties in document.CreateNavigator()
                .Select(SPListResources.FeedEntryProperties, SPOnlineClaimsContext.DefaultNamespaces))
            {
                fields.Add(new SPFieldCache(this, properties));
            }
            return fields;
        }

        private async Task<IList<SPContentTypeCache>> GetContentTypesAsync()
        {
            XPathDocument document = await _context.GetDocumentAsync(ListUri(SPListResources.ContentTypes), true);

            List<SPContentTypeCache> contentTypes = new List<SPContentTypeCache>();
            foreach (XPathNavigator properties in document.CreateNavigator()
                .Select(SPListResources.FeedEntryProperties, SPOnlineClaimsContext.DefaultNamespaces))
            {
                contentTypes.Add(new SPContentTypeCache(properties));
            }
            return contentTypes;
        }

        #endregion

        #region Items

        /// <summary>
        /// The item with the given id; a missing item fails like any refused request.
        /// </summary>
        public async Task<SPItemCache> GetItemByIdAsync(string id)
        {
            XPathDocument document = await _context.GetDocumentAsync(ListUri(SPListResources.Item, id), true);

            return new SPItemCache(this, document.CreateNavigator()
                .SelectSingleNode(SPListResources.EntryProperties, SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(SPListResources.MissingProperty));
        }

        /// <summary>
        /// The file, folder or item of this list at the given address, found by its path alone; null
        /// when the list holds nothing there or the server does not answer.
        /// </summary>
        public async Task<SPItemCache> GetItemByUrlAsync(Uri url)
        {
            string serverRelativeUrl = Uri.UnescapeDataString(url.AbsolutePath).TrimEnd('/');
            XPathDocument document = await _context.GetDocumentAsync(ListUri(SPListResources.ItemByUrl, EscapeLiteral(serverRelativeUrl)), false);
            if (document == null)
            {
                return null;
            }

            XPathNavigator properties = document.CreateNavigator()
                .SelectSingleNode(SPListResources.FeedEntryProperties, SPOnlineClaimsContext.DefaultNamespaces);
            return properties == null ? null : new SPItemCache(this, properties);
        }

        /// <summary>
        /// Hands every file and folder under the folder to the callback: a folder's files first, then
        /// each sub-folder followed by what it holds. A folder that is no list item (a library's Forms
        /// folder) is passed over with its contents. The walk stops when the callback returns false.
        /// </summary>
        public async Task GetFilesAndFoldersAsync(string serverRelativeUrl, Func<SPItemCache, Task<bool>> callback)
        {
            await WalkFolderAsync(serverRelativeUrl, callback);
        }

        private async Task<bool> WalkFolderAsync(string folderUrl, Func<SPItemCache, Task<bool>> callback)
        {
            string folder = EscapeLiteral(folderUrl.TrimEnd('/'));

            XPathDocument files = await _context.GetDocumentAsync(string.Format(SPListResources.FolderFiles, WebPath, folder), true);
            foreach (XPathNavigator file in files.CreateNavigator()
                .Select(SPListResources.FeedEntries, SPOnlineClaimsContext.DefaultNamespaces))
            {
                XPathNavigator item = file.SelectSingleNode(SPListResources.InlineProperties, SPOnlineClaimsContext.DefaultNamespaces);
                if (item != null && !await callback(new SPItemCache(this, item)))
                {
                    return false;
                }
            }

            XPathDocument folders = await _context.GetDocumentAsync(string.Format(SPListResources.FolderFolders, WebPath, folder), true);
            foreach (XPathNavigator subFolder in folders.CreateNavigator()
                .Select(SPListResources.FeedEntries, SPOnlineClaimsContext.DefaultNamespaces))
            {
                XPathNavigator item = subFolder.SelectSingleNode(SPListResources.InlineProperties, SPOnlineClaimsContext.DefaultNamespaces);
                if (item == null)
                {
                    continue;
                }
                if (!await callback(new SPItemCache(this, item)))
                {
                    return false;
                }
                string subFolderUrl = subFolder.SelectSingleNode(SPListResources.EntryContentProperties + "/d:ServerRelativeUrl", SPOnlineClaimsContext.DefaultNamespaces)
                    .EnsureAvailability(SPListResources.MissingProperty)
                    .Value;
                if (!await WalkFolderAsync(subFolderUrl, callback))
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

        #region Updates

        /// <summary>
        /// Changes the list's settings, named as the GUI writes them (Title, Description,
        /// RequireCheckout, AppearInSearch, ContentApproval, ContentTypes, MajorLimit, MinorLimit,
        /// Versioning, MinorVersioning, NewFolders, QuickEdit) with "True"/"False" or a whole number.
        /// An unknown name or a value that does not read as its kind is logged and left out; the
        /// rest go to the server in one update, after which the list is read again.
        /// </summary>
        public async Task UpdateList(Dictionary<string, string> properties)
        {
            XNamespace d = SPListResources.DataNamespace;
            XNamespace m = SPListResources.MetadataNamespace;
            XElement values = new XElement(m + "properties");

            foreach (KeyValuePair<string, string> property in properties)
            {
                KeyValuePair<string, SettingKind> setting;
                if (!Settings.TryGetValue(property.Key, out setting))
                {
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, LogCategory, "UpdateList",
                        "List '{0}' has no setting '{1}'; it is left as it is.", Title, property.Key);
                    continue;
                }

                string text = property.Value ?? string.Empty;
                bool flag;
                int limit;
                switch (setting.Value)
                {
                    case SettingKind.Text:
                        values.Add(new XElement(d + setting.Key, text));
                        break;
                    case SettingKind.Flag:
                    case SettingKind.InvertedFlag:
                        if (!bool.TryParse(text.Trim(), out flag))
                        {
                            LogService.ActiveLogWriter.WriteError(Guid.Empty, LogCategory, "UpdateList",
                                "Setting '{0}' of list '{1}' is not True or False: '{2}'; it is left as it is.", property.Key, Title, text);
                            continue;
                        }
                        values.Add(new XElement(d + setting.Key, new XAttribute(m + "type", "Edm.Boolean"),
                            XmlConvert.ToString(setting.Value == SettingKind.Flag ? flag : !flag)));
                        break;
                    case SettingKind.Limit:
                        if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out limit) || limit < 0)
                        {
                            LogService.ActiveLogWriter.WriteError(Guid.Empty, LogCategory, "UpdateList",
                                "Setting '{0}' of list '{1}' is not a whole number: '{2}'; it is left as it is.", property.Key, Title, text);
                            continue;
                        }
                        values.Add(new XElement(d + setting.Key, new XAttribute(m + "type", "Edm.Int32"),
                            limit.ToString(CultureInfo.InvariantCulture)));
                        break;
                }
            }

            if (!values.HasElements)
            {
                return;
            }
            await MergeAsync(ListUri(SPListResources.List), "SP.List", values);
            await MountAsync();
        }

        /// <summary>
        /// Sends the properties to the entity at the address as an update (MERGE with a form
        /// digest); a refused update is logged and thrown with the server's message.
        /// </summary>
        internal async Task MergeAsync(string relativeUrl, string entityType, XElement properties)
        {
            XNamespace atom = SPListResources.AtomNamespace;
            XElement entry = new XElement(atom + "entry",
                new XAttribute(XNamespace.Xmlns + "d", SPListResources.DataNamespace),
                new XAttribute(XNamespace.Xmlns + "m", SPListResources.MetadataNamespace),
                new XElement(atom + "category", new XAttribute("term", entityType), new XAttribute("scheme", SPListResources.TypeScheme)),
                new XElement(atom + "content", new XAttribute("type", "application/xml"), properties));

            string formDigest = await _context.GetFormDigestAsync();
            LogService.ActiveLogWriter.WriteLine(Guid.Empty, LogCategory, "MergeAsync", "Update {0}", relativeUrl);

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, relativeUrl))
            {
                request.Headers.Add("X-HTTP-Method", "MERGE");
                request.Headers.Add("IF-MATCH", "*");
                request.Headers.Add("X-RequestDigest", formDigest);
                request.Content = new StringContent(entry.ToString(SaveOptions.DisableFormatting), Encoding.UTF8);
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/atom+xml;type=entry;charset=utf-8");

                using (HttpResponseMessage response = await _context.SendAsync(request))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        string message = ReadErrorMessage(await response.Content.ReadAsStringAsync()) ?? response.ReasonPhrase;
                        LogService.ActiveLogWriter.WriteError(Guid.Empty, LogCategory, "MergeAsync", "Update of {0} refused : {1} {2}",
                            relativeUrl, response.StatusCode.ToString(), message);
                        throw new ApplicationException(string.Format("The update of {0} was refused: {1}", relativeUrl, message));
                    }
                }
            }
        }

        private static string ReadErrorMessage(string body)
        {
            try
            {
                using (StringReader reader = new StringReader(body))
                {
                    XPathNavigator message = new XPathDocument(reader).CreateNavigator()
                        .SelectSingleNode("//m:message", SPOnlineClaimsContext.DefaultNamespaces);
                    return message == null ? null : message.Value;
                }
            }
            catch (XmlException)
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// The web's server-relative URL without its trailing slash.
        /// </summary>
        internal string WebPath => _parentWeb.ServerRelativeUrl.TrimEnd('/');

        internal string ListUri(string format, string argument = null)
        {
            return string.Format(format, WebPath, ID, argument);
        }

        /// <summary>
        /// A URL as the inside of a quoted literal in a request address: quotes doubled, then escaped.
        /// </summary>
        private static string EscapeLiteral(string text)
        {
            return Uri.EscapeDataString(text.Replace("'", "''"));
        }
    }
}
