namespace Metadata_Manager.Pages
{
    /// <summary>
    /// What the hub reads from a runner's connection: the query-string pair that marks it as a
    /// runner, and the headers naming its job folder and job id. The runner sends the same names
    /// from Common.Constants.
    /// </summary>
    public static class Constants
    {
        public const string UserTypeHeaderKey = global::Common.Constants.UserTypeKey;
        public const string UserType = global::Common.Constants.UserType;
        public const string ApplicationHeaderKey = global::Common.Constants.AppId;
        public const string ApplicationName = global::Common.Constants.AppIdValue;
        public const string NodeNameKey = global::Common.Constants.NodeName;
        public const string NodeJobId = global::Common.Constants.JobId;
        public const string LogCategory = "SignalR Hub";
    }
}
