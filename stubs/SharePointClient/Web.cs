// Stand-in for Microsoft's SharePoint CSOM client (Microsoft.SharePoint.Client), which no registry here
// serves: web, lists, list items, content types and principals, with only the members the project
// calls. Each member only queues work; ExecuteQuery carries it to the SharePoint stand-in.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client.Utilities
{
    public enum PrincipalType
    {
        None = 0,
        User = 1,
        DistributionList = 2,
        SecurityGroup = 4,
        SharePointGroup = 8,
        All = 15,
    }
}

namespace Microsoft.SharePoint.Client
{
    public sealed class Web : ClientObject
    {
        internal Web(ClientRuntimeContext context, ObjectPath path) : base(context, path) { }

        public ListCollection Lists { get { return Child("Lists", (c, p) => new ListCollection(c, p)); } }
        public ContentTypeCollection ContentTypes { get { return Child("ContentTypes", (c, p) => new ContentTypeCollection(c, p)); } }

        /// <summary>The site user of that login name, trimmed login, e-mail or title; a directory user is
        /// added to the site. ExecuteQuery fails when nobody has that name.</summary>
        public User EnsureUser(string logonName) { return Create("EnsureUser", (c, p) => new User(c, p), logonName); }

        public void Update() { Call("Update"); }
    }

    public sealed class ListCollection : ClientObjectCollection<List>
    {
        internal ListCollection(ClientRuntimeContext context, ObjectPath path) : base(context, path, (c, p) => new List(c, p)) { }

        /// <summary>ExecuteQuery fails when the web has no list of that id.</summary>
        public List GetById(Guid id) { return Invoke("GetById", (c, p) => new List(c, p), id); }
    }

    public sealed class List : ClientObject
    {
        internal List(ClientRuntimeContext context, ObjectPath path) : base(context, path) { }

        public ListItemCollection GetItems(CamlQuery query) { return Invoke("GetItems", (c, p) => new ListItemCollection(c, p), query); }
    }

    public sealed class ListItemCollection : ClientObjectCollection<ListItem>
    {
        internal ListItemCollection(ClientRuntimeContext context, ObjectPath path) : base(context, path, (c, p) => new ListItem(c, p)) { }
    }

    public sealed class ListItem : ClientObject
    {
        internal ListItem(ClientRuntimeContext context, ObjectPath path) : base(context, path) { }

        /// <summary>A field value by internal name, as text; null for a loaded item without that value.</summary>
        public object this[string fieldName]
        {
            // In this stub every field value comes back as its text, unlike the real client, which
            // gives typed values such as DateTime or user and lookup value objects; a field on an
            // item no request has touched throws PropertyOrFieldNotInitializedException.
            get { return ServerObjectIsNull == false && !Has(fieldName) ? null : GetText(fieldName); }
            set { SetValue(fieldName, value); }
        }
    }

    public sealed class CamlQuery : IValueArgument
    {
        public string ViewXml { get; set; }
        public bool DatesInUtc { get; set; }

        IEnumerable<KeyValuePair<string, object>> IValueArgument.Values
        {
            get
            {
                yield return new KeyValuePair<string, object>("ViewXml", ViewXml);
                yield return new KeyValuePair<string, object>("DatesInUtc", DatesInUtc);
            }
        }
    }

    public sealed class ContentType : ClientObject
    {
        internal ContentType(ClientRuntimeContext context, ObjectPath path) : base(context, path) { }

        public string StringId { get { return GetText("Id"); } }
        public string Name { get { return GetText("Name"); } set { SetValue("Name", value); } }
        public string Description { get { return GetText("Description"); } set { SetValue("Description", value); } }
        public string Group { get { return GetText("Group"); } set { SetValue("Group", value); } }

        public void Update(bool updateChildren) { Call("Update", updateChildren); }
    }

    public sealed class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        internal ContentTypeCollection(ClientRuntimeContext context, ObjectPath path) : base(context, path, (c, p) => new ContentType(c, p)) { }

        /// <summary>Adds a content type to the web; its id derives from the parent's (Item when none).</summary>
        public ContentType Add(ContentTypeCreationInformation parameters) { return Create("Add", (c, p) => new ContentType(c, p), parameters); }
    }

    public sealed class ContentTypeCreationInformation : IValueArgument
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public ContentType ParentContentType { get; set; }

        IEnumerable<KeyValuePair<string, object>> IValueArgument.Values
        {
            get
            {
                yield return new KeyValuePair<string, object>("Name", Name);
                yield return new KeyValuePair<string, object>("Description", Description);
                yield return new KeyValuePair<string, object>("Group", Group);
                yield return new KeyValuePair<string, object>("ParentContentType", ParentContentType);
            }
        }
    }

    public class Principal : ClientObject
    {
        internal Principal(ClientRuntimeContext context, ObjectPath path) : base(context, path) { }

        public int Id { get { return GetInt("Id"); } }
        public string LoginName { get { return GetText("LoginName"); } }
        public string Title { get { return GetText("Title"); } }
        public Utilities.PrincipalType PrincipalType { get { return (Utilities.PrincipalType)GetInt("PrincipalType"); } }
    }

    public sealed class User : Principal
    {
        internal User(ClientRuntimeContext context, ObjectPath path) : base(context, path) { }

        public string Email { get { return GetText("Email"); } }
        public bool IsSiteAdmin { get { return GetBool("IsSiteAdmin"); } }
    }

    public sealed class RoleAssignment : ClientObject
    {
        internal RoleAssignment(ClientRuntimeContext context, ObjectPath path) : base(context, path) { }

        public Principal Member { get { return Child("Member", (c, p) => new Principal(c, p)); } }
    }
}
