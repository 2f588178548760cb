namespace Pelvera.BrivoLix.Windows
{
    /// <summary>
    /// Help texts of the GUI.
    /// </summary>
    public static class Metadata_Manager_Help
    {
        public static class ErrorMessages
        {
            /// <summary>
            /// {0}: the address the user entered.
            /// </summary>
            public const string VerifyConnection = "Could not connect to '{0}'. Verify the address, the authentication and the user, and that the address names a SharePoint list.";
        }
    }
}
