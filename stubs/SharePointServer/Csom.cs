// Stand-in for a SharePoint server, which can't be had here: the client-object-model endpoint
// (POST {web}/_vti_bin/client.svc/ProcessQuery) that the stand-in CSOM client (stubs/SharePointClient)
// sends its queued work to, in one request per ExecuteQuery. The protocol is this stand-in's own:
//
//   <Request>
//     <Path Id="1" Kind="Static" Name="TaxonomySession"/>            Static: Web, Site, TaxonomySession, ProfileLoader, Tenant
//     <Path Id="2" Kind="Property" Parent="1" Name="TermStores"/>
//     <Path Id="3" Kind="Method" Parent="2" Name="GetByName"><Arg>Store</Arg></Path>
//     <Path Id="4" Kind="Identity" Name="termstore:{guid}"/>         an object a former answer named
//     <Make Path="5"/>                      evaluate a creating method now (CreateGroup, Add, EnsureUser ...)
//     <Set Path="4" Name="Name"><Arg>New name</Arg></Set>
//     <Call Path="4" Name="CommitAll"/>
//     <Query Path="3"/>                     answer the object (all its properties) or collection
//   </Request>
//   Arg: text | Null="true" | Path="id" | <Item>..</Item>* (string array) | <Prop Name="..">text or Path</Prop>* (value object)
//
//   <Response>
//     <Error Type=".." Message=".."/>       the first failure; nothing else is answered then
//     <Path Id="3" Identity="termgroup:{guid}"/> or <Path Id="3" Null="true"/>   every object path evaluated
//     <Object Path="3" Identity=".."><P Name="Name">..</P>..</Object>            or Null="true"
//     <Object Path="2"><Child Identity=".."><P Name=..>..</P></Child>..</Object> for a collection
//   </Response>
//
// Actions run in order against the live data, so their changes stay (no transaction). Lookups that
// find nothing in a collection (GetByName, GetById) fail the request; TermStore.GetGroup/GetTermSet
// and TermSet.GetTerm give a null object, as the real ones do, and only using that object fails.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SharePointServer.Data;

namespace SharePointServer
{
    public partial class SharePointStandIn
    {
        [Route("POST", "/_vti_bin/client.svc/ProcessQuery")]
        Reply ProcessQuery(Req r)
        {
            XElement response = new XElement("Response");
            try
            {
                new CsomRun(this, r).Execute(XElement.Parse(r.Body), response);
            }
            catch (Exception ex)
            {
                CsomException csom = ex as CsomException;
                response = new XElement("Response", new XElement("Error",
                    new XAttribute("Type", csom != null ? csom.TypeName : ex.GetType().FullName),
                    new XAttribute("Message", ex.Message)));
            }
            return Reply.Xml(response);
        }
    }

    public sealed class CsomException : Exception
    {
        public readonly string TypeName;
        public CsomException(string typeName, string message) : base(message) { TypeName = typeName; }
    }

    /// <summary>A collection as the client sees it: what it holds and whose it is.</summary>
    sealed class Coll
    {
        public readonly string Kind;
        public readonly object Owner;
        public readonly IEnumerable<object> Items;
        public Coll(string kind, object owner, IEnumerable<object> items) { Kind = kind; Owner = owner; Items = items; }
    }

    /// <summary>A server object with no data of its own (TaxonomySession, ProfileLoader, Tenant).</summary>
    sealed class Marker
    {
        public readonly string Name;
        public Marker(string name) { Name = name; }
    }

    /// <summary>One ProcessQuery request being carried out.</summary>
    sealed class CsomRun
    {
        readonly SharePointStandIn _server;
        readonly Req _req;
        readonly Farm _data;
        readonly Dictionary<string, XElement> _paths = new Dictionary<string, XElement>();
        readonly Dictionary<string, object> _resolved = new Dictionary<string, object>();

        public CsomRun(SharePointStandIn server, Req req)
        {
            _server = server;
            _req = req;
            _data = server.Data;
        }

