/*
 * Wraps a VssLicense component to activate the product, apply license keys and publish the
 * resulting license state onto Product, which supplies names and paths and also receives the
 * license fields. The constructor builds and activates _license. CheckLicense then reads the
 * evaluation status, copies the license details to Product through FetchLicenseInformation, and
 * uses CanProceed to decide whether use may continue. Activate applies a key together with two
 * files from the common application data folder, then rebuilds _license and checks again.
 * Product's license values are current only after CheckLicense has run.
 */
namespace Common {
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using Pelvera.Windows.Application;
    using Pelvera.Windows.Logging;
    using System.IO;

    public partial class ProductLicenseManager {
        /// <summary>
        /// Set false at the start of Activate and set true only when the CheckLicense that follows
        /// passes.
        /// </summary>
        private bool _isLicenseActivated = false;
        /// <summary>
        /// Starts as Expired, so CanProceed refuses until CheckLicense has read a status.
        /// </summary>
        private EvalTypes _evalType = EvalTypes.Expired;
        /// <summary>
        /// Replaced on each InitializeLicense call; all readers use the most recently created
        /// instance.
        /// </summary>
        private VssLicense _license;

        public ProductLicenseManager() {
            InitializeLicense();
        }

        /// <summary>
        /// Builds a fresh license component, gives it Product's paths and names, and activates it
        /// under the application name. Only after that does it set the trace file, which is
        /// LogFolderPath combined with ShortName plus ".txt".
        /// </summary>
        private void InitializeLicense() {
            _license = new VssLicense();
            if ((object)_license == null) {
                throw new NullReferenceException("Unable to create license component");
            }

            // Set the common application data folder path
            _license.CommonApplicationDataFolderPath = Product.CommonApplicationDataFolderPath;

            // Set pertinent license information
            _license.MainAssemblyName = Product.FullName;
            _license.SuiteName = Product.FullName;
            _license.ProductName = Product.Version;
            _license.CopyrightString = Product.CopyRight;

            // Activate the license
            bool silentActivation = false;
            _license.ActivateLicense(Product.ApplicationName, ref silentActivation);

            // Set the trace file path
            _license.TraceFilePath = Path.Combine(Product.LogFolderPath, string.Format("{0}.txt", Product.ShortName));
        }

