namespace Metadata_Manager.Pages
{
    /// <summary>
    /// Log texts of the actions page's start-up.
    /// </summary>
    public static class MessageStatus
    {
        public const string MessageCreateHubFile = "CreateHubFile";
    }
}