        public void Execute(XElement request, XElement response)
        {
            foreach (XElement p in request.Elements("Path")) _paths[(string)p.Attribute("Id")] = p;
            List<XElement> answers = new List<XElement>();
            foreach (XElement action in request.Elements())
            {
                string path = (string)action.Attribute("Path");
                switch (action.Name.LocalName)
                {
                    case "Make": Resolve(path); break;
                    case "Query": answers.Add(Write(Resolve(path), new XElement("Object", new XAttribute("Path", path)))); break;
                    case "Set": Set(NotNull(Resolve(path)), (string)action.Attribute("Name"), action.Element("Arg")); break;
                    case "Call": Call(NotNull(Resolve(path)), (string)action.Attribute("Name"), action.Elements("Arg").ToList()); break;
                }
            }
            foreach (KeyValuePair<string, object> resolved in _resolved)
            {
                string identity = Identity(resolved.Value);
                if (resolved.Value == null) response.Add(new XElement("Path", new XAttribute("Id", resolved.Key), new XAttribute("Null", "true")));
                else if (identity != null) response.Add(new XElement("Path", new XAttribute("Id", resolved.Key), new XAttribute("Identity", identity)));
            }
            response.Add(answers);
        }

        object Resolve(string id)
        {
            object result;
            if (_resolved.TryGetValue(id, out result)) return result;
            XElement path;
            if (!_paths.TryGetValue(id, out path)) throw new CsomException("System.ArgumentException", "Unknown object path " + id + ".");
            string name = (string)path.Attribute("Name");
            switch ((string)path.Attribute("Kind"))
            {
                case "Static": result = Static(name); break;
                case "Identity": result = FromIdentity(name); break;
                case "Property": result = Property(NotNull(Resolve((string)path.Attribute("Parent"))), name); break;
                case "Method": result = Method(NotNull(Resolve((string)path.Attribute("Parent"))), name, path.Elements("Arg").ToList()); break;
                default: throw new CsomException("System.ArgumentException", "Unknown path kind.");
            }
            _resolved[id] = result;
            return result;
        }

        static object NotNull(object target)
        {
            if (target == null)
                throw new CsomException("Microsoft.SharePoint.Client.ServerObjectNullReferenceException",
                    "The object was looked up and does not exist, so it cannot be used.");
            return target;
        }

        static CsomException NotFound(string what, object key)
        {
            return new CsomException("System.ArgumentOutOfRangeException", what + " '" + key + "' does not exist.");
        }

        static CsomException Unknown(object target, string member)
        {
            return new CsomException("Microsoft.SharePoint.Client.InvalidClientQueryException",
                "The stand-in does not know " + target.GetType().Name + "." + member + ".");
        }

        object Static(string name)
        {
            switch (name)
            {
                case "Web": return _req.Web;
                case "Site": return _req.Web.Site;
                case "TaxonomySession":
                case "ProfileLoader":
                case "Tenant": return new Marker(name);
            }
            throw Unknown(_req.Web, name);
        }

        object Property(object target, string name)
        {
            switch (target)
            {
                case Marker m when m.Name == "TaxonomySession" && name == "TermStores": return new Coll(name, m, _data.TermStores);
                case TermStore s when name == "Groups": return new Coll(name, s, s.Groups);
                case TermStore s when name == "KeywordsTermSet":
                    return s.Groups.SelectMany(g => g.TermSets).FirstOrDefault(t => t.Id == s.Guid("KeywordsTermSetId"));
                case TermGroup g when name == "TermSets": return new Coll(name, g, g.TermSets);
                case TermContainer c when name == "Terms": return new Coll(name, c, c.Terms);
                case Term t when name == "Labels": return new Coll(name, t, t.Labels);
                case Web w when name == "Lists": return new Coll(name, w, w.Lists);
                case Web w when name == "ContentTypes": return new Coll(name, w, w.ContentTypes);
            }
            throw Unknown(target, name);
        }

