// Stand-in for Microsoft's SharePoint CSOM client (Microsoft.SharePoint.Client.Taxonomy), which no
// registry here serves: managed metadata (term stores, groups, term sets, terms, labels), with only
// the members the project calls. Each member only queues work; ExecuteQuery carries it to the
// SharePoint stand-in. GetByName/GetById on a collection fail ExecuteQuery when nothing matches;
// TermStore.GetGroup/GetTermSet and TermSet.GetTerm give an object whose ServerObjectIsNull is true.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public sealed class TaxonomySession : ClientObject
    {
        TaxonomySession(ClientRuntimeContext context, ObjectPath path) : base(context, path) { }

        public static TaxonomySession GetTaxonomySession(ClientRuntimeContext context)
        {
            return new TaxonomySession(context, context.NewPath("Static", "TaxonomySession"));
        }

        public TermStoreCollection TermStores { get { return Child("TermStores", (c, p) => new TermStoreCollection(c, p)); } }
        public TermStore GetDefaultSiteCollectionTermStore() { return Invoke("GetDefaultSiteCollectionTermStore", (c, p) => new TermStore(c, p)); }
        public TermStore GetDefaultKeywordsTermStore() { return Invoke("GetDefaultKeywordsTermStore", (c, p) => new TermStore(c, p)); }
    }

    /// <summary>What term stores, groups, term sets and terms share.</summary>
    public class TaxonomyItem : ClientObject
    {
        internal TaxonomyItem(ClientRuntimeContext context, ObjectPath path) : base(context, path) { }

        public Guid Id { get { return GetGuid("Id"); } }
        public string Name { get { return GetText("Name"); } set { SetValue("Name", value); } }

        /// <summary>Deletes the group (which must hold no term set), term set or term (with its terms).</summary>
        public void DeleteObject() { Call("DeleteObject"); }
    }

    public sealed class TermStoreCollection : ClientObjectCollection<TermStore>
    {
        internal TermStoreCollection(ClientRuntimeContext context, ObjectPath path) : base(context, path, (c, p) => new TermStore(c, p)) { }

        public TermStore GetById(Guid id) { return Invoke("GetById", (c, p) => new TermStore(c, p), id); }
        public TermStore GetByName(string name) { return Invoke("GetByName", (c, p) => new TermStore(c, p), name); }
    }

    public sealed class TermStore : TaxonomyItem
    {
        internal TermStore(ClientRuntimeContext context, ObjectPath path) : base(context, path) { }

        public int DefaultLanguage { get { return GetInt("DefaultLanguage"); } }
        public int WorkingLanguage { get { return GetInt("WorkingLanguage"); } set { SetValue("WorkingLanguage", value); } }
        public IEnumerable<int> Languages { get { return GetText("Languages").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse); } }
        public TermGroupCollection Groups { get { return Child("Groups", (c, p) => new TermGroupCollection(c, p)); } }
        public TermSet KeywordsTermSet { get { return Child("KeywordsTermSet", (c, p) => new TermSet(c, p)); } }

        public TermGroup CreateGroup(string name, Guid id) { return Create("CreateGroup", (c, p) => new TermGroup(c, p), name, id); }
        public TermGroup GetGroup(Guid id) { return Invoke("GetGroup", (c, p) => new TermGroup(c, p), id); }
        public TermSet GetTermSet(Guid termSetId) { return Invoke("GetTermSet", (c, p) => new TermSet(c, p), termSetId); }

        /// <summary>Changes are kept as they arrive; this commits nothing more.</summary>
        public void CommitAll() { Call("CommitAll"); }
        public void UpdateCache() { Call("UpdateCache"); }
    }

    public sealed class TermGroupCollection : ClientObjectCollection<TermGroup>
    {
        internal TermGroupCollection(ClientRuntimeContext context, ObjectPath path) : base(context, path, (c, p) => new TermGroup(c, p)) { }

        public TermGroup GetByName(string name) { return Invoke("GetByName", (c, p) => new TermGroup(c, p), name); }
    }

    public sealed class TermGroup : TaxonomyItem
    {
        internal TermGroup(ClientRuntimeContext context, ObjectPath path) : base(context, path) { }

        public string Description { get { return GetText("Description"); } set { SetValue("Description", value); } }
        public TermSetCollection TermSets { get { return Child("TermSets", (c, p) => new TermSetCollection(c, p)); } }

        public TermSet CreateTermSet(string name, Guid newTermSetId, int lcid)
        {
            return Create("CreateTermSet", (c, p) => new TermSet(c, p), name, newTermSetId, lcid);
        }
    }

    public sealed class TermSetCollection : ClientObjectCollection<TermSet>
    {
        internal TermSetCollection(ClientRuntimeContext context, ObjectPath path) : base(context, path, (c, p) => new TermSet(c, p)) { }

        public TermSet GetByName(string name) { return Invoke("GetByName", (c, p) => new TermSet(c, p), name); }
    }

    /// <summary>What terms hang under: a term set or a term.</summary>
    public class TermSetItem : TaxonomyItem
    {
        internal TermSetItem(ClientRuntimeContext context, ObjectPath path) : base(context, path) { }

        public TermCollection Terms { get { return Child("Terms", (c, p) => new TermCollection(c, p)); } }

        public Term CreateTerm(string name, int lcid, Guid newTermId)
        {
            return Create("CreateTerm", (c, p) => new Term(c, p), name, lcid, newTermId);
        }
    }

    public sealed class TermSet : TermSetItem
    {
        internal TermSet(ClientRuntimeContext context, ObjectPath path) : base(context, path) { }

        public string Description { get { return GetText("Description"); } set { SetValue("Description", value); } }
        public string Contact { get { return GetText("Contact"); } set { SetValue("Contact", value); } }
        public bool IsOpenForTermCreation { get { return GetBool("IsOpenForTermCreation"); } set { SetValue("IsOpenForTermCreation", value); } }

        public Term GetTerm(Guid termId) { return Invoke("GetTerm", (c, p) => new Term(c, p), termId); }

        /// <summary>Terms of the set, at any level, with a label equal to TermLabel (ignoring case).</summary>
        public TermCollection GetTerms(LabelMatchInformation labelMatchInformation)
        {
            return Invoke("GetTerms", (c, p) => new TermCollection(c, p), labelMatchInformation);
        }
    }

    public sealed class Term : TermSetItem
    {
        internal Term(ClientRuntimeContext context, ObjectPath path) : base(context, path) { }

        public string Description { get { return GetText("Description"); } }
        public LabelCollection Labels { get { return Child("Labels", (c, p) => new LabelCollection(c, p)); } }
        /// <summary>Names from the top-level term down to this one: "Europe;France".</summary>
        public string PathOfTerm { get { return GetText("PathOfTerm"); } }

        public void SetDescription(string description, int lcid) { Call("SetDescription", description, lcid); }

        public Label CreateLabel(string labelName, int lcid, bool isDefault)
        {
            return Create("CreateLabel", (c, p) => new Label(c, p), labelName, lcid, isDefault);
        }
    }

    public sealed class TermCollection : ClientObjectCollection<Term>
    {
        internal TermCollection(ClientRuntimeContext context, ObjectPath path) : base(context, path, (c, p) => new Term(c, p)) { }

        public Term GetByName(string name) { return Invoke("GetByName", (c, p) => new Term(c, p), name); }
    }

    public sealed class Label : ClientObject
    {
        internal Label(ClientRuntimeContext context, ObjectPath path) : base(context, path) { }

        public string Value { get { return GetText("Value"); } }
        public int Language { get { return GetInt("Language"); } }
        public bool IsDefaultForLanguage { get { return GetBool("IsDefaultForLanguage"); } }
    }

    public sealed class LabelCollection : ClientObjectCollection<Label>
    {
        internal LabelCollection(ClientRuntimeContext context, ObjectPath path) : base(context, path, (c, p) => new Label(c, p)) { }
    }

    public sealed class LabelMatchInformation : ClientObject, IValueArgument
    {
        /// <summary>
        /// Only TermLabel and TrimUnavailable exist and are sent here; the real class also has
        /// settings such as Lcid, StringMatchOption, ResultCollectionSize, DefaultLabelOnly and
        /// TrimDeprecated, which this stub lacks, so a query cannot narrow or widen the match
        /// through them.
        /// </summary>
        public LabelMatchInformation(ClientRuntimeContext context) : base(context, context.NewPath("Constructor", "LabelMatchInformation")) { }

        public string TermLabel { get; set; }
        public bool TrimUnavailable { get; set; }

        IEnumerable<KeyValuePair<string, object>> IValueArgument.Values
        {
            get
            {
                yield return new KeyValuePair<string, object>("TermLabel", TermLabel);
                yield return new KeyValuePair<string, object>("TrimUnavailable", TrimUnavailable);
            }
        }
    }
}
