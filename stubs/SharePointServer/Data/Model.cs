// Stand-in for a SharePoint server, which can't be had here: the data it holds in memory
// (site collections, webs, users, lists, fields, items with versions, content types, term stores),
// loaded from the data file. Every attribute of the file lands in an entity's property bag under
// its own name, so a handler can answer any property the file carries without code per property.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SharePointServer.Data
{
    /// <summary>Anything with named text properties (the data file's attributes, as written).</summary>
    public class Entity
    {
        public readonly Dictionary<string, string> P = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>What holds this entity (Site for users, Web or SPList for content types, Term for labels).</summary>
        public object Owner;

        public string this[string name]
        {
            get { string v; return P.TryGetValue(name, out v) ? v : null; }
            set { if (value == null) P.Remove(name); else P[name] = value; }
        }

        public int Int(string name, int fallback = 0)
        {
            int v;
            return int.TryParse(this[name], NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        public long Long(string name, long fallback = 0)
        {
            long v;
            return long.TryParse(this[name], NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        public bool Bool(string name, bool fallback = false)
        {
            string v = this[name];
            if (string.IsNullOrEmpty(v)) return fallback;
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public Guid Guid(string name)
        {
            Guid v;
            return System.Guid.TryParse(this[name], out v) ? v : System.Guid.Empty;
        }

        public static bool Same(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Everything the server holds: what the data file describes.</summary>
    public class Farm
    {
        /// <summary>Answered in the MicrosoftSharePointTeamServices header.</summary>
        public string Version = "16.0.0.4327";
        public readonly List<Site> Sites = new List<Site>();
        /// <summary>Known directory users: EnsureUser adds them to a site on first use.</summary>
        public readonly List<Principal> Directory = new List<Principal>();
        public readonly List<TermStore> TermStores = new List<TermStore>();
        /// <summary>E-mail addresses handed to ProfileLoader.CreatePersonalSiteEnqueueBulk.</summary>
        public readonly List<string> PersonalSiteRequests = new List<string>();

        public IEnumerable<Web> AllWebs { get { return Sites.SelectMany(s => s.Webs); } }

        /// <summary>
        /// The web whose server-relative URL is the longest prefix of the path, and the rest of the
        /// path after it. System paths at the host root ("/_api", "/_vti_bin", "/_forms" ...) go to
        /// the site at "/" or, without one, to the first site of the data file.
        /// </summary>
        public Web FindWeb(string path, out string rest)
        {
            Web best = null;
            foreach (Web web in AllWebs)
            {
                string url = web.Url.TrimEnd('/');
                bool under = url.Length == 0 || string.Equals(path, url, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(url + "/", StringComparison.OrdinalIgnoreCase);
                if (under && (best == null || url.Length > best.Url.TrimEnd('/').Length)) best = web;
            }
            rest = best == null ? path : path.Substring(best.Url.TrimEnd('/').Length);
            // host-root system pages and the token service answer for the first site
            if (best == null && (path.StartsWith("/_") || path.Equals("/extSTS.srf", StringComparison.OrdinalIgnoreCase)) && Sites.Count > 0) best = Sites[0].RootWeb;
            // "_api", "_vti_bin" ... answer for the web also below a folder of it, as SharePoint's do
            Match system = Regex.Match(rest, "/_(api|vti_bin|layouts|forms)(/|$)", RegexOptions.IgnoreCase);
            if (system.Success) rest = rest.Substring(system.Index);
            if (rest.Length == 0) rest = "/";
            return best;
        }

        public SPList FindList(Guid id) { return AllWebs.SelectMany(w => w.Lists).FirstOrDefault(l => l.Id == id); }
        public IEnumerable<TermGroup> AllGroups { get { return TermStores.SelectMany(s => s.Groups); } }
        public IEnumerable<TermSet> AllTermSets { get { return AllGroups.SelectMany(g => g.TermSets); } }
        public IEnumerable<Term> AllTerms { get { return AllTermSets.SelectMany(s => s.AllTerms); } }
    }

    public class Site : Entity
    {
        public Farm Farm;
        /// <summary>The site's webs; the first is the root web.</summary>
        public readonly List<Web> Webs = new List<Web>();
        /// <summary>Site users and groups (the User Information List's people).</summary>
        public readonly List<Principal> Users = new List<Principal>();
        public readonly List<Entity> RoleDefinitions = new List<Entity>();
        public readonly List<Entity> WebTemplates = new List<Entity>();
        public readonly List<Entity> ListTemplates = new List<Entity>();

        public Guid Id { get { return Guid("Id"); } }
        public string Url { get { return this["Url"] ?? "/"; } }
        public Web RootWeb { get { return Webs[0]; } }

        /// <summary>Bytes stored: the sizes of every file and file version in the site.</summary>
        public long StorageUsed
        {
            get
            {
                return Webs.SelectMany(w => w.Lists).SelectMany(l => l.Items)
                    .Sum(i => i.Long("File_x0020_Size") + i.Versions.Sum(v => v.Long("File_x0020_Size")));
            }
        }
    }

    public class Principal : Entity
    {
        public int Id { get { return Int("Id"); } }
        public string LoginName { get { return this["LoginName"] ?? ""; } }
        public string Title { get { return this["Title"] ?? ""; } }
        public string Email { get { return this["Email"] ?? ""; } }
        /// <summary>1 user, 2 distribution list, 4 security group, 8 SharePoint group.</summary>
        public int PrincipalType { get { return Int("PrincipalType", 1); } }

        /// <summary>The part of a claims login after its last '|': "alice@contoso.example".</summary>
        public string TrimmedLogin { get { return LoginName.Substring(LoginName.LastIndexOf('|') + 1); } }

        /// <summary>True when the value is this principal's login, trimmed login, e-mail or title.</summary>
        public bool Matches(string value)
        {
            value = (value ?? "").Trim();
            return Same(LoginName, value) || Same(TrimmedLogin, value) || Same(Email, value) || Same(Title, value);
        }
    }

    public class Web : Entity
    {
        public Site Site;
        public Entity TimeZone = new Entity();
        public readonly List<Entity> ContentTypes = new List<Entity>();
        public readonly List<SPList> Lists = new List<SPList>();

        public Guid Id { get { return Guid("Id"); } }
        /// <summary>Server-relative URL, e.g. "/sites/sample".</summary>
        public string Url { get { return this["Url"] ?? "/"; } }
    }

    public class SPList : Entity
    {
        public Web Web;
        public readonly List<Field> Fields = new List<Field>();
        public readonly List<Entity> ContentTypes = new List<Entity>();
        /// <summary>Files, folders and list items, folders included (FSObjType 1).</summary>
        public readonly List<Item> Items = new List<Item>();

        public Guid Id { get { return Guid("Id"); } }
        public string Title { get { return this["Title"] ?? ""; } }
        /// <summary>Server-relative URL of the root folder, e.g. "/sites/sample/Shared Documents".</summary>
        public string RootFolderUrl { get { return Web.Url.TrimEnd('/') + "/" + (this["Url"] ?? "Lists/" + Title); } }
        public int NextItemId { get { return Items.Count == 0 ? 1 : Items.Max(i => i.Id) + 1; } }

        public Field FindField(string internalName)
        {
            return Fields.FirstOrDefault(f => Same(f["InternalName"], internalName));
        }
    }

    public class Field : Entity
    {
        public readonly List<string> Choices = new List<string>();
    }

    /// <summary>A list item, file or folder; its properties are its field values by internal name.</summary>
    public class Item : Entity
    {
        public SPList List;
        /// <summary>Earlier versions, oldest first; each holds VersionLabel and that version's field values.</summary>
        public readonly List<Entity> Versions = new List<Entity>();

        public int Id { get { return Int("ID"); } }
        public bool IsFolder { get { return Int("FSObjType") == 1; } }
    }

    public class TermStore : Entity
    {
        public Farm Farm;
        public readonly List<TermGroup> Groups = new List<TermGroup>();
        public Guid Id { get { return Guid("Id"); } }
        public int DefaultLanguage { get { return Int("DefaultLanguage", 1033); } }
    }

    public class TermGroup : Entity
    {
        public TermStore Store;
        public readonly List<TermSet> TermSets = new List<TermSet>();
        public Guid Id { get { return Guid("Id"); } }
    }

    /// <summary>What terms hang under: a term set or a term.</summary>
    public abstract class TermContainer : Entity
    {
        public readonly List<Term> Terms = new List<Term>();
        public Guid Id { get { return Guid("Id"); } }
        public string Name { get { return this["Name"] ?? ""; } }
        public abstract TermSet OwningSet { get; }
        public IEnumerable<Term> AllTerms { get { return Terms.SelectMany(t => new[] { t }.Concat(t.AllTerms)); } }
    }

    public class TermSet : TermContainer
    {
        public TermGroup Group;
        public override TermSet OwningSet { get { return this; } }
    }

    public class Term : TermContainer
    {
        public TermContainer Parent;
        /// <summary>Labels: Value, Language, IsDefaultForLanguage.</summary>
        public readonly List<Entity> Labels = new List<Entity>();
        public override TermSet OwningSet { get { return Parent.OwningSet; } }

        /// <summary>Names from the top-level term down to this one, joined by ';'.</summary>
        public string PathOfTerm
        {
            get { Term up = Parent as Term; return up == null ? Name : up.PathOfTerm + ";" + Name; }
        }

        /// <summary>Renames the term; its default label follows.</summary>
        public void Rename(string name)
        {
            this["Name"] = name;
            Entity label = Labels.FirstOrDefault(l => l.Bool("IsDefaultForLanguage"));
            if (label != null) label["Value"] = name;
        }
    }
}
