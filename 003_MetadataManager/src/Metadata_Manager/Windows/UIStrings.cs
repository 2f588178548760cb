namespace Metadata_Manager.Windows
{
    /// <summary>
    /// Texts and markers of the connect window.
    /// </summary>
    public static class UIStrings
    {
        /// <summary>
        /// The placeholder the password box holds until the user types: while it is there the
        /// default or the profile's stored credentials are used.
        /// </summary>
        public const string DefaultCredentialsPassword = "<saved credentials>";
        /// <summary>
        /// The password box's Tag while a profile's stored credentials apply.
        /// </summary>
        public const string ProfileCredentialsPassword = "ProfileCredentials";
        public const string HTTP = "http://";
        public const string HTTPS = "https://";
        public const string ValidateError2 = "Please enter the address of a SharePoint list.";
        public const string Warning11 = "Please enter a user name.";
        public const string Warning12 = "Please enter a password.";
    }
}
