namespace Metadata_Manager.Pages
{
    /// <summary>
    /// The log category of the taxonomy settings pages.
    /// </summary>
    public static class SVVSMMAssemblyInfo
    {
        public const string AssemblyName = "Metadata_Manager";
    }
}
