/*
 * Keeps process-wide product, license and job details in static properties and works out the
 * folder layout under the shared Documents and program data locations. The static constructor
 * fills in default names, takes a timestamp once, and creates the shared user data folder.
 * InitializeLoggingService then creates the log and history folders, replaces the names with the
 * entry assembly's version details, and starts the log writer. Most path properties combine
 * strings on each read. Only ProjectsFolderPath creates its folder on demand. The license and
 * evaluation values are set internally by other code, and ProjectName is set publicly by callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Pelvera.Windows.Logging;

namespace Common
{
    public class Product
    {
        public const double UNLIMITED_UNITS = -1d;
        public const double DEFAULT_LICENSED_UNITS_SITES = 1d;
        /// <summary>
        /// Runs once before any member of Product is first used. If the folders cannot be created,
        /// the type fails to initialize, and every later use of Product throws.
        /// </summary>
        static Product()
        {
            JobId = Guid.Empty;
            ProjectName = String.Empty;
            // The timestamp is taken once per process as year-month-day, a dash, then
            // hour-minute-second. Every timestamp folder built in one run therefore points at the
            // same directory.
            TimeStamp = string.Format("{0:yyyyMMdd-HHmmss}", DateTime.Now);
            // With the default of one licensed unit, usage checks in ProductStatisticsManager
            // allow only a single site until the license sets another value.
            LicensedUnitsSites = DEFAULT_LICENSED_UNITS_SITES;
            UnlimitedUnitsPurchased = false;
            CommonUserDataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), @"Brivolix Metadata Manager");
            if (!Directory.Exists(CommonUserDataFolderPath))
            {
                Directory.CreateDirectory(CommonUserDataFolderPath);
            }

            // After this line the property points at the 2x subfolder, and every other user-data
            // path below is built from it.
            CommonUserDataFolderPath = Path.Combine(CommonUserDataFolderPath, "2x");
            if (!Directory.Exists(CommonUserDataFolderPath))
            {
                Directory.CreateDirectory(CommonUserDataFolderPath);
            }

            // These defaults apply only until RetrieveProductInformation runs inside
            // InitializeLoggingService, which replaces them.
            Name = "Brivolix";
            ShortName = "Brivolix";
            FullName = "Brivolix Metadata Manager";
            Version = "2.0";
            CopyRight = "Copyright © 2018 Pelvera Software Systems Private Limited. All rights reserved.";
            Contact = "Email: support@vendor.example   Web: www.vendor.example";
        }
        public static string Name
        {
            get;
            internal set;
        }
        public static string ShortName
        {
            get;
            internal set;
        }
        public static string FullName
        {
            get;
            internal set;
        }
        public static string Version
        {
            get;
            internal set;
        }
        public static string ShortVersion
        {
            get;
            internal set;
        }
        public static string ApplicationName
        {
            get;
            internal set;
        }
        public static string EditionName
        {
            get;
            internal set;
        }
        public static string Contact
        {
            get;
            internal set;
        }
        public static string CopyRight
        {
            get;
            internal set;
        }
        public static string CustomerName
        {
            get;
            internal set;
        }
        public static string EvalDayOnMessage
        {
            get;
            internal set;
        }
        public static string EvalMessage
        {
            get;
            internal set;
        }
        public static short EvalNthDay
        {
            get;
            internal set;
        }
        public static short EvalTotalPeriod
        {
            get;
            internal set;
        }
        public static EvalTypes EvalType
        {
            get;
            internal set;
        }
        public static bool IsEvalPeriodExpired
        {
            get;
            internal set;
        }
        public static bool IsEvalPeriodStarted
        {
            get;
            internal set;
        }
        public static string LicenseCount
        {
            get;
            internal set;
        }
        public static string LicenseDescription
        {
            get;
            internal set;
        }
        public static string LicenseDisplayName
        {
            get;
            internal set;
        }
        public static string LicenseEdition
        {
            get;
            internal set;
        }
        public static string LicenseType
        {
            get;
            internal set;
        }
        public static string ValidFromDate
        {
            get;
            internal set;
        }
        public static string ValidFromDisplayName
        {
            get;
            internal set;
        }
        public static string ValidUntilDate
        {
            get;
            internal set;
        }
        public static string ValidUntilDisplayName
        {
            get;
            internal set;
        }
        public static bool UnlimitedUnitsPurchased
        {
            get; internal set;
        }
        public static double LicensedUnitsSites
        {
            get;
            internal set;
        }
        public static bool IsMaintenanceExpired
        {
            get;
            internal set;
        }
        public static string MaintenanceStartDate
        {
            get;
            internal set;
        }
        public static string MaintenanceExpiryDate
        {
            get;
            internal set;
        }
        /// <summary>
        /// Must run before anything writes through LogService.ActiveLogWriter, because this is
        /// where the writer is created. On failure it shows a message box instead of logging and
        /// returns false.
        /// </summary>
        public static bool InitializeLoggingService()
        {
            var success = false;
            try
            {
                if (!Directory.Exists(CommonUserDataFolderPath))
                {
                    Directory.CreateDirectory(CommonUserDataFolderPath);
                }

                // The history and log folders are created here, not in the static constructor, so
                // they appear only when logging is initialized.
                if (!Directory.Exists(HistoriesFolderPath))
                {
                    Directory.CreateDirectory(HistoriesFolderPath);
                }

                if (!Directory.Exists(LogFolderPath))
                {
                    Directory.CreateDirectory(LogFolderPath);
                }

                // Runs before the dictionary is built so that the logged name and version come
                // from the entry assembly and not from the defaults.
                RetrieveProductInformation();
                var information = new Dictionary<string, string>();
                information.Add("Name", FullName);
                information.Add("Version", Version);
                information.Add("Common Folder Path", CommonUserDataFolderPath);
                information.Add("Log Folder Path", LogFolderPath);
                information.Add("Computer Name", Environment.MachineName);
                information.Add("64-bit OS", (Environment.Is64BitOperatingSystem ? "Yes" : "No"));
                // The log folder must already exist when this runs, which is why the folder checks
                // above come first.
                LogService.CreateLogWriter(LogFolderPath, ShortName, information);
                success = true;
            }
            catch (Exception e)
            {
                MessageBox.Show(String.Format("Unable to create a new log file due to the following error\n\n\n{0}", e.Message), 
                                                         "Log file creation failure", MessageBoxButtons.OK);
            }

            return success;
        }

        /// <summary>
        /// Directory of the running process's main executable, read fresh on every access.
        /// </summary>
        public static string ProgramFilesPath
        {
            get
            {
                return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            }
        }
        /// <summary>
        /// A separate tree under the machine-wide application data folder, not under
        /// CommonUserDataFolderPath. ProductStatisticsManager keeps its state file here.
        /// </summary>
        public static string CommonApplicationDataFolderPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Pelvera\Brivolix Metadata Manager\2x");
            }
        }
        public static string CommonUserDataFolderPath
        {
            get;
            internal set;
        }
        public static string RecentsLocation
        {
            get
            {
                return Path.Combine(CommonUserDataFolderPath, @"Recents.Xml");
            }
        }
        /// <summary>
        /// Unlike the other path properties, reading this one creates the Jobs folder if it is
        /// missing.
        /// </summary>
        public static string ProjectsFolderPath
        {
            get
            {
                var jobsFolderPath = Path.Combine(CommonUserDataFolderPath, @"Jobs");
                if (!Directory.Exists(jobsFolderPath))
                {
                    Directory.CreateDirectory(jobsFolderPath);
                }

                return jobsFolderPath;
            }
        }
        public static string HistoriesFolderPath
        {
            get
            {
                return Path.Combine(CommonUserDataFolderPath, @"JobHistory");
            }
        }
        public static string LogFolderPath
        {
            get
            {
                return Path.Combine(CommonUserDataFolderPath, @"Log");
            }
        }
        public static string SettingsFolderPath
        {
            get
            {
                return Path.Combine(CommonUserDataFolderPath, @"Settings");
            }
        }
        /// <summary>
        /// Path.Combine skips empty segments, so with the default empty ProjectName this is the
        /// history folder plus the timestamp. A null ProjectName makes Path.Combine throw
        /// ArgumentNullException.
        /// </summary>
        public static string TimestampFolder
        {
            get
            {
                return Path.Combine(HistoriesFolderPath, ProjectName, TimeStamp);
            }
        }
        public static string TimestampLogsFolder
        {
            get
            {
                return Path.Combine(TimestampFolder, "Logs");
            }
        }
        public static string TimestampSettingsFolder
        {
            get
            {
                return Path.Combine(TimestampFolder, "Settings");
            }
        }
        public static string TempFolder
        {
            get
            {
                return Path.Combine(CommonUserDataFolderPath, "Temp");
            }
        }
        public static Guid JobId
        {
            get;
            internal set;
        }
        public static String ProjectName
        {
            get;
            set;
        }
        public static String UserName
        {
            get;
            internal set;
        }
        public static String TargetPath
        {
            get;
            internal set;
        }
        public static string TimeStamp
        {
            get;
            private set;
        }
        private static void RetrieveProductInformation()
        {
            try
            {
                var version = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
                if (version != null)
                {
                    Name = version.ProductName;
                    ShortName = version.ProductName;
                    FullName = version.FileDescription;
                    Version = version.FileVersion;
                    ShortVersion = version.ProductMajorPart.ToString();
                    CopyRight = version.LegalCopyright;
                    Contact = "Email: support@vendor.example   Web: www.vendor.example";
                }
            }
            catch
            {
                Name = "Metadata Manager";
                ShortName = "Metadata Manager";
                FullName = "Metadata Manager";
                Version = "1.0";
                CopyRight = "Copyright © 2018 Pelvera Software Systems Private Limited. All rights reserved.";
                Contact = "Email: support@vendor.example   Web: www.vendor.example";
            }
        }

        /// <summary>
        /// Can serve as a certificate validation callback. It accepts a server certificate only
        /// when the check reports no policy errors at all.
        /// </summary>
        public static Boolean SSLValidationResultCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {

            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public static String IconFolderPath
        {
            get { return Path.Combine(CommonUserDataFolderPath, @"Icons"); }
        }

        public static String SourceIconFolderPath
        {
            get { return Path.Combine(IconFolderPath, "SourceIcons"); }
        }

        public static String TargetIconFolderPath
        {
            get { return Path.Combine(IconFolderPath, "TargetIcons"); }
        }
    }
}