        object Method(object target, string name, List<XElement> args)
        {
            switch (target)
            {
                case Marker m when name == "GetDefaultSiteCollectionTermStore":
                    return _data.TermStores.FirstOrDefault(s => s.Bool("IsDefaultSiteCollectionStore")) ?? _data.TermStores.FirstOrDefault();
                case Marker m when name == "GetDefaultKeywordsTermStore":
                    return _data.TermStores.FirstOrDefault(s => s.Bool("IsDefaultKeywordsStore")) ?? _data.TermStores.FirstOrDefault();
                case Coll c when name == "GetByName" && c.Kind != "Lists":
                    return c.Items.Cast<Entity>().FirstOrDefault(e => Entity.Same(e["Name"], S(args[0]))) ?? throw NotFound(c.Kind.TrimEnd('s'), S(args[0]));
                case Coll c when name == "GetById" && c.Kind == "TermStores":
                    return c.Items.Cast<TermStore>().FirstOrDefault(s => s.Id == G(args[0])) ?? throw NotFound("Term store", S(args[0]));
                case Coll c when name == "GetById" && c.Kind == "Lists":
                    return c.Items.Cast<SPList>().FirstOrDefault(l => l.Id == G(args[0]))
                        ?? throw new CsomException("System.ArgumentException", "List '" + S(args[0]) + "' does not exist at site with URL '" + ((Web)c.Owner).Url + "'.");
                case Coll c when name == "Add" && c.Kind == "ContentTypes": return AddContentType((Web)c.Owner, Props(args[0]));
                case TermStore s when name == "GetGroup": return s.Groups.FirstOrDefault(g => g.Id == G(args[0]));
                case TermStore s when name == "GetTermSet": return s.Groups.SelectMany(g => g.TermSets).FirstOrDefault(t => t.Id == G(args[0]));
                case TermStore s when name == "CreateGroup": return CreateGroup(s, S(args[0]), G(args[1]));
                case TermGroup g when name == "CreateTermSet": return CreateTermSet(g, S(args[0]), G(args[1]), I(args[2]));
                case TermContainer c when name == "CreateTerm": return CreateTerm(c, S(args[0]), I(args[1]), G(args[2]));
                case Term t when name == "CreateLabel": return CreateLabel(t, S(args[0]), I(args[1]), bool.Parse(S(args[2])));
                case TermSet t when name == "GetTerm": return t.AllTerms.FirstOrDefault(x => x.Id == G(args[0]));
                case TermSet t when name == "GetTerms": return GetTerms(t, Props(args[0]));
                case Web w when name == "EnsureUser":
                    return _server.FindOrAddUser(w.Site, S(args[0]))
                        ?? throw new CsomException("Microsoft.SharePoint.SPException", "The specified user " + S(args[0]) + " could not be found.");
                case SPList l when name == "GetItems": return new Coll("Items", l, Caml.Query(l, Value(Props(args[0]), "ViewXml")));
            }
            throw Unknown(target, name);
        }

        void Set(object target, string name, XElement arg)
        {
            Entity entity = target as Entity;
            if (entity == null || name == "Id") throw Unknown(target, name);
            Term term = target as Term;
            if (term != null && name == "Name") term.Rename(S(arg));
            else entity[name] = S(arg) ?? "";
        }

        /// <summary>Void methods. Property sets are applied when they arrive, so CommitAll and Update
        /// have nothing left to do.</summary>
        void Call(object target, string name, List<XElement> args)
        {
            switch (target)
            {
                case TermStore s when name == "CommitAll" || name == "UpdateCache": return;
                case Entity e when name == "Update": return;
                case TermGroup g when name == "DeleteObject":
                    if (g.TermSets.Count > 0)
                        throw new CsomException("Microsoft.SharePoint.Taxonomy.TermStoreOperationException", "The group '" + g["Name"] + "' holds term sets and cannot be deleted.");
                    g.Store.Groups.Remove(g);
                    return;
                case TermSet t when name == "DeleteObject": t.Group.TermSets.Remove(t); return;
                case Term t when name == "DeleteObject": t.Parent.Terms.Remove(t); return;
                case Term t when name == "SetDescription": t["Description"] = S(args[0]) ?? ""; return;
                case Marker m when m.Name == "ProfileLoader" && name == "CreatePersonalSiteEnqueueBulk":
                    // Only the given names are recorded in PersonalSiteRequests and no personal
                    // site is made, whereas the real call queues the creation of those users'
                    // personal sites.
                    _data.PersonalSiteRequests.AddRange(args[0].Elements("Item").Select(i => i.Value));
                    return;
                case Marker m when m.Name == "Tenant" && name == "SetSiteAdmin":
                    SetSiteAdmin(S(args[0]), S(args[1]), bool.Parse(S(args[2])));
                    return;
            }
            throw Unknown(target, name);
        }

