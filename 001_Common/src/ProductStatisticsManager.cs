/*
 * Tracks how many distinct sites have been processed and compares that count with the licensed
 * number of units. Load and Save move the site list and total to and from an encrypted state file
 * in the machine-wide program data folder. A named system semaphore with a single slot makes
 * concurrent processes take turns with that file. Callers load first, record each site with
 * UpdateSitesProcessed, check CanProceed, and save to persist the new total.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Xml.Serialization;
using System.Collections.Generic;
using Pelvera.Windows.Logging;

namespace Common
{
    public class ProductStatisticsManager : IDisposable
    {
        /// <summary>
        /// A named semaphore with one slot acts as a lock shared by every process in the session
        /// that opens the same name.
        /// </summary>
        private readonly Semaphore _gateway;
        private readonly string _gatewayName;
        private static readonly string _statisticsFilePath;
        private long _totalSites;
        /// <summary>
        /// Copied from Product only inside Load. Before Load, or if the license changes later,
        /// CanProceed uses the value from the last successful load.
        /// </summary>
        private volatile bool _unlimitedBytesAllowed;

        public double TotalSites
        {
            get
            {
                return (double)_totalSites;
            }
        }
        static ProductStatisticsManager()
        {
            _statisticsFilePath = Path.Combine(Product.CommonApplicationDataFolderPath, "BrivolixMM.state");
        }

        private List<string> _sites = new List<string>();
        public ProductStatisticsManager()
        {
            SemaphoreSecurity semaphoreSecurity = new SemaphoreSecurity();

            // Grants every account full control, so processes running under other users can open
            // the same named semaphore.
            semaphoreSecurity.SetAccessRule(new SemaphoreAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), SemaphoreRights.FullControl, AccessControlType.Allow));
            _gatewayName = "BrivolixMM";

            bool isCreatedNew;
            _gateway = new Semaphore(1, 1, _gatewayName, out isCreatedNew, semaphoreSecurity);

            LogService.Trace(() =>
            {
                LogService.ActiveLogWriter.WriteLine(Guid.Empty, nameof(ProductStatisticsManager), "Constructor", isCreatedNew ? "Gateway is created afresh" : "Gateway already exists");
            });
        }

        /// <summary>
        /// Returns false and leaves the previous counters in place when anything fails.
        /// DeserializeSecured returns null on a bad or unreadable file, so the TotalSites access
        /// throws and ends up in the catch below.
        /// </summary>
        public bool Load()
        {
            var status = true;

            try
            {
                _gateway.WaitOne();

                ProductStatistics statistics = null;

                if (File.Exists(_statisticsFilePath))
                {
                    statistics = XmlSerializationManager<ProductStatistics>.DeserializeSecured(_statisticsFilePath);
                }
                else
                {
                    // With no state file the counters start at zero, and the file is not created
                    // until Save runs.
                    statistics = new ProductStatistics();
                }

                _unlimitedBytesAllowed = Product.UnlimitedUnitsPurchased;

                _totalSites = statistics.TotalSites;
                _sites = statistics.Sites;
            }
            catch (Exception e)
            {
                status = false;

                LogService.ActiveLogWriter.WriteError(Guid.Empty, nameof(ProductStatisticsManager), nameof(Load), e.Message);
            }
            finally
            {
                _gateway.Release();
            }

            return status;
        }

        /// <summary>
        /// SerializeSecured logs and swallows its own write failures, so a true result does not
        /// prove that the file was written.
        /// </summary>
        public bool Save()
        {
            var status = true;

            try
            {
                var statistics = new ProductStatistics();
                statistics.TotalSites = _totalSites;
                statistics.Sites = _sites;

                _gateway.WaitOne();
                XmlSerializationManager<ProductStatistics>.SerializeSecured(statistics, _statisticsFilePath);

            }
            catch (Exception e)
            {
                status = false;

                LogService.ActiveLogWriter.WriteError(Guid.Empty, nameof(ProductStatisticsManager), nameof(Save), e.Message);
            }
            finally
            {
                _gateway.Release();
            }

            return status;
        }


        /// <summary>
        /// True when the total is within the licensed units. With one licensed unit, one processed
        /// site gives 1 &gt;= 1 and proceeds, while a second site gives 2 and stops. An unlimited
        /// purchase skips the check.
        /// </summary>
        public bool CanProceed
        {
            get
            {
                if (_unlimitedBytesAllowed) return true;

                var totalsites = Interlocked.Read(ref _totalSites);

                return ((double)Product.LicensedUnitsSites) >= (double)totalsites;
            }
        }

        /// <summary>
        /// Site names are matched case-insensitively, so Site1 and SITE1 count once. A repeated
        /// site returns the current total without incrementing it.
        /// </summary>
        public long UpdateSitesProcessed(string siteURL)
        {
            if (_sites.Contains(siteURL, StringComparer.OrdinalIgnoreCase))
                return Interlocked.Read(ref _totalSites);

            _sites.Add(siteURL);
            return Interlocked.Increment(ref _totalSites);
        }

        /// <summary>
        /// Closes only this process's handle. The named semaphore stays available to other
        /// processes that still hold it open.
        /// </summary>
        public void Dispose()
        {
            if (_gateway != null)
            {
                _gateway.Close();
                _gateway.Dispose();
            }
        }

        public static string StatisticsFilePath
        {
            get { return _statisticsFilePath; }
        }
    }

    /// <summary>
    /// Holds the data written to the state file. XmlSerializer calls the constructor first, so
    /// elements missing from the file keep these defaults.
    /// </summary>
    [Serializable]
    [XmlType("ProductStatistics", Namespace = "http://schemas.vendor.example/brivolix365/productstatistics/")]
    public class ProductStatistics
    {
        public ProductStatistics()
        {
            InstalledDate = DateTime.Now;
            TotalSites = 0L;
            Sites = new List<string>();
        }

        [XmlElement]
        public DateTime InstalledDate { get; set; }
        [XmlElement]
        public long TotalSites { get; set; }
        [XmlElement]
        public List<string> Sites { get; set; }
    }
}
