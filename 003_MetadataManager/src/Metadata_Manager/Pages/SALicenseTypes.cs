namespace Metadata_Manager.Pages
{
    /// <summary>
    /// Licence types the help page tells apart (Product.LicenseType).
    /// </summary>
    public static class SALicenseTypes
    {
        public const string TRIAL = "TRIAL";
        public const string PAYG_New = "PAYG_New";
        public const string PAYG_Existing = "PAYG_Existing";
        public const string ConsultingPAYG = "ConsultingPAYG";
        public const string AdminSAOffice = "AdminSAOffice";
    }
}
