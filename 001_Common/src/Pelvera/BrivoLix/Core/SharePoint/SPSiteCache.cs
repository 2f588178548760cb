/*
 * Reads a SharePoint site's identity and storage quota through a shared claims context, and grants
 * or revokes site-admin rights on a site for that context's login. MountAsync and GetSiteQuota
 * each fetch an XML document from an address built from the web's server-relative path, then copy
 * its values into private-set properties. IsQuotaExceeded works only from the quota values, so it
 * sees zeros until GetSiteQuota has run. The admin calls open their own client context per call
 * and report a failed query through the return value and a message.
 */
using System.Threading.Tasks;
using System.Xml.XPath;
using Microsoft.Online.SharePoint.TenantAdministration;
using Pelvera.BrivoLix.Core.Utilities;
using Pelvera.Windows.Logging;
using static Pelvera.BrivoLix.Core.Utilities.ConstantsResources;
using System;

namespace Pelvera.BrivoLix.Core.SharePoint
{
    public class SPSiteCache
    {
        /// <summary>
        /// Supplies the web path, the document requests, the login name and new client contexts,
        /// and is handed back to callers through Context.
        /// </summary>
        private readonly SPOnlineClaimsContext _context;

        public SPSiteCache(SPOnlineClaimsContext context)
        {
            _context = context;
        }

        public async Task MountAsync()
        {
            // TrimEnd('/') turns a path such as "/sites/a/" into "/sites/a" and a root "/" into an
            // empty string before it is placed in the SiteProperties format.
            string constructedUri = string.Format(SPUri.SiteProperties,
                _context.Web.ServerRelativeUrl.TrimEnd('/'));
            // ConfigureAwait(false) means LoadProperties may run on a pool thread instead of the
            // caller's context, so the properties can be set on another thread.
            XPathDocument document = await _context.GetDocumentAsync(constructedUri, true).ConfigureAwait(false);
            LoadProperties(document);
        }

        public async Task GetSiteQuota()
        {
            var constructedUri = string.Format(SPUri.SiteQuota,
                _context.Web.ServerRelativeUrl.TrimEnd('/'));
            XPathDocument document = await _context.GetDocumentAsync(constructedUri, true).ConfigureAwait(false);
            LoadQuotaProperties(document);
        }

        private void LoadProperties(XPathDocument document)
        {
            XPathNavigator element =
                document.CreateNavigator().SelectSingleNode(DefaultEntry, SPOnlineClaimsContext.DefaultNamespaces);

            // new Guid throws FormatException for text that is not a GUID, including an empty
            // value, so a blank Id stops the load before Url and ServerRelativeUrl are assigned.
            ID = new Guid(
                element
                    .SelectSingleNode(SpXPath.Id, SPOnlineClaimsContext.DefaultNamespaces)
                    .EnsureAvailability(Reserved.AvailabilityException)
                    .GetNodeValueOrEmpty());

            Url =
                element
                    .SelectSingleNode(SpXPath.ApplicationUrl, SPOnlineClaimsContext.DefaultNamespaces)
                    .EnsureAvailability(SpXPath.ApplicationUrl)
                    .GetNodeValueOrEmpty();

            ServerRelativeUrl =
                element
                    .SelectSingleNode(SpXPath.ServerRelativeUrl, SPOnlineClaimsContext.DefaultNamespaces)
                    .EnsureAvailability(Reserved.AvailabilityException)
                    .GetNodeValueOrEmpty();
        }

        private void LoadQuotaProperties(XPathDocument document)
        {
            XPathNavigator element =
                document.CreateNavigator().SelectSingleNode(SpXPath.Quota, SPOnlineClaimsContext.DefaultNamespaces);

            // A value that fails to parse, such as an empty string, becomes 0 instead of an error,
            // so Storage reads 0 both for an empty quota and for an unreadable one.
            long storage = long.TryParse(
                    element
                        .SelectSingleNode(SpXPath.Storage, SPOnlineClaimsContext.DefaultNamespaces)
                        .EnsureAvailability(Reserved.AvailabilityException)
                        .GetNodeValueOrEmpty(),
                    out storage)
                ? storage
                : default(long);
            Storage = storage;

            // A zero or unparsable percentage leaves StoragePercentageUsed at 0, which makes
            // IsQuotaExceeded report no overflow at all.
            double storagePercentageUsed = double.TryParse(
                    element
                        .SelectSingleNode(SpXPath.StoragePercentageUsed, SPOnlineClaimsContext.DefaultNamespaces)
                        .EnsureAvailability(Reserved.AvailabilityException)
                        .GetNodeValueOrEmpty(),
                    out storagePercentageUsed)
                ? storagePercentageUsed
                : default(double);
            StoragePercentageUsed = storagePercentageUsed;
        }

        public long Storage { get; private set; }
        public double StoragePercentageUsed { get; private set; }
        public string Url { get; private set; }
        public string ServerRelativeUrl { get; private set; }

        public Guid ID { get; private set; }

        public SPOnlineClaimsContext Context => _context;

        private bool SetSiteAdmin(string personalUrl, bool isGrant, out string errorMessage)
        {
            bool success = false;
            errorMessage = string.Empty;
            // The using block disposes the client context whether the query succeeded or threw.
            using (var ctx = _context.CreateClientContext())
            {
                try
                {
                    // The change is only queued on the Tenant object until ExecuteQuery sends it,
                    // so a server-side refusal surfaces on the next line and lands in the catch.
                    new Tenant(ctx).SetSiteAdmin(personalUrl, _context.LoginName, isGrant);
                    ctx.ExecuteQuery();
                    success = true;
                }
                catch (Exception ex)
                {
                    // The exception text goes both to the caller through errorMessage and to the
                    // error log, and success stays false.
                    errorMessage = ex.Message;
                    LogService.ActiveLogWriter.WriteError(Guid.Empty, ModuleName, SPSiteCacheServerException,
                        errorMessage);
                }
            }
            return success;
        }

        /// <summary>
        /// Grants the context's login admin rights on the site at url; true means the query ran
        /// without an exception.
        /// </summary>
        public bool GrantSiteAdminAccess(string url, out string errorMessage)
        {
           return SetSiteAdmin(url, true, out errorMessage);
        }

        public bool RevokeSiteAdminAccess(string url, out string errorMessage)
        {
            return SetSiteAdmin(url, false, out errorMessage);
        }

        /// <summary>
        /// Decides whether adding totalSizeInBytes would pass the limit derived from Storage and
        /// StoragePercentageUsed; spaceneeded is the overshoot when it would, and 0 otherwise.
        /// </summary>
        public bool IsQuotaExceeded(double totalSizeInBytes, out double spaceneeded)
        {
            spaceneeded = default(double);
            try
            {
                // A zero ratio, which an unparsed or zero percentage leaves behind, skips the
                // check, so the division below never divides by zero.
                if (StoragePercentageUsed != 0)
                {
                    // The limit is usage divided by the used ratio: Storage 500 and
                    // StoragePercentageUsed 0.5 give allowedStorage 1000, and adding 600 makes
                    // 1100, which is over it.
                    double allowedStorage = Storage / StoragePercentageUsed;
                    if (Storage + totalSizeInBytes > allowedStorage)
                    {
                        // With the same numbers spaceneeded is 1100 - 1000, the overflow amount of
                        // 100.
                        spaceneeded = Storage + totalSizeInBytes - allowedStorage;
                        return true;
                    }
                    return false;
                }
                return false;
            }
            catch (Exception exception)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, ModuleName, SPDrivesIsQuotaExceededException,
                    exception.Message);
            }
            return false;
        }
    }
}
