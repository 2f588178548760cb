// Stand-in for a SharePoint server, which can't be had here: reads the data file (see
// SampleSite.xml) into the in-memory model. Element names give the kind of thing; every attribute
// is kept as a property under its own name. Missing ids are generated, item paths computed.
using System;
using System.Linq;
using System.Xml.Linq;

namespace SharePointServer.Data
{
    /// <summary>
    /// Builds the in-memory farm from an XML file, copying every attribute of each element into
    /// that entity's properties under its own name and setting the entity's Owner to the object
    /// above it. The farm is filled in this order: directory users, then sites, then term stores.
    /// Sites, webs, lists, fields, term stores, groups, term sets and terms get a new Guid when
    /// their Id does not parse. Item paths are built from the folder nesting, and a term without a
    /// default label is given one from its name.
    /// </summary>
    public static class DataFile
    {
        public static Farm Load(string path)
        {
            XElement root = XDocument.Load(path).Root;
            Farm farm = new Farm();
            farm.Version = (string)root.Attribute("Version") ?? farm.Version;
            foreach (XElement e in root.Elements("Directory").Elements("User"))
                farm.Directory.Add(Read(new Principal(), e, farm));
            foreach (XElement e in root.Elements("Site"))
                farm.Sites.Add(LoadSite(farm, e));
            foreach (XElement e in root.Elements("TermStore"))
                farm.TermStores.Add(LoadTermStore(farm, e));
            return farm;
        }

        static T Read<T>(T entity, XElement e, object owner) where T : Entity
        {
            foreach (XAttribute a in e.Attributes())
                if (!a.IsNamespaceDeclaration) entity[a.Name.LocalName] = a.Value;
            entity.Owner = owner;
            return entity;
        }

        static void EnsureId(Entity e)
        {
            if (e.Guid("Id") == Guid.Empty) e["Id"] = Guid.NewGuid().ToString();
        }

        static Site LoadSite(Farm farm, XElement e)
        {
            Site site = Read(new Site { Farm = farm }, e, farm);
            EnsureId(site);
            foreach (XElement u in e.Elements().Where(x => x.Name == "User" || x.Name == "Group"))
            {
                Principal p = Read(new Principal(), u, site);
                if (p["PrincipalType"] == null) p["PrincipalType"] = u.Name == "Group" ? "8" : "1";
                if (p["LoginName"] == null) p["LoginName"] = p.Title;
                site.Users.Add(p);
            }
            site.RoleDefinitions.AddRange(e.Elements("RoleDefinition").Select(x => Read(new Entity(), x, site)));
            site.WebTemplates.AddRange(e.Elements("WebTemplate").Select(x => Read(new Entity(), x, site)));
            site.ListTemplates.AddRange(e.Elements("ListTemplate").Select(x => Read(new Entity(), x, site)));
            foreach (XElement w in e.Elements("Web"))
                site.Webs.Add(LoadWeb(site, w));
            if (site.Webs.Count == 0) site.Webs.Add(new Web { Site = site, Owner = site });
            if (site.RootWeb["Url"] == null) site.RootWeb["Url"] = site.Url;
            return site;
        }

        static Web LoadWeb(Site site, XElement e)
        {
            Web web = Read(new Web { Site = site }, e, site);
            EnsureId(web);
            XElement tz = e.Element("TimeZone");
            if (tz != null) web.TimeZone = Read(new Entity(), tz, web);
            web.ContentTypes.AddRange(e.Elements("ContentType").Select(x => Read(new Entity(), x, web)));
            foreach (XElement l in e.Elements("List"))
            {
                SPList list = Read(new SPList { Web = web }, l, web);
                EnsureId(list);
                web.Lists.Add(list);
                foreach (XElement f in l.Elements("Field"))
                {
                    Field field = Read(new Field(), f, list);
                    EnsureId(field);
                    field.Choices.AddRange(f.Elements("Choice").Select(c => c.Value));
                    list.Fields.Add(field);
                }
                list.ContentTypes.AddRange(l.Elements("ContentType").Select(x => Read(new Entity(), x, list)));
                LoadItems(list, l, list.RootFolderUrl);
            }
            return web;
        }

        /// <summary>Items and folders of one folder level; FileRef/FileDirRef come from the nesting.</summary>
        static void LoadItems(SPList list, XElement folder, string folderUrl)
        {
            foreach (XElement e in folder.Elements().Where(x => x.Name == "Item" || x.Name == "Folder"))
            {
                Item item = Read(new Item { List = list }, e, list);
                if (item.Id <= 0) item["ID"] = list.NextItemId.ToString();
                item["FSObjType"] = e.Name == "Folder" ? "1" : "0";
                if (item["FileLeafRef"] == null) item["FileLeafRef"] = item.Id + "_.000";
                if (item["ContentTypeId"] == null) item["ContentTypeId"] = item.IsFolder ? "0x0120" : list.Int("BaseType") == 1 ? "0x0101" : "0x01";
                item["FileDirRef"] = folderUrl;
                item["FileRef"] = folderUrl + "/" + item["FileLeafRef"];
                foreach (XElement v in e.Elements("Version"))
                    item.Versions.Add(Read(new Entity(), v, item));
                if (item["_UIVersionString"] == null) item["_UIVersionString"] = (item.Versions.Count + 1) + ".0";
                list.Items.Add(item);
                if (item.IsFolder) LoadItems(list, e, item["FileRef"]);
            }
        }

        static TermStore LoadTermStore(Farm farm, XElement e)
        {
            TermStore store = Read(new TermStore { Farm = farm }, e, farm);
            EnsureId(store);
            foreach (XElement g in e.Elements("Group"))
            {
                TermGroup group = Read(new TermGroup { Store = store }, g, store);
                EnsureId(group);
                store.Groups.Add(group);
                foreach (XElement s in g.Elements("TermSet"))
                {
                    TermSet set = Read(new TermSet { Group = group }, s, group);
                    EnsureId(set);
                    group.TermSets.Add(set);
                    LoadTerms(set, s, store.DefaultLanguage);
                }
            }
            return store;
        }

        static void LoadTerms(TermContainer parent, XElement e, int lcid)
        {
            foreach (XElement t in e.Elements("Term"))
            {
                Term term = Read(new Term { Parent = parent }, t, parent);
                EnsureId(term);
                term.Labels.AddRange(t.Elements("Label").Select(l =>
                {
                    Entity label = Read(new Entity(), l, term);
                    label["Value"] = l.Value;
                    return label;
                }));
                if (!term.Labels.Any(l => l.Bool("IsDefaultForLanguage")))
                    term.Labels.Insert(0, NewLabel(term, term.Name, lcid));
                parent.Terms.Add(term);
                LoadTerms(term, t, lcid);
            }
        }

        public static Entity NewLabel(Term term, string value, int lcid)
        {
            Entity label = new Entity { Owner = term };
            label["Value"] = value;
            label["Language"] = lcid.ToString();
            label["IsDefaultForLanguage"] = "true";
            return label;
        }
    }
}