        /// <summary>
        /// Applies a license key. result is cleared first, and _isLicenseActivated stays false
        /// unless every step succeeds. Any exception, including a missing Vss.cfg or Vss.lic file,
        /// ends in the error message box with activation still false.
        /// </summary>
        public void Activate(string key, ref string result) {
            bool silentActivation = false;
            VssLicense license = null;
            _isLicenseActivated = false;
            result = "";

            try {
                license = new VssLicense();
                if (license != null) {
                    license.CommonApplicationDataFolderPath = Product.CommonApplicationDataFolderPath;

                    license.MainAssemblyName = Product.FullName;
                    license.SuiteName = Product.ShortName;
                    license.ProductName = Product.Version;
                    license.CopyrightString = Product.CopyRight;
                    license.ActivateLicense(Product.ApplicationName, ref silentActivation);

                    // Both files are read from the common application data folder and passed along
                    // with the key; File.ReadAllText throws if either file is absent, and the
                    // catch below handles that.
                    string key1 = File.ReadAllText(Path.Combine(Product.CommonApplicationDataFolderPath, "Vss.cfg"));
                    string key2 = File.ReadAllText(Path.Combine(Product.CommonApplicationDataFolderPath, "Vss.lic"));
                    _license.SetLicenseByLicenseKey(false, key, key1, key2, ref result);

                    // _license is rebuilt and activated again before CheckLicense, so the status
                    // and the Product fields are read from a new instance after the key was
                    // applied.
                    InitializeLicense();
                    _isLicenseActivated = CheckLicense();
                    license = null;
                }
                else {
                    MessageBox.Show("Unable to create evaluation component", Product.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception) {
                MessageBox.Show("Unable to create evaluation component", Product.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Refreshes _evalType and the Product license fields, then returns CanProceed. On an
        /// exception it logs the message and returns false, and any field not yet written keeps its
        /// old value.
        /// </summary>
        public bool CheckLicense() {
            try {
                _evalType = _license.GetEvaluationStatus(Product.ShortName, Product.Version, 1);
                FetchLicenseInformation();
                return CanProceed;
            }
            catch (Exception error) {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "ProductLicenseManager", "CheckLicense", error.Message);
            }

            return false;
        }

        /// <summary>
        /// Expired never proceeds. Eval, NFRLicense and Consulting proceed only while
        /// Product.IsEvalPeriodExpired is false. Full, MultiServer and any other value always
        /// proceed. For example, Consulting with an expired period gives false, while Full with an
        /// expired period gives true.
        /// </summary>
        private bool CanProceed {
            get {
                switch (_evalType) {
                    case EvalTypes.Expired:
                        return false;
                    case EvalTypes.Eval:
                    case EvalTypes.NFRLicense:
                    case EvalTypes.Consulting:
                        return !Product.IsEvalPeriodExpired;
                }

                return true;
            }
        }

        /// <summary>
        /// Copies the license component's state onto Product; _evalType must already be set, as
        /// CheckLicense does first.
        /// </summary>
        private void FetchLicenseInformation() {
            // evaluation
            Product.EvalType = _evalType;
            Product.IsEvalPeriodStarted = _license.IsEvalPeriodStarted;
            Product.IsEvalPeriodExpired = _license.IsEvalPeriodExpired;

            // license type
            Product.LicenseType = _license.LicenseType;
            Product.LicenseDescription = _license.LicenseName;
            Product.LicenseDisplayName = _license.ServerLicenseType;
            Product.CustomerName = _license.CustomerName;
            Product.LicenseEdition = _license.ProductVersion;
            Product.EvalTotalPeriod = _license.EvalTotalPeriod;
            Product.EvalNthDay = _license.EvalNthDay;

            Product.EvalMessage = string.Format("This is a {0}-day evaluation version of {1}.", Product.EvalTotalPeriod, Product.FullName);
            // Example: EvalTotalPeriod 30 and EvalNthDay 5 give "You are on day '5' of your '30'
            // day evaluation period."
            Product.EvalDayOnMessage = string.Format("You are on day '{0}' of your '{1}' day evaluation period.", Product.EvalNthDay, Product.EvalTotalPeriod);

            // license date
            Product.ValidFromDate = _license.ValidFromDate;
            // Blank captions fall back to the fixed labels "Valid From" and "Valid Until".
            Product.ValidFromDisplayName = string.IsNullOrWhiteSpace(_license.ValidFromCaption) ? "Valid From" : _license.ValidFromCaption;
            Product.ValidUntilDate = _license.ValidUntilDate;
            Product.ValidUntilDisplayName = string.IsNullOrWhiteSpace(_license.ValidUntilCaption) ? "Valid Until" : _license.ValidUntilCaption;
            Product.LicenseCount = _license.LicensedUnits;
            // Both branches read the same start and expiry dates; only the expired flag differs.
            // Any exception here is swallowed, so the maintenance fields may be unset or only
            // partly updated while the method carries on.
            try {
                // maintsub contents
                if (_license.IsMaintExpiredEx(String.Empty)) {
                    Product.IsMaintenanceExpired = true;
                    Product.MaintenanceStartDate = _license.GetMaintStartDtEx(String.Empty);
                    Product.MaintenanceExpiryDate = _license.GetMaintExpiryDtEx(String.Empty);
                }
                else {
                    Product.IsMaintenanceExpired = false;
                    Product.MaintenanceStartDate = _license.GetMaintStartDtEx(String.Empty);
                    Product.MaintenanceExpiryDate = _license.GetMaintExpiryDtEx(String.Empty);
                }
            }
            catch (Exception) {
            }

            // license content
            try {
                // No content information means one site.
                if (_license.LicenseContentInformation == null) {
                    Product.LicensedUnitsSites = 1;
                }
                else {
                    var licenseInformation = _license.LicenseContentInformation;
                    // Entries are scanned in order, and later ones overwrite the unlimited flag.
                    // With "users"="Unlimited" followed by "sites"="5", the first entry sets
                    // UnlimitedUnitsPurchased true and sites -1; the second resets the flag to
                    // false, sets sites to 5 and stops the loop. If there is no "sites" key and no
                    // blank or Unlimited value, LicensedUnitsSites is never written.
                    foreach (KeyValuePair<string, string> keyValuePair in licenseInformation) {
                        string keyValue = keyValuePair.Value;
                        // A blank value counts as unlimited, as does "Unlimited" in any letter
                        // case; -1 marks unlimited sites.
                        if (string.IsNullOrWhiteSpace(keyValue) || string.Equals(keyValue, "Unlimited", StringComparison.InvariantCultureIgnoreCase)) {
                            Product.UnlimitedUnitsPurchased = true;
                            Product.LicensedUnitsSites = -1;
                        }
                        else {
                            Product.UnlimitedUnitsPurchased = false;
                            double totalLicensedUnits = 1;
                            if (keyValuePair.Key == "sites") {
                                // Parsed with the invariant culture and any number style, so "25"
                                // gives 25; text such as "abc" fails to parse and falls back to 1.
                                if (double.TryParse(keyValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out totalLicensedUnits)) {
                                    Product.LicensedUnitsSites = totalLicensedUnits;
                                }
                                else {
                                    Product.LicensedUnitsSites = 1;
                                }
                                // The first "sites" entry ends the scan, and entries after it are
                                // ignored.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception error) {
                // Any failure while reading the content resets sites to one and logs the message.
                Product.LicensedUnitsSites = 1;
                LogService.ActiveLogWriter.WriteError(Guid.Empty, "LicenseManager", "FetchLicenseInformation", "Failed upon processing license content limit", error.Message);
            }
        }
    }
}
