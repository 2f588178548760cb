namespace Core.Exporting
{
    /// <summary>
    /// Texts of the taxonomy search: log names and messages, the taxonomy web service's address
    /// and request lists, and the XPaths over its answers. The web service answers terms as
    /// T elements in its own namespace: T (a9 the term id) holds LS with one TL per label (a32 the
    /// label, a31 "true" for the default label) and TMS with one TM per term set the term is in
    /// (a24 the term set id, a40 the labels of the parent terms from the top down, joined by ';',
    /// empty for a top-level term).
    /// </summary>
    internal static class Strings
    {
        #region Log names and messages

        public const string ThisClassName = "TaxonomyService";
        public const string SearchTermAPI = "GetTerm";
        public const string TermSetOpenAPI = "TermSetOpen";
        public const string TryAddTermAPI = "TryAddTerm";
        public const string GetTermSetsAPI = "GetTermSets";
        public const string CleanTermSetXmlAPI = "CleanTermSetCache";
        public const string SearchTermFromSharePointAPI = "SearchTermFromSharePoint";
        public const string CreateTermsError = "Creating the missing terms failed:";
        public const string XPathNavigatorIsNullError = "The XPath navigator is null.";

        #endregion

        #region Term paths

        /// <summary>
        /// Separates the levels of a term path as the runner's input writes it: "Europe/France".
        /// </summary>
        public const string PathSeparator = "/";

        /// <summary>
        /// Separates the levels of a parent path in the web service's answer (TM a40).
        /// </summary>
        public const string ParentPathSeparator = ";";

        /// <summary>
        /// Parent path and label.
        /// </summary>
        public const string TermPath = "{0}/{1}";

        #endregion

        #region Taxonomy web service

        /// <summary>
        /// The service under a web's URL.
        /// </summary>
        public const string TaxonomyWebService = "{0}/_vti_bin/TaxonomyClientService.asmx";

        /// <summary>
        /// GetTermSets' list of term store ids, for one term store.
        /// </summary>
        public const string TermStoreIdList = "<sspIds><sspId>{0}</sspId></sspIds>";

        /// <summary>
        /// GetTermSets' list of term set ids, for one term set.
        /// </summary>
        public const string TermSetIdList = "<termSetIds><termSetId>{0}</termSetId></termSetIds>";

        /// <summary>
        /// GetTermSets' client time stamps: none held, so the whole term set is answered.
        /// </summary>
        public const string NoClientTimeStamps = "<timeStamps><timeStamp>0</timeStamp></timeStamps>";

        /// <summary>
        /// GetTermSets' client versions: 0, the term set is not held yet.
        /// </summary>
        public const string NoClientVersions = "<versions><version>0</version></versions>";

        #endregion

        #region XPaths over the web service's answers

        public const string WssTermsPrefix = "wssterms";
        public const string XmlNamespace = "http://schemas.microsoft.com/sharepoint/taxonomy/soap/";

        /// <summary>
        /// The labels equal to {0}, in a GetTermSets answer.
        /// </summary>
        public const string ConfigXPathWssTermsTerm = "//wssterms:T/wssterms:LS/wssterms:TL[@a32='{0}']";

        /// <summary>
        /// The term set memberships of a single term (T as the document).
        /// </summary>
        public const string TermMembershipsXPath = "/wssterms:T/wssterms:TMS/wssterms:TM";

        /// <summary>
        /// The term set memberships of the terms of a GetTermsByLabel answer.
        /// </summary>
        public const string TermsByLabelMembershipsXPath = "//wssterms:TermStore/wssterms:T/wssterms:TMS/wssterms:TM";

        /// <summary>
        /// Memberships {0} in the term set {1}.
        /// </summary>
        public const string XPathTerm = "{0}[@a24='{1}']";

        /// <summary>
        /// Memberships {0} under the parent path {1} in the term set {2}.
        /// </summary>
        public const string XPathTerms = "{0}[@a40='{1}'][@a24='{2}']";

        /// <summary>
        /// The default label of a term (T as the document), read without namespace prefixes.
        /// </summary>
        public const string DefaultLabelXPath = "//*[local-name()='TL'][@a31='true']";

        /// <summary>
        /// TM: the parent path.
        /// </summary>
        public const string Path = "a40";

        /// <summary>
        /// T: the term id.
        /// </summary>
        public const string TaxID = "a9";

        /// <summary>
        /// TL: the label.
        /// </summary>
        public const string Value = "a32";

        #endregion
    }
}
