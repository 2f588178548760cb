namespace Common
{
    /// <summary>
    /// Names the runner and the GUI's hub share: the runner's hub client sends these, and the
    /// GUI's hub reads them back to register the runner under its job folder.
    /// </summary>
    public static class Constants
    {
        public const string GradientColor = "#FF0078D7";

        // Query-string pairs of the runner's hub connection.
        public const string UserTypeKey = "UserType";
        public const string UserType = "JobRunner";
        public const string AppId = "AppName";
        public const string AppIdValue = "Brivolix";

        // Request headers of the runner's hub connection: its job folder and its job id.
        public const string NodeName = "NodeName";
        public const string JobId = "NodeJobId";

        // The client adds "/signalr" to the hub URL itself.
        public const string HubString = "/";
        public const string BrivolixHub = "DMSHub";
        public const string Request = "UpdateStatus";
        public const string CompleteRequest = "RemoveCompletedJob";
        public const string JobCancel = "Terminate";
    }

    /// <summary>
    /// The files the GUI writes into a job folder and the runner reads back.
    /// </summary>
    public static class Defaults
    {
        /// <summary>
        /// The job's settings: the values the action's page collected.
        /// </summary>
        public const string InputFileName = "JobSettings.xml";

        /// <summary>
        /// The job's items: the lists and items chosen in the explorer.
        /// </summary>
        public const string ItemsFileName = "JobItems.xml";
    }
}
