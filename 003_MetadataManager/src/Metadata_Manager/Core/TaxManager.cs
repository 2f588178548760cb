/*********************************************************************************
 * FILENAME :        TaxManager.cs
 *
 * DESCRIPTION :
 *       Managing Term Fields functionality for Metadata Manager
 *
 * NOTES :
 *       This file is part of Metadata_Manager Solution for SharePoint.
 *
*********************************************************************************/
using static Common.FileReader;
using Metadata_Manager.Pages;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using System;
using System.Data;
using System.Diagnostics;
using System.Threading.Tasks;
using Pelvera.SharePoint.Core;
using Pelvera.BrivoLix.Core.SharePoint;
using System.Net;
using Pelvera.Windows;
using Pelvera.Windows.Logging;
using System.Linq;

namespace Metadata_Manager.Core
{
    /// <summary>
    /// Static helpers that link the desktop tree view to SharePoint Online through client-side
    /// object model calls: spreadsheet import and export of term store contents, and creation of
    /// groups, term sets, terms and content types. Every method opens its own client context from
    /// the supplied claims context and disposes it before returning, so no server objects are
    /// shared between calls. Failures are caught and logged rather than thrown: the void methods
    /// just return, the bool methods return false, and the lookups return null or an empty result.
    /// </summary>
    public static class TaxManager
    {
        /// <summary>
        /// Reads the first worksheet of the file at filePath and creates whatever groups, term sets
        /// and terms its rows name under the selected term store, reusing any that already exist.
        /// Each server change is sent as soon as it is made, so an exception partway through leaves
        /// the earlier rows imported. The shared catch at the end means the first failing row also
        /// stops all rows after it.
        /// </summary>
        public static async Task Import(SPOnlineClaimsContext taxContext, TreeViewItem selectedItem, string filePath)
        {
            try
            {
                // Only the first sheet is imported; any other sheets in the workbook are ignored.
                string firstSheetName = Pelvera.Windows.Application.Data.OpenXmlManager.GetSheets(filePath)[0].ToString();
                // If the sheet fails validation the method ends without importing or logging
                // anything.
                if (FileInfoFetcher.IsValidMetadataTable(filePath, firstSheetName, true))
                {
                    // Reads every record as a single page, starting at record 0 and spanning
                    // TotalRecordCount records, so the extracted table then holds the whole sheet.
                    FileInfoFetcher.ReadMetadataFileAsPage(0, (int)FileInfoFetcher.TotalRecordCount);
                    DataTable dtExtractedMetaData = FileInfoFetcher.ExtractedMetadataTable();

                    foreach (DataRow row in dtExtractedMetaData.Rows)
                    {
                        string storeName = row[Resources.Files.Strings.IMPORTINGFILEHEADER_STORENAME].ToString();
                        string groupName = row[Resources.Files.Strings.IMPORTINGFILEHEADER_GROUPNAME].ToString();
                        string termName = row[Resources.Files.Strings.IMPORTINGFILEHEADER_TERMSETNAME].ToString();
                        // The row's store name must match the selected tree node's title, ignoring
                        // case and surrounding spaces. Rows for other stores are skipped silently,
                        // as are all rows when the context is null.
                        if (string.Equals(selectedItem.Title.Trim(), storeName.Trim(), StringComparison.InvariantCultureIgnoreCase) && taxContext != null)//If Mune tree, Selected Item and Excel Sheet Title are the same then go forward
                        {
                            // A fresh client context is opened for each matching row and disposed
                            // at the end of that row, including when continue or break leaves the
                            // block early.
                            using (var taxClientContext = taxContext.CreateClientContext())
                            {
                                var termStores = TaxonomySession.GetTaxonomySession(taxClientContext).TermStores;
                                taxClientContext.Load(termStores);
                                taxClientContext.ExecuteQuery();

                                // A row with no group name cannot place anything, so it is
                                // skipped. The continue moves on to the next spreadsheet row.
                                if (string.IsNullOrEmpty(groupName))
                                {
                                    continue;
                                }
                                else
                                {
                                    foreach (var store in termStores)
                                    {
                                        var groups = store.Groups;
                                        // This comparison is exact and untrimmed, unlike the check
                                        // above. A row whose store cell differs only in case or
                                        // spacing passes that check but matches no store here, and
                                        // so imports nothing.
                                        if (store.Name == storeName)
                                        {
                                            taxClientContext.Load(groups);
                                            taxClientContext.ExecuteQuery();
                                            // GetByName only builds a server reference; whether
                                            // the group exists shows when the reference is loaded.
                                            // A failed load is taken as "not there", whatever the
                                            // cause, and leads to creating the group.
                                            var groupingToImport = groups.GetByName(groupName);
                                            bool isTermGroupExist = false;
                                            try
                                            {
                                                taxClientContext.Load(groupingToImport);
                                                taxClientContext.ExecuteQuery();
                                                isTermGroupExist = true;
                                            }
                                            catch (Exception) { isTermGroupExist = false; }
                                            if (isTermGroupExist == false)
                                            {
                                                // A new group gets a fresh random id; only its name
                                                // comes from the file.
                                                Guid gid = Guid.NewGuid();
                                                groupingToImport = store.CreateGroup(groupName, gid);
                                                taxClientContext.Load(groupingToImport);
                                                taxClientContext.ExecuteQuery();
                                            }

                                            // A row naming a group but no term set stops after
                                            // ensuring the group exists; the break leaves the
                                            // store loop, and the row is done.
                                            if (string.IsNullOrEmpty(termName))
                                                break;
                                            var termSets = groupingToImport.TermSets;
                                            taxClientContext.Load(termSets);
                                            taxClientContext.ExecuteQuery();
                                            // The same load-or-create test as for the group
                                            // decides whether the term set must be made.
                                            var termSetToImport = termSets.GetByName(termName);
                                            bool isTermSetExist = false;
                                            try
                                            {
                                                taxClientContext.Load(termSetToImport);
                                                taxClientContext.ExecuteQuery();
                                                isTermSetExist = true;
                                            }
                                            catch (Exception) { isTermSetExist = false; }
                                            if (isTermSetExist == false)
                                            {
                                                Guid id = Guid.NewGuid();
                                                // The language comes from the selected node. A
                                                // numeric LCID such as 1033 passes through
                                                // unchanged. Text that is not a number, or a value
                                                // above 32767, throws, and the outer catch then ends
                                                // the whole import.
                                                int languageID = Convert.ToInt16(selectedItem.Language);
                                                termSetToImport = groupingToImport.CreateTermSet(termName, id, languageID);
                                                // The new term set is not loaded back. Its handle is
                                                // used directly as the parent for the terms below,
                                                // and those requests are sent together with later
                                                // queries.
                                                taxClientContext.ExecuteQuery();
                                            }

                                            // Holds the most recently found or created term, which
                                            // is the parent for the next non-empty column. It
                                            // starts null so that the first level goes directly
                                            // into the term set.
                                            Term term = null;
                                            // Columns from index 3 onward hold the term levels of
                                            // one path. The first non-empty column gives a
                                            // top-level term in the term set, and each later
                                            // non-empty column a child of the term before it. A row
                                            // "Store, Group, Set, A, B, C" therefore yields A > B > C.
                                            for (int i = 3; i < dtExtractedMetaData.Columns.Count; i++)
                                            {
                                                // Empty cells are skipped without resetting the
                                                // parent. For example, a row A, empty, C still
                                                // places C under A.
                                                string termNameToImport = row[i].ToString();
                                                if (!string.IsNullOrEmpty(termNameToImport))
                                                {
                                                    int languageID = Convert.ToInt16(selectedItem.Language);
                                                    // Same existence test as for the term set: a term
                                                    // of this name already under its parent (from an
                                                    // earlier row or import) is reused, as the server
                                                    // refuses a second one.
                                                    var termToImport = (term == null ? termSetToImport.Terms : term.Terms).GetByName(termNameToImport);
                                                    bool isTermExist = false;
                                                    try
                                                    {
                                                        taxClientContext.Load(termToImport);
                                                        taxClientContext.ExecuteQuery();
                                                        isTermExist = true;
                                                    }
                                                    catch (Exception) { isTermExist = false; }
                                                    // An existing term is not recreated; it only becomes
                                                    // the parent for the next level.
                                                    if (isTermExist)
                                                    {
                                                        term = termToImport;
                                                    }
                                                    else if (term == null)
                                                    {
                                                        // With no parent yet, the term is created at the top
                                                        // of the term set under a new random id.
                                                        term = termSetToImport.CreateTerm(termNameToImport, languageID, Guid.NewGuid());
                                                        taxClientContext.ExecuteQuery();
                                                    }
                                                    else
                                                    {
                                                        // Otherwise the term is created as a child of the
                                                        // previous level. Creating it makes it the parent
                                                        // for the next column.
                                                        term = term.CreateTerm(termNameToImport, languageID, Guid.NewGuid());
                                                        taxClientContext.ExecuteQuery();
                                                    }
                                                }
                                            }
                                            // Only one store can match by name, so the search
                                            // stops after the first match and the next row begins.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logs only the exception message; the caller gets no sign that the import stopped
                // early.
                LogService.ActiveLogWriter.WriteError(Guid.Empty, Resources.Files.Log_Strings.ADC_CLASS_NAME_TermManager, Resources.Files.Log_Strings.ADC_METHOD_NAME_TermSetImport, e.Message);
            }
        }

        /// <summary>
        /// Writes the selected term store's groups, term sets and top-level terms to a new
        /// worksheet and opens the written file. Nothing is written when the context is null or no
        /// store's name exactly equals the selected node's title.
        /// </summary>
        public static async Task Export(SPOnlineClaimsContext taxContext, TreeViewItem selectedItem, string fileName, string sheetName)
        {

            // Starts with three columns for store, group and term set. A fourth column, L1, is
            // added only once a term is met.
            DataTable dt = new DataTable();
            try
            {
                if (taxContext != null)
                {
                    using (var taxClientContext = taxContext.CreateClientContext())
                    {
                        var termSession = TaxonomySession.GetTaxonomySession(taxClientContext);
                        var termStores = termSession.TermStores;
                        taxClientContext.Load(termStores);
                        taxClientContext.ExecuteQuery();
                        dt.Columns.Add(Resources.Files.Strings.IMPORTINGFILEHEADER_STORENAME);//StoreName
                        dt.Columns.Add(Resources.Files.Strings.IMPORTINGFILEHEADER_GROUPNAME);//GroupName
                        dt.Columns.Add(Resources.Files.Strings.IMPORTINGFILEHEADER_TERMSETNAME);//TermSetName

                        foreach (var store in termStores)
                        {
                            var groups = store.Groups;

                            // Exact, case-sensitive match on the store name.
                            if (store.Name == selectedItem.Title)
                            {
                                try
                                {
                                    taxClientContext.Load(groups);
                                    taxClientContext.ExecuteQuery();
                                    DataRow newRow;
                                    foreach (var termGroup in groups)
                                    {
                                        // Each group gets its own row with the term set column
                                        // left empty. This lets an empty group still appear in the
                                        // file.
                                        DataRow dr = dt.NewRow();
                                        dr[Resources.Files.Strings.IMPORTINGFILEHEADER_STORENAME] = store.Name;
                                        dr[Resources.Files.Strings.IMPORTINGFILEHEADER_GROUPNAME] = termGroup.Name;
                                        dt.Rows.Add(dr);

                                        var termSets = termGroup.TermSets;
                                        taxClientContext.Load(termSets);
                                        taxClientContext.ExecuteQuery();
                                        foreach (var termSet in termSets)
                                        {
                                            // Each term set likewise gets a row of its own, ahead
                                            // of its terms.
                                            DataRow termSetRow = dt.NewRow();
                                            termSetRow[Resources.Files.Strings.IMPORTINGFILEHEADER_STORENAME] = store.Name;
                                            termSetRow[Resources.Files.Strings.IMPORTINGFILEHEADER_GROUPNAME] = termGroup.Name;
                                            termSetRow[Resources.Files.Strings.IMPORTINGFILEHEADER_TERMSETNAME] = termSet.Name;
                                            dt.Rows.Add(termSetRow);

                                            // Only the term set's direct terms are loaded, so the
                                            // export holds a single term level. For store S, group
                                            // G and set T with terms a and b, the rows are
                                            // (S,G,,), (S,G,T,), (S,G,T,a) and (S,G,T,b).
                                            var terms = termSet.Terms;
                                            taxClientContext.Load(terms);
                                            taxClientContext.ExecuteQuery();
                                            foreach (var term in terms)
                                            {
                                                DataRow dataRow = dt.NewRow();
                                                // L1 is added on the first term. A store with no
                                                // terms therefore produces a three-column sheet.
                                                if (!dt.Columns.Contains("L1"))
                                                {
                                                    dt.Columns.Add("L1");
                                                }
                                                dataRow[Resources.Files.Strings.IMPORTINGFILEHEADER_STORENAME] = store.Name;
                                                dataRow[Resources.Files.Strings.IMPORTINGFILEHEADER_GROUPNAME] = termGroup.Name;
                                                dataRow[Resources.Files.Strings.IMPORTINGFILEHEADER_TERMSETNAME] = termSet.Name;
                                                dataRow["L1"] = term.Name;

                                                dt.Rows.Add(dataRow);
                                            }
                                        }
                                    }
                                    // A row whose cells are the first three column names is
                                    // inserted at the top, ahead of all data rows. The L1 column
                                    // has no entry in this row.
                                    newRow = dt.NewRow();
                                    newRow[Resources.Files.Strings.IMPORTINGFILEHEADER_STORENAME] = dt.Columns[0].ColumnName;
                                    newRow[Resources.Files.Strings.IMPORTINGFILEHEADER_GROUPNAME] = dt.Columns[1].ColumnName;
                                    newRow[Resources.Files.Strings.IMPORTINGFILEHEADER_TERMSETNAME] = dt.Columns[2].ColumnName;
                                    dt.Rows.InsertAt(newRow, 0);
                                    // The file is opened only when writing reports success.
                                    if (FileInfoFetcher.WriteXLSX(fileName, sheetName, dt))
                                    {
                                        // Launches the file through its associated application.
                                        Process.Start(fileName);
                                    }
                                    // Stops after the first store with a matching name, so the
                                    // sheet covers only that store.
                                    break;
                                }
                                catch (Exception e)
                                {
                                    // A failure inside the matched store is logged here, and the
                                    // store loop carries on. Nothing is written for that store.
                                    LogService.ActiveLogWriter.WriteError(Guid.Empty, Resources.Files.Log_Strings.ADC_CLASS_NAME_TermManager, Resources.Files.Log_Strings.ADC_METHOD_NAME_TermSetExport, e.Message);
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, Resources.Files.Log_Strings.ADC_CLASS_NAME_TermManager, Resources.Files.Log_Strings.ADC_METHOD_NAME_TermSetExport, e.Message);
            }
        }

        /// <summary>
        /// Extension lookup of a content type by exact name. ContentTypeCollection offers no name
        /// lookup of its own, so the GetByName calls on content type collections below go through
        /// here. It loads the whole collection in one round trip and returns the first match, or
        /// null when none matches or the load throws.
        /// </summary>
        public static ContentType GetByName(this ContentTypeCollection cts, string name)
        {
            try
            {
                var ctx = cts.Context;
                ctx.Load(cts);
                ctx.ExecuteQuery();
                // Matching is exact and case-sensitive. With duplicate names, the first in server
                // order wins.
                return cts.FirstOrDefault(ct => ct.Name == name);
            }
            catch (Exception)
            {
                // A load failure is reported the same way as "not found", so callers cannot tell
                // the two apart.
                return null;
            }
        }

        /// <summary>
        /// Adds a site content type with the given name, description and group. The parent content
        /// type is resolved by name. Returns true only when the server accepts the addition; a null
        /// context, a duplicate name or any server error gives false.
        /// </summary>
        public static bool CreateContentType(SPOnlineClaimsContext contentTypeContext, TreeViewItem selectedItem, string contentTypeName, string description, string group, string parentname)
        {
            if (contentTypeContext != null)
            {
                try
                {
                    using (var clientContext = contentTypeContext.CreateClientContext())
                    {
                        Web web = clientContext.Web;
                        clientContext.Load(web.ContentTypes);
                        clientContext.ExecuteQuery();

                        ContentTypeCreationInformation info = new ContentTypeCreationInformation();
                        info.Name = contentTypeName;
                        info.Description = description;
                        info.Group = group;
                        // When no content type has the parent name, the info is sent without a
                        // parent.
                        ContentType parentCT = web.ContentTypes.GetByName(parentname);
                        if (parentCT != null)
                        {
                            info.ParentContentType = parentCT;
                        }
                        // The addition is queued and then sent by the query that follows.
                        web.ContentTypes.Add(info);
                        clientContext.ExecuteQuery();
                        return true;
                    }
                }
                catch (Exception e)
                {
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, Resources.Files.Log_Strings.ADC_CLASS_NAME_TermManager, Resources.Files.Log_Strings.ADC_METHOD_NAME_CreateContentType, e.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the description and group of the content type with the given name. Returns true on
        /// success and false on failure, logging the error. The contentTypeName is used only to
        /// find the content type; it is not renamed, and the parentname argument is not used.
        /// </summary>
        public static bool UpdateContentType(SPOnlineClaimsContext contentTypeContext, TreeViewItem selectedItem, string contentTypeName, string description, string group, string parentname)
        {
            if (contentTypeContext != null)
            {
                try
                {
                    using (var clientContext = contentTypeContext.CreateClientContext())
                    {
                        Web web = clientContext.Web;
                        clientContext.Load(web.ContentTypes);
                        clientContext.ExecuteQuery();

                        // A name that matches nothing gives null. The next assignment then throws,
                        // and the catch turns that into a false result.
                        ContentType contentType = web.ContentTypes.GetByName(contentTypeName);
                        contentType.Description = description;
                        contentType.Group = group;
                        // Passing true pushes the changes down to content types that inherit from
                        // this one. The web update and the content type update then go to the
                        // server in a single query.
                        contentType.Update(true);
                        web.Update();
                        clientContext.ExecuteQuery();
                        return true;
                    }
                }
                catch (Exception e)
                {
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, Resources.Files.Log_Strings.ADC_CLASS_NAME_TermManager, Resources.Files.Log_Strings.ADC_METHOD_NAME_UpdateContentType, e.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Creates a group in the term store whose name is the selected node's title. Here the
        /// selected node is the store itself. No load is needed, so the lookup and the creation go
        /// out in one query. A duplicate group name makes the server call fail, and the method
        /// returns false.
        /// </summary>
        public static bool CreateGroup(SPOnlineClaimsContext taxContext, TreeViewItem selectedItem, string groupName)
        {
            if (taxContext != null)
            {
                try
                {
                    using (var clientContext = taxContext.CreateClientContext())
                    {
                        var store = TaxonomySession.GetTaxonomySession(clientContext).TermStores.GetByName(selectedItem.Title);
                        Guid groupId = Guid.NewGuid();
                        store.CreateGroup(groupName, groupId);
                        clientContext.ExecuteQuery();
                        return true;
                    }
                }
                catch (Exception e)
                {
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, Resources.Files.Log_Strings.ADC_CLASS_NAME_TermManager, Resources.Files.Log_Strings.ADC_METHOD_NAME_CreateTermsetGroup, e.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Creates a term set in the group that the selected node represents. The store is found by
        /// the node's StoreName, and the group by the node's ID used as the group id. The term set
        /// gets a new random id and the node's language.
        /// </summary>
        public static bool CreateTermSet(SPOnlineClaimsContext taxContext, TreeViewItem selectedItem, string termSetName)
        {
            if (taxContext != null)
            {
                try
                {
                    using (var clientContext = taxContext.CreateClientContext())
                    {
                        TermStore store = TaxonomySession.GetTaxonomySession(clientContext).TermStores.GetByName(selectedItem.StoreName);
                        // GetGroup only builds a reference. A wrong ID shows up as an error from
                        // ExecuteQuery, which is caught and returns false.
                        TermGroup group = store.GetGroup(selectedItem.ID);
                        Guid newGuid = Guid.NewGuid();
                        int languageID = Convert.ToInt16(selectedItem.Language);
                        group.CreateTermSet(termSetName, newGuid, languageID);
                        clientContext.ExecuteQuery();
                        return true;
                    }
                }
                catch (Exception e)
                {
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, Resources.Files.Log_Strings.ADC_CLASS_NAME_TermManager, Resources.Files.Log_Strings.ADC_METHOD_NAME_CreateTermset, e.Message);
                }
            }
            return false;
        }
        /// <summary>
        /// Adds a term under the selected tree node. The type argument says whether that node is a
        /// term set, in which case the term goes at the top of the set, or a term, in which case it
        /// becomes a child of that term. All lookups and the creation are batched into a single
        /// query.
        /// </summary>
        public static bool CreateTerm(SPOnlineClaimsContext taxContext, TreeViewItem selectedItem, string type, string termName)
        {
            if (taxContext != null)
            {
                try
                {
                    using (var clientContext = taxContext.CreateClientContext())
                    {
                        // The type is compared with resource strings, so it must equal one of them
                        // exactly to choose a branch.
                        if (type == Resources.Files.Strings.TREE_LEVEL_TERMSET)
                        {
                            TermStore termstore = TaxonomySession.GetTaxonomySession(clientContext).TermStores.GetByName(selectedItem.StoreName);
                            TermGroup group = termstore.GetGroup(selectedItem.GroupID);
                            TermSet termSet = group.TermSets.GetByName(selectedItem.TermSetName);
                            int languageID = Convert.ToInt16(selectedItem.Language);
                            Guid termId = System.Guid.NewGuid();
                            termSet.CreateTerm(termName, languageID, termId);
                            clientContext.ExecuteQuery();
                        }
                        else if (type == Resources.Files.Strings.TREE_LEVEL_TERM)
                        {
                            TermStore termstore = TaxonomySession.GetTaxonomySession(clientContext).TermStores.GetByName(selectedItem.StoreName);
                            TermGroup termGroup = termstore.GetGroup(selectedItem.GroupID);
                            // The selected term is looked up by its title among the term set's
                            // top-level terms only.
                            Term term = termGroup.TermSets.GetByName(selectedItem.TermSetName).Terms.GetByName(selectedItem.Title);
                            int languageID = Convert.ToInt16(selectedItem.Language);
                            Guid termId = System.Guid.NewGuid();
                            term.CreateTerm(termName, languageID, termId);
                            clientContext.ExecuteQuery();
                        }
                        // A type matching neither branch also reaches here, so true comes back
                        // with no request sent.
                        return true;
                    }
                }
                catch (Exception e)
                {
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, Resources.Files.Log_Strings.ADC_CLASS_NAME_TermManager, Resources.Files.Log_Strings.ADC_METHOD_NAME_CreateTerm, e.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// The site's content types by name, each with its group, for choosing a parent content
        /// type. Empty when there is no context or the load fails; the error is logged.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> GetContentTypeList(SPOnlineClaimsContext context)
        {
            // A missing context or a failed load both return this dictionary empty.
            var contentTypes = new System.Collections.Generic.Dictionary<string, string>();
            if (context != null)
            {
                try
                {
                    using (var clientContext = context.CreateClientContext())
                    {
                        ContentTypeCollection webContentTypes = clientContext.Web.ContentTypes;
                        clientContext.Load(webContentTypes);
                        clientContext.ExecuteQuery();
                        foreach (ContentType contentType in webContentTypes)
                        {
                            // The indexer overwrites instead of throwing, so when two content
                            // types share a name, the later one's group is kept.
                            contentTypes[contentType.Name] = contentType.Group;
                        }
                    }
                }
                catch (Exception e)
                {
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, Resources.Files.Log_Strings.ADC_CLASS_NAME_TermManager, nameof(GetContentTypeList), e.Message);
                }
            }
            return contentTypes;
        }
    }
}
