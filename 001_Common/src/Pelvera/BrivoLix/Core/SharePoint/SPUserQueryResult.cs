/*
 * Plain data holder for one user lookup: its status, UserId, UserName, Name, Email and principal
 * type, each with a public getter and setter.
 */
namespace Pelvera.BrivoLix.Core.SharePoint
{
    public class SPUserQueryResult
    {
        public SPUserQueryResultStatus Status { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public SPPrincipalType PrincipalType { get; set; }
    }
}