        void SetSiteAdmin(string siteUrl, string loginName, bool isSiteAdmin)
        {
            Uri uri;
            string path = (Uri.TryCreate(siteUrl, UriKind.Absolute, out uri) ? uri.AbsolutePath : siteUrl).TrimEnd('/');
            Site site = _data.Sites.FirstOrDefault(s => s.Url.TrimEnd('/').Equals(path, StringComparison.OrdinalIgnoreCase));
            if (site == null) throw new CsomException("Microsoft.Online.SharePoint.Common.SpoNoSiteException", "Cannot get site " + siteUrl + ".");
            Principal user = _server.FindOrAddUser(site, loginName);
            if (user == null) throw new CsomException("Microsoft.SharePoint.SPException", "The specified user " + loginName + " could not be found.");
            user["IsSiteAdmin"] = isSiteAdmin ? "true" : "false";
        }

        TermGroup CreateGroup(TermStore store, string name, Guid id)
        {
            CheckNewName(name, store.Groups.Select(g => g["Name"]), id);
            TermGroup group = new TermGroup { Store = store, Owner = store };
            group["Id"] = id.ToString();
            group["Name"] = name;
            store.Groups.Add(group);
            return group;
        }

        TermSet CreateTermSet(TermGroup group, string name, Guid id, int lcid)
        {
            CheckLanguage(group.Store, lcid);
            CheckNewName(name, group.TermSets.Select(s => s["Name"]), id);
            TermSet set = new TermSet { Group = group, Owner = group };
            set["Id"] = id.ToString();
            set["Name"] = name;
            set["IsOpenForTermCreation"] = "false";
            group.TermSets.Add(set);
            return set;
        }

