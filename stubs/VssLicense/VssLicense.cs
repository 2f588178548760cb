// Stand-in for VssLicense, the maker's licence component that ProductLicenseManager calls, which
// can't be had here. It is compiled into Common and always refuses: the evaluation has expired,
// no key is ever accepted (a refused key leaves a message), and no units are licensed.
using System.Collections.Generic;
using System.IO;
using Common;

namespace Pelvera.Windows.Application
{
    public class VssLicense
    {
        public string CommonApplicationDataFolderPath { get; set; }
        public string MainAssemblyName { get; set; }
        public string SuiteName { get; set; }
        public string ProductName { get; set; }
        public string CopyrightString { get; set; }
        public string TraceFilePath { get; set; }

        /// <summary>
        /// Keeps the licence configuration and licence files in the data folder, so the product can
        /// read them back before offering a key.
        /// </summary>
        public void ActivateLicense(string applicationName, ref bool silentActivation)
        {
            Directory.CreateDirectory(CommonApplicationDataFolderPath);
            foreach (string name in new[] { "Vss.cfg", "Vss.lic" })
            {
                string path = Path.Combine(CommonApplicationDataFolderPath, name);
                if (!File.Exists(path))
                {
                    File.WriteAllText(path, string.Empty);
                }
            }
            silentActivation = false;
        }

        public void SetLicenseByLicenseKey(bool silent, string key, string configuration, string license, ref string result)
        {
            result = "The licence key could not be verified: licence activation is not available.";
        }

        public EvalTypes GetEvaluationStatus(string shortName, string version, int instance)
        {
            return EvalTypes.Expired;
        }

        public bool IsEvalPeriodStarted { get { return true; } }
        public bool IsEvalPeriodExpired { get { return true; } }
        public string LicenseType { get { return "None"; } }
        public string LicenseName { get { return "No licence"; } }
        public string ServerLicenseType { get { return string.Empty; } }
        public string CustomerName { get { return string.Empty; } }
        public string ProductVersion { get { return ProductName; } }
        public short EvalTotalPeriod { get { return 0; } }
        public short EvalNthDay { get { return 0; } }
        public string ValidFromDate { get { return string.Empty; } }
        public string ValidFromCaption { get { return string.Empty; } }
        public string ValidUntilDate { get { return string.Empty; } }
        public string ValidUntilCaption { get { return string.Empty; } }
        public string LicensedUnits { get { return "0"; } }
        public Dictionary<string, string> LicenseContentInformation { get { return null; } }

        public bool IsMaintExpiredEx(string feature)
        {
            return true;
        }

        public string GetMaintStartDtEx(string feature)
        {
            return string.Empty;
        }

        public string GetMaintExpiryDtEx(string feature)
        {
            return string.Empty;
        }
    }
}
