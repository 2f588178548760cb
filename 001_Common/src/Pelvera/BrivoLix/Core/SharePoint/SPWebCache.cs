/*
 * Caches one SharePoint web. Its basic properties come from a single XML document, either fetched
 * by MountAsync or passed to the constructor. Each slower lookup sits behind its own AsyncLazy,
 * whose factory calls the matching private method. Each such method builds an address from the web
 * URL's path, asks the shared claims context for an XML document, and turns its entries into
 * roles, templates, lists, a time-zone description or a locale id; the TimeZoneInfo reuses the
 * description. Several lookups read WebLanguage or ID, which LoadProperties sets, so the
 * properties should be loaded before those tasks start. Most lookups log failures and fall back to
 * empty, null or derived values, while the roles and lists lookups let errors reach whoever awaits
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.XPath;
using Pelvera.BrivoLix.Core.Utilities;
using Pelvera.SharePoint.Core.Utilities;
using Pelvera.Windows.Logging;
using static Pelvera.BrivoLix.Core.Utilities.ConstantsResources;
using static Pelvera.BrivoLix.Core.SharePoint.SPUri;

namespace Pelvera.BrivoLix.Core.SharePoint
{
    public class SPWebCache
    {
        /// <summary>
        /// The constructor builds seven initializers. Each wraps one private Get...Async method and
        /// is created with PublicationOnly mode, and the public task properties return their Value.
        /// </summary>
        private readonly Pelvera.SharePoint.Core.Utilities.AsyncLazy<List<SPRoleCache>>
            _rolesInitializer;

        private readonly Pelvera.SharePoint.Core.Utilities.AsyncLazy<string>
            _webTimeZoneInitializer;

        private readonly Pelvera.SharePoint.Core.Utilities.AsyncLazy<System.TimeZoneInfo>
            _webTimeZoneInfoInitializer;

        private readonly Pelvera.SharePoint.Core.Utilities.AsyncLazy<List<WebTemplateInfo>>
            _webTemplatesInfoInitializer;

        private readonly Pelvera.SharePoint.Core.Utilities.AsyncLazy<List<ListTemplateInfo>>
            _listTemplatesInfoInitializer;

        private readonly Pelvera.SharePoint.Core.Utilities.AsyncLazy<int>
            _localeIdInitializer;

        private readonly Pelvera.SharePoint.Core.Utilities.AsyncLazy<IList<Pelvera.SharePoint.Core.SPListCache>>
            _listsInitializer;

        private readonly SPOnlineClaimsContext _context;
        /// <summary>
        /// The web URL's AbsolutePath, trimmed of a trailing slash, is the path that every request
        /// address built in this class is formatted with.
        /// </summary>
        private readonly Uri _url;

        /// <summary>
        /// The properties are loaded by MountAsync; the lazy values are fetched on first access,
        /// after that.
        /// </summary>
        public SPWebCache(SPOnlineClaimsContext context, Uri url)
        {
            _context = context;
            _url = url;

            _webTimeZoneInitializer =
                new Pelvera.SharePoint.Core.Utilities.AsyncLazy<string>(() => GetTimeZoneDescriptionAsync(),
                    System.Threading.LazyThreadSafetyMode.PublicationOnly);

            // The TimeZoneInfo factory awaits the description initializer's Value instead of
            // making a request of its own.
            _webTimeZoneInfoInitializer =
                new Pelvera.SharePoint.Core.Utilities.AsyncLazy<System.TimeZoneInfo>(() => GetTimeZoneInfoAsync(),
                    System.Threading.LazyThreadSafetyMode.PublicationOnly);

            _rolesInitializer =
                new Pelvera.SharePoint.Core.Utilities.AsyncLazy<List<SPWebCache.SPRoleCache>>(() => GetRolesAsync(),
                    System.Threading.LazyThreadSafetyMode.PublicationOnly);

            _webTemplatesInfoInitializer =
                new Pelvera.SharePoint.Core.Utilities.AsyncLazy<List<WebTemplateInfo>>(() => GetWebTemplatesAsync(),
                    System.Threading.LazyThreadSafetyMode.PublicationOnly);

            _listTemplatesInfoInitializer =
                new Pelvera.SharePoint.Core.Utilities.AsyncLazy<List<ListTemplateInfo>>(() => GetListTemplatesAsync(),
                    System.Threading.LazyThreadSafetyMode.PublicationOnly);

            _localeIdInitializer =
                new Pelvera.SharePoint.Core.Utilities.AsyncLazy<int>(() => GetLocaleIdAsync(),
                    System.Threading.LazyThreadSafetyMode.PublicationOnly);

            _listsInitializer =
                new Pelvera.SharePoint.Core.Utilities.AsyncLazy<IList<Pelvera.SharePoint.Core.SPListCache>>(() => GetListsAsync(),
                    System.Threading.LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// Builds the cache from a document the caller already holds, so no MountAsync request is
        /// needed for the basic properties. The document must have the entry layout that
        /// LoadProperties reads.
        /// </summary>
        public SPWebCache(SPOnlineClaimsContext context, Uri url, XPathDocument document) : this(context, url)
        {
            LoadProperties(document);
        }

        public async Task MountAsync()
        {
            // Web is the format string from SPUri, brought in by the using static directive;
            // unlike the site cache, these awaits do not use ConfigureAwait(false).
            string constructedUri = string.Format(Web, _url.AbsolutePath.TrimEnd('/'));
            XPathDocument document = await _context.GetDocumentAsync(constructedUri, true);

            LoadProperties(document);
        }

        /// <summary>
        /// There is no catch here, so a failed request or an exception while reading an entry
        /// faults the task that RoleDefinitions returns.
        /// </summary>
        private async Task<List<SPRoleCache>> GetRolesAsync()
        {
            string constructedUri = string.Format(SPUri.RoleDefinitions, _url.AbsolutePath.TrimEnd('/'));
            XPathDocument document = await _context.GetDocumentAsync(constructedUri, true);

            XPathNodeIterator roleDefinitions = document.CreateNavigator()
                .Select(DefaultEntry, SPOnlineClaimsContext.DefaultNamespaces);

            List<SPRoleCache> roleCache = new List<SPRoleCache>();

            // Every entry in the feed becomes one SPRoleCache, in document order.
            foreach (XPathNavigator role in roleDefinitions)
            {
                roleCache.Add(new SPRoleCache(role));
            }

            return roleCache;
        }

        private async Task<List<WebTemplateInfo>> GetWebTemplatesAsync()
        {
            List<WebTemplateInfo> webTemplates = new List<WebTemplateInfo>();

            try
            {
                // The first request is formatted with WebLanguage. Before the properties are
                // loaded that value is null, which string.Format writes as an empty string.
                string constructedUri = string.Format(WebTemplateApi, _url.AbsolutePath.TrimEnd('/'), WebLanguage);
                XPathDocument document = await _context.GetDocumentAsync(constructedUri, true);

                foreach (XPathNavigator templateElements in
                    document.CreateNavigator().Select(DefaultEntry, SPOnlineClaimsContext.DefaultNamespaces))
                {
                    // An entry that cannot be read is logged and skipped, so the remaining
                    // templates are still returned.
                    try
                    {
                        webTemplates.Add(new WebTemplateInfo(templateElements));
                    }
                    catch (Exception exception)
                    {
                        LogService.ActiveLogWriter.WriteError(Guid.Empty, DrivesWebTemplates,
                            GetWebTemplateInfoExceptionFirst, exception.Message);
                    }
                }

                // An empty result, whether from no entries or from every entry failing, triggers a
                // second request. WebLanguage is passed again, and string.Format ignores it if the
                // format has no placeholder for it.
                if (webTemplates.Count() == 0)
                {
                    constructedUri = string.Format(WebTemplateApiWOLanguage, _url.AbsolutePath.TrimEnd('/'),
                        WebLanguage);
                    XPathDocument documents = await _context.GetDocumentAsync(constructedUri, true);

                    foreach (XPathNavigator templateElements in
                        documents.CreateNavigator().Select(DefaultEntry, SPOnlineClaimsContext.DefaultNamespaces))
                    {
                        try
                        {
                            webTemplates.Add(new WebTemplateInfo(templateElements));
                        }
                        catch (Exception exception)
                        {
                            LogService.ActiveLogWriter.WriteError(Guid.Empty, DrivesWebTemplates,
                                GetWebTemplateInfoExceptionFirst, exception.Message);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // A failed request ends the method here, and it returns whatever templates were
                // collected so far, which may be none.
                LogService.ActiveLogWriter.WriteError(Guid.Empty, DrivesWebTemplates,
                    GetWebTemplateInfoException, exception.Message);
            }

            return webTemplates;
        }

        /// <summary>
        /// Same pattern as the web templates, but with a single request and no second attempt; the
        /// result is empty if that request fails.
        /// </summary>
        private async Task<List<ListTemplateInfo>> GetListTemplatesAsync()
        {
            List<ListTemplateInfo> listTemplates = new List<ListTemplateInfo>();

            try
            {
                string constructedUri = string.Format(ListTemplateApi, _url.AbsolutePath.TrimEnd('/'));
                XPathDocument document = await _context.GetDocumentAsync(constructedUri, true);

                foreach (XPathNavigator templateElements in
                    document.CreateNavigator().Select(DefaultEntry, SPOnlineClaimsContext.DefaultNamespaces))
                {
                    try
                    {
                        listTemplates.Add(new ListTemplateInfo(templateElements));
                    }
                    catch (Exception exception)
                    {
                        LogService.ActiveLogWriter.WriteError(Guid.Empty,
                            DrivesWebTemplates,
                            GetWebTemplateInfoException, exception.Message);
                    }
                }
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, DrivesWebTemplates,
                    GetListTemplateInfoException, exception.Message);
            }

            return listTemplates;
        }

        /// <summary>
        /// Reads only the first entry. Each value goes through EnsureAvailability with a key or
        /// message constant, and an Id that is not a GUID makes new Guid throw before the later
        /// properties are assigned.
        /// </summary>
        private void LoadProperties(XPathDocument document)
        {
            XPathNavigator rootElement =
                document.CreateNavigator().SelectSingleNode(DefaultEntry, SPOnlineClaimsContext.DefaultNamespaces);

            ID = new Guid(rootElement.SelectSingleNode(SpXPath.Id, SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(Reserved.AvailabilityException)
                .GetNodeValueOrEmpty());

            Url =
                rootElement.SelectSingleNode(SpXPath.ApplicationUrl, SPOnlineClaimsContext.DefaultNamespaces)
                    .EnsureAvailability(SpXPath.ApplicationUrl)
                    .GetNodeValueOrEmpty();

            ServerRelativeUrl =
                rootElement.SelectSingleNode(SpXPath.ServerRelativeUrl, SPOnlineClaimsContext.DefaultNamespaces)
                    .EnsureAvailability(Reserved.AvailabilityException)
                    .GetNodeValueOrEmpty();

            Title = rootElement.SelectSingleNode(SpXPath.Title, SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(SpXPath.Title)
                .GetNodeValueOrEmpty();

            UIVersion = rootElement.SelectSingleNode(SpXPath.UIVersionString, SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(SpXPath.UIVersionString)
                .GetNodeValueOrEmpty();

            WebTemplate = rootElement.SelectSingleNode(SpXPath.WebTemplate, SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(SpXPath.WebTemplate)
                .GetNodeValueOrEmpty();

            // WebLanguage is kept as text; the web-template request and the locale fallback both
            // depend on it.
            WebLanguage = rootElement.SelectSingleNode(SpXPath.WebLanguage, SPOnlineClaimsContext.DefaultNamespaces)
                .EnsureAvailability(SpXPath.WebLanguage)
                .GetNodeValueOrEmpty();
        }

        public string Title { get; private set; }

        public string UIVersion { get; private set; }

        public string Url { get; private set; }

        public string ServerRelativeUrl { get; private set; }

        public Guid ID { get; private set; }

        public string WebTemplate { get; private set; }

        public string WebLanguage { get; private set; }

        /// <summary>
        /// Awaiting this rethrows any failure from the roles request, because GetRolesAsync has no
        /// catch.
        /// </summary>
        public Task<List<SPRoleCache>> RoleDefinitions => _rolesInitializer.Value;

        public Task<string> WebTimeZoneDescription => _webTimeZoneInitializer.Value;

        public SPOnlineClaimsContext Context => _context;

        private async Task<string> GetTimeZoneDescriptionAsync()
        {
            string timeZoneDescription;
            try
            {
                // This description is what TimeZone is built on; any failure yields an empty
                // string instead of null.
                string constructUri = string.Format(SpSiteTimeZone, _url.AbsolutePath.TrimEnd('/'));
                XPathDocument document = await _context.GetDocumentAsync(constructUri, true);

                timeZoneDescription =
                    document
                        .CreateNavigator()
                        .SelectSingleNode(DefaultEntry, SPOnlineClaimsContext.DefaultNamespaces)
                        .SelectSingleNode(Description, SPOnlineClaimsContext.DefaultNamespaces)
                        .GetNodeValueOrEmpty();
            }
            catch (Exception exception)
            {
                // ID is Guid.Empty here if the properties were never loaded, since that is the
                // default of a Guid.
                LogService.ActiveLogWriter.WriteError(ID,
                    DrivesWebTemplates,
                    GetTimeZoneDescriptionException,
                    exception.Message);

                timeZoneDescription = string.Empty;
            }

            return timeZoneDescription;
        }

        private async Task<System.TimeZoneInfo> GetTimeZoneInfoAsync()
        {
            System.TimeZoneInfo timeZone = null;
            try
            {
                var webTimeZone =
                    await (_webTimeZoneInitializer.Value);
                // Each system zone's DisplayName is compared, ignoring case, with both the
                // description minus SpTime and the description as returned. The first zone
                // matching either wins, and null means nothing matched or a step threw.
                string normalizedTimeZone = webTimeZone.Replace(SpTime, string.Empty);
                var timeZones = System.TimeZoneInfo.GetSystemTimeZones();

                timeZone = timeZones
                    .FirstOrDefault(z => z.DisplayName.Equals(normalizedTimeZone,
                                             StringComparison.InvariantCultureIgnoreCase) ||
                                         z.DisplayName.Equals(webTimeZone,
                                             StringComparison.InvariantCultureIgnoreCase));
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteError(ID,
                    DrivesWebTemplates,
                    GetTimeZoneInfoException,
                    exception.Message);
            }
            return timeZone;
        }

        /// <summary>
        /// Resolves to null, not a fault, when no local zone matches or the lookup fails, so
        /// callers must check it before converting times.
        /// </summary>
        public Task<System.TimeZoneInfo> TimeZone => _webTimeZoneInfoInitializer.Value;

        /// <summary>
        /// A failed request does not fault this task; an empty list means either no templates or a
        /// logged error.
        /// </summary>
        public Task<List<WebTemplateInfo>> WebTemplates => _webTemplatesInfoInitializer.Value;

        public Task<List<ListTemplateInfo>> ListTemplates => _listTemplatesInfoInitializer.Value;

        /// <summary>
        /// The locale of the web's regional settings, which dates and numbers are shown in.
        /// </summary>
        public Task<int> LocaleId => _localeIdInitializer.Value;

        /// <summary>
        /// Every list of the web, hidden ones too, read once.
        /// </summary>
        public Task<IList<Pelvera.SharePoint.Core.SPListCache>> Lists => _listsInitializer.Value;

        /// <summary>
        /// The list with the given id, read afresh on every call; a list the web does not hold fails
        /// like any refused request.
        /// </summary>
        public async Task<Pelvera.SharePoint.Core.SPListCache> GetListByIdAsync(Guid id)
        {
            // The list starts with this web as parent and only the id; its MountAsync then fills
            // it with a request of its own.
            Pelvera.SharePoint.Core.SPListCache list = new Pelvera.SharePoint.Core.SPListCache(_context, this, id);
            await list.MountAsync();
            return list;
        }

        private const string GetLocaleIdException = "Unable to read the web's regional settings.";

        private async Task<int> GetLocaleIdAsync()
        {
            try
            {
                // RegionalSettings comes from the list resources class and is formatted with the
                // same trimmed web path.
                string constructedUri = string.Format(Pelvera.SharePoint.Core.SPListResources.RegionalSettings, _url.AbsolutePath.TrimEnd('/'));
                XPathDocument document = await _context.GetDocumentAsync(constructedUri, true);

                // ValueAsInt throws FormatException when LocaleId is not an integer, and that,
                // like a failed request, falls into the catch.
                return document.CreateNavigator()
                    .SelectSingleNode(DefaultEntry, SPOnlineClaimsContext.DefaultNamespaces)
                    .SelectSingleNode("d:LocaleId", SPOnlineClaimsContext.DefaultNamespaces)
                    .EnsureAvailability(Reserved.AvailabilityException)
                    .ValueAsInt;
            }
            catch (Exception exception)
            {
                // Without regional settings the web's language stands for its locale.
                LogService.ActiveLogWriter.WriteError(ID, DrivesWebTemplates, GetLocaleIdException, exception.Message);
                int language;
                // A WebLanguage of "1031" gives 1031; a null, empty or non-numeric WebLanguage
                // gives 0.
                return int.TryParse(WebLanguage, out language) ? language : 0;
            }
        }

        private async Task<IList<Pelvera.SharePoint.Core.SPListCache>> GetListsAsync()
        {
            // Each m:properties node found becomes an SPListCache with this web as its parent.
            // Failures are not caught and fault the Lists task.
            string constructedUri = string.Format(Pelvera.SharePoint.Core.SPListResources.Lists, _url.AbsolutePath.TrimEnd('/'));
            XPathDocument document = await _context.GetDocumentAsync(constructedUri, true);

            List<Pelvera.SharePoint.Core.SPListCache> lists = new List<Pelvera.SharePoint.Core.SPListCache>();
            foreach (XPathNavigator properties in document.CreateNavigator()
                .Select("/feed/entry/content/m:properties", SPOnlineClaimsContext.DefaultNamespaces))
            {
                lists.Add(new Pelvera.SharePoint.Core.SPListCache(_context, this, properties));
            }
            return lists;
        }


        /// <summary>
        /// Snapshot of one role-definition entry, copied into public fields when it is constructed.
        /// </summary>
        public sealed class SPRoleCache
        {
            public string Id;
            public string Title;
            public string Name;
            public string Description;
            public long PermissionMask;
            public bool Hidden;
            public string Order;
            public string Type;

            public SPRoleCache(XPathNavigator role)
            {
                // Id, Hidden, Order, Type and Name go through EnsureAvailability, while the two
                // mask parts below are read directly with ValueAsLong.
                Id = role.SelectSingleNode(SpXPath.Id, SPOnlineClaimsContext.DefaultNamespaces)
                    .EnsureAvailability(SpXPath.Id)
                    .GetNodeValueOrEmpty();

                Hidden = role.SelectSingleNode(RoleDefinitionHidden, SPOnlineClaimsContext.DefaultNamespaces)
                    .EnsureAvailability(RoleDefinitionHidden)
                    .ValueAsBoolean;

                Order = role.SelectSingleNode(RoleDefinitionOrder, SPOnlineClaimsContext.DefaultNamespaces)
                    .EnsureAvailability(RoleDefinitionOrder)
                    .Value;

                Type = role.SelectSingleNode(RoleDefinitionType, SPOnlineClaimsContext.DefaultNamespaces)
                    .EnsureAvailability(RoleDefinitionType)
                    .Value;

                Name = role.SelectSingleNode(ConstantsResources.Name, SPOnlineClaimsContext.DefaultNamespaces)
                    .EnsureAvailability(ConstantsResources.Title)
                    .Value;

                long mask1 = role.SelectSingleNode(RoleDefinitionPermissionMask1, SPOnlineClaimsContext.DefaultNamespaces)
                    .ValueAsLong;

                long mask2 = role.SelectSingleNode(RoleDefinitionPermissionMask2, SPOnlineClaimsContext.DefaultNamespaces)
                    .ValueAsLong;

                // The first part fills the upper 32 bits and the second the lower bits: mask1 1
                // and mask2 3 give 0x100000003, which is 4294967299.
                PermissionMask = (mask1 << 32) | mask2;

                // Type is matched as text against constant role-type labels. A recognised type
                // gets a fixed title and description from the resources, and any other type takes
                // them from the entry itself.
                switch (Type)
                {
                    case RoleTypeReader:
                        Title = SPReader;
                        Description = RoleTypeReaderDescription;
                        break;

                    case RoleTypeContributor:
                        Title = SPContributor;
                        Description = RoleTypeContributorDescription;
                        break;

                    case RoleTypeWebDesigner:
                        Title = SPWebDesigner;
                        Description = RoleTypeWebDesignDescription;
                        break;

                    case RoleTypeAdministrator:
                        Title = SPSiteAdmin;
                        Description = RoleTypeAdministratorDescription;
                        break;

                    case RoleTypeRestrictedReader:
                        Title = SPRestrictedReader;
                        Description = RoleRestrictedReaderDescription;
                        break;

                    case RoleTypeQuickEditor:
                        Title = SPQuickEditor;
                        Description = RoleTypeQuickEditorDescription;
                        break;

                    default:
                        // For an unrecognised type the title is the Name node's text again, and
                        // the description is the entry's own Description value.
                        Title =
                            role
                                .SelectSingleNode(ConstantsResources.Name,
                                    SPOnlineClaimsContext.DefaultNamespaces)
                                .GetNodeValueOrEmpty();

                        Description =
                            role
                                .SelectSingleNode(ConstantsResources.Description,
                                    SPOnlineClaimsContext.DefaultNamespaces)
                                .GetNodeValueOrEmpty();
                        break;
                }
            }
        }
    }
}