        Term CreateTerm(TermContainer parent, string name, int lcid, Guid id)
        {
            CheckLanguage(parent.OwningSet.Group.Store, lcid);
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { ';', '"', '<', '>', '|', '&', '\t' }) >= 0)
                throw new CsomException("System.ArgumentException", "The term name '" + name + "' is empty or holds a character a label may not hold (; \" < > | & tab).");
            CheckNewName(name, parent.Terms.Select(t => t.Name), id);
            Term term = new Term { Parent = parent, Owner = parent };
            term["Id"] = id.ToString();
            term["Name"] = name;
            term.Labels.Add(DataFile.NewLabel(term, name, lcid));
            parent.Terms.Add(term);
            return term;
        }

        /// <summary>A label of the term in a working language; a default one takes over from the
        /// language's earlier default.</summary>
        Entity CreateLabel(Term term, string value, int lcid, bool isDefault)
        {
            CheckLanguage(term.OwningSet.Group.Store, lcid);
            if (term.Labels.Any(l => Entity.Same(l["Value"], value) && l["Language"] == lcid.ToString()))
                throw new CsomException("Microsoft.SharePoint.Taxonomy.TermStoreOperationException", "The term already has the label '" + value + "'.");
            if (isDefault)
                foreach (Entity l in term.Labels.Where(l => l["Language"] == lcid.ToString())) l["IsDefaultForLanguage"] = "false";
            Entity label = DataFile.NewLabel(term, value, lcid);
            label["IsDefaultForLanguage"] = isDefault ? "true" : "false";
            term.Labels.Add(label);
            return label;
        }

        void CheckNewName(string name, IEnumerable<string> siblings, Guid id)
        {
            if (siblings.Any(s => Entity.Same(s, name)))
                throw new CsomException("Microsoft.SharePoint.Taxonomy.TermStoreOperationException", "An item named '" + name + "' already exists at this level.");
            if (id == Guid.Empty || _data.AllGroups.Any(g => g.Id == id) || _data.AllTermSets.Any(s => s.Id == id) || _data.AllTerms.Any(t => t.Id == id))
                throw new CsomException("Microsoft.SharePoint.Taxonomy.TermStoreOperationException", "The id " + id + " is empty or already used.");
        }

        static void CheckLanguage(TermStore store, int lcid)
        {
            string[] languages = (store["Languages"] ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (lcid != store.DefaultLanguage && !languages.Contains(lcid.ToString()))
                throw new CsomException("Microsoft.SharePoint.Taxonomy.TermStoreOperationException", "The language " + lcid + " is not a working language of the term store.");
        }

        /// <summary>Terms of the set, at any level, having a label equal (ignoring case) to TermLabel;
        /// with TrimUnavailable, terms not available for tagging are left out.</summary>
        static Coll GetTerms(TermSet set, Dictionary<string, XElement> info)
        {
            string label = Value(info, "TermLabel") ?? "";
            bool trim = "true".Equals(Value(info, "TrimUnavailable"), StringComparison.OrdinalIgnoreCase);
            return new Coll("Terms", set, set.AllTerms
                .Where(t => t.Labels.Any(l => Entity.Same(l["Value"], label.Trim())))
                .Where(t => !trim || t.Bool("IsAvailableForTagging", true)));
        }

        Entity AddContentType(Web web, Dictionary<string, XElement> info)
        {
            string name = Value(info, "Name");
            if (string.IsNullOrWhiteSpace(name)) throw new CsomException("System.ArgumentException", "A content type needs a name.");
            if (web.ContentTypes.Any(c => Entity.Same(c["Name"], name)))
                throw new CsomException("Microsoft.SharePoint.SPException", "A duplicate content type \"" + name + "\" was found.");
            XElement parentArg;
            Entity parent = info.TryGetValue("ParentContentType", out parentArg) && parentArg.Attribute("Path") != null
                ? NotNull(Resolve((string)parentArg.Attribute("Path"))) as Entity : null;
            Entity contentType = new Entity { Owner = web };
            // A new id is always made from the parent's id (or the item type's "0x01") plus "00"
            // and a fresh Guid, and any Id the client passes in the creation information is
            // ignored, unlike real SharePoint, which uses an id the client supplies.
            contentType["Id"] = (parent == null ? "0x01" : parent["Id"]) + "00" + Guid.NewGuid().ToString("N").ToUpperInvariant();
            contentType["Name"] = name;
            contentType["Description"] = Value(info, "Description") ?? "";
            contentType["Group"] = Value(info, "Group") ?? "Custom Content Types";
            web.ContentTypes.Add(contentType);
            return contentType;
        }

        // ---- identities: how an answer names an object so a later request can find it again

        static string Identity(object o)
        {
            switch (o)
            {
                case Marker m: return "static:" + m.Name;
                case TermStore s: return "termstore:" + s.Id;
                case TermGroup g: return "termgroup:" + g.Id;
                case TermContainer c: return (c is TermSet ? "termset:" : "term:") + c.Id;
                case Web w: return "web:" + w.Url;
                case Site s: return "site:" + s.Url;
                case SPList l: return "list:" + l.Id;
                case Item i: return "item:" + i.List.Id + "|" + i.Id;
                case Principal p: return "user:" + ((Site)p.Owner).Url + "|" + p.Id;
                case Entity e when e.Owner is Web: return "contenttype:" + ((Web)e.Owner).Url + "|" + e["Id"];
                case Entity e when e.Owner is Term: return "label:" + ((Term)e.Owner).Id + "|" + ((Term)e.Owner).Labels.IndexOf(e);
            }
            return null;
        }

        object FromIdentity(string identity)
        {
            int colon = identity.IndexOf(':');
            string kind = identity.Substring(0, colon), key = identity.Substring(colon + 1);
            string[] parts = key.Split('|');
            Guid id;
            Guid.TryParse(parts[0], out id);
            object found = null;
            switch (kind)
            {
                case "static": found = Static(key); break;
                case "termstore": found = _data.TermStores.FirstOrDefault(s => s.Id == id); break;
                case "termgroup": found = _data.AllGroups.FirstOrDefault(g => g.Id == id); break;
                case "termset": found = _data.AllTermSets.FirstOrDefault(s => s.Id == id); break;
                case "term": found = _data.AllTerms.FirstOrDefault(t => t.Id == id); break;
                case "web": found = _data.AllWebs.FirstOrDefault(w => w.Url == key); break;
                case "site": found = _data.Sites.FirstOrDefault(s => s.Url == key); break;
                case "list": found = _data.FindList(id); break;
                case "item":
                    SPList list = _data.FindList(id);
                    found = list == null ? null : list.Items.FirstOrDefault(i => i.Id.ToString() == parts[1]);
                    break;
                case "user":
                    Site site = _data.Sites.FirstOrDefault(s => s.Url == parts[0]);
                    found = site == null ? null : site.Users.FirstOrDefault(u => u.Id.ToString() == parts[1]);
                    break;
                case "contenttype":
                    Web web = _data.AllWebs.FirstOrDefault(w => w.Url == parts[0]);
                    found = web == null ? null : web.ContentTypes.FirstOrDefault(c => c["Id"] == parts[1]);
                    break;
                case "label":
                    Term term = _data.AllTerms.FirstOrDefault(t => t.Id == id);
                    int index = int.Parse(parts[1]);
                    found = term != null && index < term.Labels.Count ? term.Labels[index] : null;
                    break;
            }
            if (found == null) throw new CsomException("Microsoft.SharePoint.Client.ResourceNotFoundException", "The object " + identity + " no longer exists.");
            return found;
        }

        // ---- answers

        XElement Write(object o, XElement into)
        {
            if (o == null) { into.Add(new XAttribute("Null", "true")); return into; }
            Coll coll = o as Coll;
            if (coll != null)
            {
                foreach (object item in coll.Items)
                    into.Add(WriteProps(item, new XElement("Child", new XAttribute("Identity", Identity(item) ?? ""))));
                return into;
            }
            string identity = Identity(o);
            if (identity != null) into.Add(new XAttribute("Identity", identity));
            return WriteProps(o, into);
        }

        /// <summary>All of the entity's properties, with the computed ones and defaults the client reads.</summary>
        XElement WriteProps(object o, XElement into)
        {
            Entity e = o as Entity;
            if (e == null) return into;
            Dictionary<string, string> values = new Dictionary<string, string>(e.P, StringComparer.OrdinalIgnoreCase);
            Action<string, string> fallback = (name, value) => { if (!values.ContainsKey(name)) values[name] = value; };
            switch (o)
            {
                case TermStore s:
                    values["DefaultLanguage"] = s.DefaultLanguage.ToString();
                    fallback("WorkingLanguage", values["DefaultLanguage"]);
                    fallback("Languages", values["DefaultLanguage"]);
                    break;
                case TermGroup g:
                    fallback("Description", "");
                    break;
                case TermSet s:
                    fallback("Description", ""); fallback("Contact", ""); fallback("IsOpenForTermCreation", "false");
                    break;
                case Term t:
                    values["PathOfTerm"] = t.PathOfTerm;
                    values["IsRoot"] = t.Parent is TermSet ? "true" : "false";
                    values["TermsCount"] = t.Terms.Count.ToString();
                    fallback("Description", ""); fallback("IsAvailableForTagging", "true");
                    break;
                case Web w:
                    values["Url"] = _req.AbsoluteUrl(w.Url);
                    values["ServerRelativeUrl"] = w.Url;
                    break;
                case SPList l:
                    values["ItemCount"] = l.Items.Count.ToString();
                    break;
                case Principal p:
                    values["PrincipalType"] = p.PrincipalType.ToString();
                    fallback("Email", ""); fallback("IsSiteAdmin", "false");
                    break;
                case Entity c when c.Owner is Web:
                    fallback("Description", ""); fallback("Group", "");
                    break;
            }
            foreach (KeyValuePair<string, string> value in values)
                into.Add(new XElement("P", new XAttribute("Name", value.Key), value.Value));
            return into;
        }

        // ---- arguments

        static string S(XElement arg) { return arg == null || (string)arg.Attribute("Null") == "true" ? null : arg.Value; }
        static Guid G(XElement arg) { return Guid.Parse(S(arg)); }
        static int I(XElement arg) { return int.Parse(S(arg)); }

        static Dictionary<string, XElement> Props(XElement arg)
        {
            return arg.Elements("Prop").ToDictionary(p => (string)p.Attribute("Name"), StringComparer.OrdinalIgnoreCase);
        }

        static string Value(Dictionary<string, XElement> props, string name)
        {
            XElement prop;
            return props.TryGetValue(name, out prop) ? S(prop) : null;
        }
    }
}
