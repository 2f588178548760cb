namespace Metadata_Manager.Utilities
{
    /// <summary>
    /// Keys of the utilities' resources.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The brush key the loading indicator's dots take their colour from.
        /// </summary>
        public const string DMMLoadingThemeColorKey = "DMMLoadingThemeColor";
    }
}
