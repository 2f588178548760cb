/*
 * Enumerations for SharePoint user lookups: how many matches a query found, which field it
 * searches, and principal kinds with power-of-two values.
 */
namespace Pelvera.BrivoLix.Core.SharePoint
{
    public enum SPUserQueryResultStatus
    {
        NotFound,
        Found,
        Multiple
    }

    public enum SPUserQueryType
    {
        Auto,
        LoginName,
        DisplayName,
        EmailAddress,
        TrimmedLoginName
    }

    public enum SPPrincipalType
    {
        None = 0,
        User = 1,
        DistributionList = 2,
        SecurityGroup = 4,
        SharePointGroup = 8,
        All = 16
    }
}
