/*
 * Resolves text values to managed metadata terms in one term set of a term store, and can create
 * terms that are missing. A lookup first searches the term set's XML, which is kept in a cache
 * shared through the context and downloaded from the taxonomy web service when it is absent. This
 * search matches the last path segment as a label and the rest as a parent path. If that fails,
 * keyword fields fall back to a label search through the client object model. A miss against
 * cached XML clears the cache and retries once, and creating terms also clears it so later lookups
 * see them. Failures in the public lookup and update methods are logged under a per-instance id
 * and come back as null or false.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Pelvera.SharePoint.Core;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.SharePoint.Core.TaxonomyManagement;
using Pelvera.Windows.Application.Data;
using Pelvera.Windows.Logging;

namespace Core.Exporting
{
    public class TaxonomyService
    {
        /// <summary>
        /// Chosen from the input value: a value without PathSeparator is searched as a bare label,
        /// anything else as a path.
        /// </summary>
        enum TaxonomySearchType
        {
            SearchByLabel,
            SearchByAbsoluteTermPath
        }

        /// <summary>
        /// Supplies client contexts and the credentials and cookies for web service calls, and
        /// holds the term set cache shared between instances.
        /// </summary>
        SPOnlineClaimsContext context;
        /// <summary>
        /// Kept as strings and parsed to Guid at each use; a malformed value throws inside the
        /// callers' try blocks and ends as a logged failure.
        /// </summary>
        private readonly string TermStoreId;
        private readonly string TermSetId;
        private readonly bool? IsEnterpriseKeyword;
        /// <summary>
        /// True when the last XML search ran on XML that was already cached. GetTerm reads it to
        /// decide whether one cache refresh and retry could help.
        /// </summary>
        private bool fromCache = true;
        private readonly SPWebCache parentWeb;
        /// <summary>
        /// A fresh id per instance, written with every log entry so all entries from one instance
        /// can be grouped.
        /// </summary>
        private readonly Guid pInvokeId;
        /// <summary>
        /// This instance's copy of the term set XML; empty means it must be loaded again before the
        /// next XML search.
        /// </summary>
        private string termSetXml = string.Empty;

        /// <summary>
        /// Store id, set id and keyword flag come from the field's metadata, and the web used for
        /// service URLs comes from the field's parent list.
        /// </summary>
        public TaxonomyService(SPOnlineClaimsContext context, SPFieldCache field)
        {
            this.context = context;
            parentWeb = field.ParentList.ParentWeb;

            TermStoreId = field.TermStoreId;
            TermSetId = field.TermSetId;
            IsEnterpriseKeyword = field.IsEnterpriseKeyword;

            pInvokeId = Guid.NewGuid();
        }

        /// <summary>
        /// This overload leaves IsEnterpriseKeyword null, so SearchTermFromSharePoint never
        /// searches for instances built here.
        /// </summary>
        public TaxonomyService(SPOnlineClaimsContext context, SPWebCache parentWeb, string termStoreId, string termSetId)
        {
            this.context = context;
            this.parentWeb = parentWeb;

            TermStoreId = termStoreId;
            TermSetId = termSetId;

            pInvokeId = Guid.NewGuid();
        }

        public Term GetTerm(string value)
        {
            // added for replacing & and " symbols which are not allowed in taxonomy managed metadata column.
            try
            {
                // The ampersand and double quote are swapped for their full-width counterparts
                // before searching. A null value makes Replace throw, the catch logs it and null
                // is returned.
                var amp = Convert.ToChar(38);
                var fAmp = Convert.ToChar(65286);
                var dub = Convert.ToChar(34);
                var fDub = Convert.ToChar(65282);
                value = value.Replace(amp, fAmp);
                value = value.Replace(dub, fDub);

                // An empty value returns null without any search.
                if (!string.IsNullOrEmpty(value))
                {
                    Term term = null;
                    // Any occurrence of PathSeparator selects path search, so "Parent" followed by
                    // the separator and "Child" is matched as a path, while "Child" alone is
                    // matched by label.
                    var searchType =
                        value.IndexOf(Strings.PathSeparator) < 0
                            ? TaxonomySearchType.SearchByLabel
                            : TaxonomySearchType.SearchByAbsoluteTermPath;

                    term = SearchTerm(value, searchType);

                    // Note: just retrieve term set from cache when it's the first operation or no-result situation.
                    if (term == null && fromCache)
                    {
                        // Only one retry is made. When fromCache is false the XML was just
                        // downloaded or never used, so refreshing it could not change the answer.
                        CleanTermSetCache();
                        term = SearchTerm(value, searchType);
                    }
                    return term;
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(this.pInvokeId, Strings.ThisClassName, Strings.SearchTermAPI,
                    value, TermSetId, TermStoreId, ex.Message);
            }
            return null;
        }

        private Term SearchTerm(string taxonomyTerm, TaxonomySearchType searchType)
        {
            Term result = null;

            try
            {
                // The first attempt uses the whole value as given.
                if (SearchTermFromConfigFile(taxonomyTerm, searchType, out result))
                {
                    return result;
                }

                // For paths, leading segments are dropped one at a time. For A, B and C joined by
                // PathSeparator, the tries are the whole path, then B-sep-C, then C. If no
                // separator is left, IndexOf gives -1, Substring starts at 0, and the same text is
                // tried again.
                if (searchType.Equals(TaxonomySearchType.SearchByAbsoluteTermPath))
                {
                    var possibleTerm = taxonomyTerm.Trim();
                    possibleTerm = possibleTerm.Substring(possibleTerm.IndexOf(Strings.PathSeparator) + 1);
                    if (SearchTermFromConfigFile(possibleTerm, searchType, out result))
                    {
                        return result;
                    }

                    possibleTerm = possibleTerm.Substring(possibleTerm.IndexOf(Strings.PathSeparator) + 1);
                    if (SearchTermFromConfigFile(possibleTerm, searchType, out result))
                    {
                        return result;
                    }
                }

                // After failed XML searches result is null, because SearchTermFromConfigFile
                // returns true whenever it sets a term. The client object model search gets the
                // original, untrimmed value.
                if (result == null)
                {
                    if (SearchTermFromSharePoint(taxonomyTerm, out result))
                    {
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(this.pInvokeId, Strings.ThisClassName, Strings.SearchTermAPI,
                taxonomyTerm, searchType.ToString(), TermSetId, TermStoreId, ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Test Term Set could be open for term creation or not.
        /// </summary>
        /// <param name="isOpen">If true then make the Term Set  is open for term creation.</param>
        /// <returns></returns>
        public bool TermSetOpen(bool isOpen)
        {
            // Stays false on any failure, including malformed ids or an unreachable store.
            var result = false;
            using (var context = this.context.CreateClientContext())
            {
                try
                {
                    var taxSession = TaxonomySession.GetTaxonomySession(context);
                    var termStore = taxSession.TermStores.GetById(new Guid(TermStoreId));
                    var termSet = termStore.GetTermSet(new Guid(TermSetId));

                    context.Load(taxSession);
                    context.Load(termStore);
                    // Only IsOpenForTermCreation is requested on the set, because that is the only
                    // property this method reads or changes.
                    context.Load(termSet, t => t.IsOpenForTermCreation);
                    context.ExecuteQuery();
                    // Passing false never closes the set; the method then only reports the set's
                    // current state.
                    if (isOpen && !termSet.IsOpenForTermCreation)
                    {
                        termSet.IsOpenForTermCreation = true;
                        // CommitAll is only queued, and the second ExecuteQuery sends the property
                        // change together with the commit.
                        termStore.CommitAll();
                        context.ExecuteQuery();
                    }
                    // This is the client-side value, so it is true after a successful open.
                    result = termSet.IsOpenForTermCreation;
                }
                catch (Exception ex)
                {
                    LogService.ActiveLogWriter.WriteError(this.pInvokeId, Strings.ThisClassName, Strings.TermSetOpenAPI,
                        ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Try add a Term when taxonomy term doesn't exist.
        /// </summary>
        /// <param name="unavailableTermPath">Unavailable Term label or path.</param>
        /// <param name="term">Return the added term or null.</param>
        /// <returns>True: Add successful, otherwise false.</returns>
        public bool TryAddTerm(Guid parentTermId, string unavailableTermPath, out Term term)
        {
            term = null;

            try
            {
                using (var context = this.context.CreateClientContext())
                {
                    var taxSession = TaxonomySession.GetTaxonomySession(context);
                    var termStore = taxSession.TermStores.GetById(new Guid(TermStoreId));
                    var termSet = termStore.GetTermSet(new Guid(TermSetId));
                    // parentTermId may name no term. Loading it still succeeds and sets
                    // ServerObjectIsNull, which TermExist checks to choose where the first new
                    // level goes.
                    var parentTerm = termSet.GetTerm(parentTermId);
                    context.Load(taxSession);
                    context.Load(termStore);
                    context.Load(termSet, t => t.IsOpenForTermCreation);
                    context.Load(parentTerm);
                    context.ExecuteQuery();

                    // When the set is closed nothing is created and the method returns false.
                    // TermSetOpen(true) can open the set first.
                    if (termSet.IsOpenForTermCreation)
                    {
                        try
                        {
                            var createdLabel = null as string;
                            var createdTerm = null as Microsoft.SharePoint.Client.Taxonomy.Term;
                            var isFirstSegment = true;
                            // Each non-empty segment becomes one new level. For A, B and C, A goes
                            // under the parent term (or under the set root if the parent does not
                            // exist), B under A, and C under B. Doubled or trailing separators
                            // produce empty entries, which are dropped.
                            var values = unavailableTermPath.Split(new[] { Strings.PathSeparator },
                                StringSplitOptions.RemoveEmptyEntries);
                            // Labels are created in the store's default language, and each term
                            // gets a new Guid.
                            var lcid = termStore.DefaultLanguage;
                            foreach (var v in values)
                            {
                                if (isFirstSegment)
                                {
                                    isFirstSegment = false;
                                    if (TermExist(parentTerm))
                                    {
                                        createdTerm = parentTerm.CreateTerm(v, lcid, Guid.NewGuid());
                                    }
                                    else
                                    {
                                        createdTerm = termSet.CreateTerm(v, lcid, Guid.NewGuid());
                                    }
                                }
                                else
                                {
                                    createdTerm = createdTerm.CreateTerm(v, lcid, Guid.NewGuid());
                                }
                                // All creations are batched, and nothing reaches the server until
                                // the ExecuteQuery after CommitAll.
                                context.Load(createdTerm);
                                createdLabel = v;
                            }
                            termStore.CommitAll();
                            context.ExecuteQuery();

                            // If the path had no segments, createdLabel stays null and the result
                            // is false even though CommitAll ran. The returned Term carries the
                            // last label plus the id and path of the deepest new term.
                            if (!string.IsNullOrWhiteSpace(createdLabel))
                            {
                                term = new Term(createdLabel, createdTerm.Id.ToString(), createdTerm.PathOfTerm);
                            }
                        }
                        catch (Exception ex)
                        {
                            // the term might be created by another user at the same time.
                            if (parentTerm.ServerObjectIsNull.HasValue)
                            {
                                // The parent's path is included in the log only when the server
                                // reported that the parent term exists.
                                if (!parentTerm.ServerObjectIsNull.Value)
                                {
                                    LogService.ActiveLogWriter.WriteError(this.pInvokeId, Strings.ThisClassName, Strings.TryAddTermAPI,
                                   Strings.CreateTermsError, parentTerm.PathOfTerm, unavailableTermPath, ex.Message);
                                }
                                else
                                {
                                    LogService.ActiveLogWriter.WriteError(this.pInvokeId, Strings.ThisClassName, Strings.TryAddTermAPI,
                                   Strings.CreateTermsError, unavailableTermPath, ex.Message);
                                }
                            }
                            else
                            {
                                LogService.ActiveLogWriter.WriteError(this.pInvokeId, Strings.ThisClassName, Strings.TryAddTermAPI,
                                    Strings.CreateTermsError, unavailableTermPath, ex.Message);
                            }
                        }
                        finally
                        {
                            // delete the cache to update latest taxonomy terms
                            CleanTermSetCache();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This outer catch covers failures before creation starts, such as connecting,
                // parsing ids or loading; the term set cache is not cleared in that case.
                LogService.ActiveLogWriter.WriteError(this.pInvokeId, Strings.ThisClassName, Strings.TryAddTermAPI,
                    ex.Message);
            }


            return (term != null);
        }

        private bool TermExist(Microsoft.SharePoint.Client.Taxonomy.Term term_)
        {
            if (term_ == null)
            {
                return false;
            }
            if (term_.ServerObjectIsNull.HasValue)
            {
                return !term_.ServerObjectIsNull.Value;
            }

            return false;
        }

        /// <summary>
        /// Fills termSetXml from the shared cache entry keyed by the term set Guid. The XML is
        /// downloaded only when that entry is missing or blank.
        /// </summary>
        private void GetTermSets()
        {
            try
            {
                if (!this.context.TryGetTermSetCache(new Guid(TermSetId), out termSetXml)
                    || string.IsNullOrWhiteSpace(termSetXml))
                {
                    var clientTimeStamps = Strings.NoClientTimeStamps;
                    var clientVersions = Strings.NoClientVersions;
                    // The identifier lists are formatted around this instance's single store id
                    // and single set id.
                    var sharedServiceIds = string.Format(Strings.TermStoreIdList, TermStoreId);
                    var termSetIds = string.Format(Strings.TermSetIdList, TermSetId);
                    var url = this.parentWeb.Url.TrimEnd('/');
                    // lcid 0 asks for the term store's default language.
                    var lcid = 0;
                    string serverTimeStamps = null;

                    using (var wsdl = new Taxonomywebservice())
                    {
                        wsdl.Url = string.Format(Strings.TaxonomyWebService, url);
                        // The web service call reuses the client context's credentials and
                        // cookies, so it runs under the same sign-in as the client object model
                        // calls.
                        wsdl.Credentials = this.context.Handler.Credentials;
                        wsdl.CookieContainer = this.context.Handler.CookieContainer;
                        termSetXml = wsdl.GetTermSets(sharedServiceIds, termSetIds, lcid, clientTimeStamps, clientVersions,
                            out serverTimeStamps);

                        // update the cache
                        this.context.UpdateTermSetCache(new Guid(TermSetId), termSetXml);
                        // Marking the XML as freshly downloaded stops GetTerm from clearing and
                        // retrying after a miss on this XML.
                        this.fromCache = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // After a failure termSetXml keeps what the cache lookup returned. If that is null
                // or empty, SearchTermFromConfigFile falls back to the label web service.
                LogService.ActiveLogWriter.WriteError(this.pInvokeId, Strings.ThisClassName, Strings.GetTermSetsAPI,
                    this.parentWeb.Url,
                    ex.Message);
            }
        }

        // delete cache when need to use the latest terms
        private void CleanTermSetCache()
        {
            // The local copy is cleared as well as the shared entry, so the next XML search calls
            // GetTermSets even if no shared entry was found.
            termSetXml = string.Empty;
            if (this.context.TryRemoveTermSetCache(new Guid(TermSetId)))
            {
                // A trace is written only when a shared entry was actually removed.
                LogService.Trace(() =>
                {
                    LogService.ActiveLogWriter.WriteLine(this.pInvokeId, Strings.ThisClassName, Strings.CleanTermSetXmlAPI,
                        TermSetId);
                });
            }
        }

        /// <summary>
        /// Searches the term set XML for the value's last segment, constrained by its parent path,
        /// and returns true when a term was built. It falls back to the label web service only if
        /// no XML could be obtained.
        /// </summary>
        private bool SearchTermFromConfigFile(string value, TaxonomySearchType searchType, out Term term)
        {
            var taxonomyTerm = value.Trim();
            var path = string.Empty;
            var wssTermPath = string.Empty;
            term = null;
            // Reset on every call; GetTermSets or the web service fallback sets it back to false.
            this.fromCache = true;

            // absolute path or abstract path
            if (value.IndexOf(Strings.PathSeparator) >= 0 || (searchType == TaxonomySearchType.SearchByAbsoluteTermPath))
            {
                // The value is split at the last separator: for A, B and C, the label is C and the
                // path A-sep-B becomes A and B joined by ParentPathSeparator, the form used for
                // parent paths in the XML. Path-type values without a separator, such as
                // SearchTerm's last trimmed try, keep an empty path. In that case only the label
                // and the term set constrain the match.
                var idx = value.LastIndexOf(Strings.PathSeparator);
                if (idx > -1)
                {
                    taxonomyTerm = value.Substring(idx + 1);

                    path = value.Substring(0, idx).Trim();
                    if (path.StartsWith(Strings.PathSeparator))
                    {
                        path = path.Substring(1);
                    }
                    wssTermPath = path.Replace(Strings.PathSeparator, Strings.ParentPathSeparator);
                }
            }

            // The XML is loaded once per instance and loaded again only after CleanTermSetCache
            // empties it.
            if (string.IsNullOrEmpty(termSetXml))
            {
                GetTermSets();
            }

            if (!string.IsNullOrEmpty(termSetXml))
            {
                using (var stringReader = new StringReader(termSetXml))
                {
                    var reader = new XPathDocument(stringReader);
                    XPathNavigator navigator = reader.CreateNavigator();

                    // The label is placed into the XPath through string.Format, and the custom
                    // XSLT context binds the namespace prefix the expression uses.
                    var xPath = string.Format(Strings.ConfigXPathWssTermsTerm, taxonomyTerm);
                    XPathXsltContext xsltContext = new XPathXsltContext();
                    xsltContext.AddNamespace(Strings.WssTermsPrefix, Strings.XmlNamespace);
                    XPathExpression xPathExpr = navigator.Compile(xPath);
                    xPathExpr.SetContext(xsltContext);
                    XPathNodeIterator nodes = navigator.Select(xPathExpr);

                    if (nodes.Count == 0)
                    {
                        term = null;
                    }
                    else
                    {
                        // Each hit is a label node, and two parent moves lift it to its term
                        // element. That element's XML is then checked for membership in this term
                        // set and path. The loop stops at the first term that resolves, so among
                        // duplicate labels the first qualifying one in document order wins.
                        while (nodes.MoveNext() && (term == null))
                        {
                            var current = nodes.Current;
                            if (current != null && current.MoveToParent() && current.MoveToParent())
                            {
                                var labelXmlContext = current.OuterXml; // set wssterm as the focus
                                term = SearchTerm(labelXmlContext, Strings.TermMembershipsXPath, taxonomyTerm, wssTermPath,
                                    searchType, TermSetId);
                            }
                        }
                    }
                }
            }
            else
            {
                // With no XML available, the term is looked up by label through the service. The
                // result is not treated as cached, so GetTerm will not retry.
                term = SearchTermFromWebService(taxonomyTerm, wssTermPath, searchType, TermSetId);
                this.fromCache = false;
            }

            return (term != null);
        }

        /// <summary>
        /// The term set id is passed on so that label matches from other term sets are filtered out
        /// by the membership XPath.
        /// </summary>
        private Term SearchTermFromWebService(string taxonomyTerm, string wssTermPath, TaxonomySearchType searchType,
            string termSetId)
        {
            using (var wsdl = new Taxonomywebservice())
            {
                var url = this.parentWeb.Url.TrimEnd('/');
                wsdl.Url = string.Format(Strings.TaxonomyWebService, url);
                wsdl.Credentials = this.context.Handler.Credentials;
                wsdl.CookieContainer = this.context.Handler.CookieContainer;
                // Exact label match for up to 100 results.
                var results = wsdl.GetTermsByLabel(taxonomyTerm, 0, StringMatchOption.ExactMatch, 100, "", false);
                return SearchTerm(results, Strings.TermsByLabelMembershipsXPath, taxonomyTerm, wssTermPath, searchType,
                    termSetId);
            }
        }

        /// <summary>
        /// Selects the first membership node in the given term set, narrowed by parent path for
        /// path searches, and builds a Term from the term element above it. Returns null when
        /// nothing matches.
        /// </summary>
        private Term SearchTerm(string xmlContext, string xPath, string taxonomyTerm, string wssTermPath,
            TaxonomySearchType searchType,
            string termSetId)
        {
            Term result = null;

            if (!string.IsNullOrEmpty(xmlContext))
            {
                // A path-type search uses the path expression even when wssTermPath is empty.
                var isAbsolutePath = (!string.IsNullOrEmpty(wssTermPath)
                                      || (searchType == TaxonomySearchType.SearchByAbsoluteTermPath));

                using (var stringReader = new StringReader(xmlContext))
                {
                    var reader = new XPathDocument(stringReader);
                    XPathNavigator navigator = reader.CreateNavigator();
                    var xPathExpression = string.Format(Strings.XPathTerm, xPath, termSetId);
                    if (isAbsolutePath)
                    {
                        xPathExpression = string.Format(Strings.XPathTerms, xPath, wssTermPath,
                            termSetId);
                    }

                    XPathXsltContext xsltContext = new XPathXsltContext();
                    xsltContext.AddNamespace(Strings.WssTermsPrefix, Strings.XmlNamespace);
                    XPathExpression xPathExpr = navigator.Compile(xPathExpression);
                    xPathExpr.SetContext(xsltContext);
                    XPathNavigator navigatorXmlTerm = navigator.SelectSingleNode(xPathExpr);
                    if (navigatorXmlTerm != null)
                    {
                        // The membership's path attribute must be read before moving up, because
                        // afterwards the navigator points at the term element.
                        var parentPath = navigatorXmlTerm.GetAttribute(Strings.Path, "");
                        if (navigatorXmlTerm != null && navigatorXmlTerm.MoveToParent() &&
                            navigatorXmlTerm.MoveToParent()) // move focus to s resultset
                        {
                            var id = navigatorXmlTerm.GetAttribute(Strings.TaxID, "");
                            var termPath = String.Empty;
                            // The default label is read from the term element's own XML rather
                            // than from the matched label.
                            var termLabel = FindDefaultLabel(navigatorXmlTerm.OuterXml, Strings.DefaultLabelXPath);
                            // Terms without a parent path use their label as the path, otherwise
                            // the label is appended to the parent path after its parent path
                            // separators are turned into path separators.
                            if (String.IsNullOrEmpty(parentPath))
                            {
                                termPath = termLabel;
                            }
                            else
                            {
                                termPath = string.Format(Strings.TermPath, parentPath.Replace(Strings.ParentPathSeparator,
                                    Strings.PathSeparator), termLabel);
                            }
                            // If either parent move fails, result stays null.
                            result = new Term(termLabel, id, termPath);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the Value attribute of the first node matching the expression, or an empty
        /// string when none matches. That empty label then also becomes the path of a term without
        /// a parent path.
        /// </summary>
        private string FindDefaultLabel(string wssTerm, string xPathExpression)
        {
            var sTermValue = string.Empty;
            using (var stringReader = new StringReader(wssTerm))
            {
                var reader = new XPathDocument(stringReader);
                XPathNavigator navigator = reader.CreateNavigator();
                XPathNavigator navigatorXml_s_term = navigator.SelectSingleNode(xPathExpression);

                if (navigatorXml_s_term != null)
                {
                    sTermValue = navigatorXml_s_term.GetAttribute(Strings.Value, "");
                }
            }

            return sTermValue;
        }

        private bool SearchTermFromSharePoint(string value, out Term term)
        {
            term = null;

            // Only fields flagged as enterprise keywords are searched this way; all others return
            // false at once.
            if (IsEnterpriseKeyword != null && IsEnterpriseKeyword == true)
            {
                try
                {
                    using (var context = this.context.CreateClientContext())
                    {
                        var taxSession = TaxonomySession.GetTaxonomySession(context);
                        var keywordTermStore = taxSession.GetDefaultKeywordsTermStore();
                        var termSet = keywordTermStore.KeywordsTermSet;

                        context.Load(termSet);
                        context.ExecuteQuery();

                        // The search runs only when the field's term set is the store's default
                        // keywords set; otherwise the method returns false.
                        if (termSet.Id.Equals(new Guid(TermSetId)))
                        {
                            // don't search the terms from the root since the inefficacy when the term is too deeper,
                            // such as fowllowing format as a/b/c, only search the last node
                            var trimmedValue = value.Trim();
                            var idx = trimmedValue.LastIndexOf(Strings.PathSeparator);
                            var searchValue = idx > -1
                                ? trimmedValue.Substring(idx + 1)
                                : trimmedValue;

                            var matchInfo = new LabelMatchInformation(context)
                            {
                                TermLabel = searchValue,
                                TrimUnavailable = true,
                            };

                            var result = termSet.GetTerms(matchInfo);
                            context.Load(result);
                            context.ExecuteQuery();

                            // The first returned term is used. False results when the collection
                            // or the term is reported null on the server.
                            if (result.ServerObjectIsNull.HasValue)
                            {
                                if (!result.ServerObjectIsNull.Value)
                                {
                                    var resultTerm = result.FirstOrDefault();
                                    if (resultTerm != null)
                                    {
                                        if (resultTerm.ServerObjectIsNull.HasValue)
                                        {
                                            if (!resultTerm.ServerObjectIsNull.Value)
                                            {
                                                term = new Term(resultTerm.Name, resultTerm.Id.ToString(), resultTerm.PathOfTerm);
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged, and false is returned through the final line.
                    LogService.ActiveLogWriter.WriteError(this.pInvokeId, Strings.ThisClassName,
                                    Strings.SearchTermFromSharePointAPI, ex.Message);
                }
            }

            return false;
        }
    }
}
