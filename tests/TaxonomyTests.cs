/*
 * Drives TaxManager and TaxonomyService against the managed metadata store of the sample site,
 * every time through a forms-cookie context from SignInAsync. Results are checked by reading the
 * store again through a separate CSOM ClientContext. Export writes a workbook that OpenXmlManager
 * reads back. Import is fed a workbook and a CSV, and only the workbook's rows for the named store
 * are expected to show up. The Create and Update methods report success as a Boolean.
 * TaxonomyService resolves labels and paths to terms and can add missing terms once its term set
 * is open.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Core.Exporting;
using Metadata_Manager.Core;
using Metadata_Manager.Pages;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.SharePoint.Core;
using Pelvera.Windows.Application.Data;
using Xunit;
using Strings = Metadata_Manager.Resources.Files.Strings;

namespace Tests
{
    public class TaxonomyTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// The name both finds the store in TermStores and serves as the store node's Title.
        /// </summary>
        private const string Store = "Managed Metadata Service";
        private const string StoreId = "27fb9b70-e3a1-4b4a-ba44-dc1301374a5a";
        private const string RegionsId = "5506c5a3-5ae4-400f-84b5-d3f3d485723b";
        private const string DocumentTypesId = "03c0ebcf-8634-4500-b132-b103ee9a6c57";
        private readonly StandIn _standIn;

        public TaxonomyTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        /// <summary>Forms sign-in: the context carries a cookie and no credentials.</summary>
        private async Task<SPOnlineClaimsContext> SignInAsync()
        {
            Cookie cookie = SPOnlineClaimsContext.GetCookie(_standIn.SiteUrl, SPAuthenticationMode.Online,
                new NetworkCredential("i:0#.f|membership|alice@contoso.example", "secret"));
            var cookies = new CookieContainer();
            cookies.Add(cookie);
            return await SPOnlineClaimsContext.CreateContextAsync(_standIn.SiteUrl, cookies);
        }

        /// <summary>
        /// Only queues the load. The caller must call ExecuteQuery before reading store values,
        /// because CSOM sends loads in batches.
        /// </summary>
        private TermStore ReadStore(ClientContext reader)
        {
            TermStore store = TaxonomySession.GetTaxonomySession(reader).TermStores.GetByName(Store);
            reader.Load(store);
            return store;
        }

        private static string TempFile(string extension)
        {
            // The "N" format gives 32 hex digits without hyphens, so each call makes a new file
            // name in the temp folder.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        [Fact]
        public async Task ExportWritesTheStoresGroupsTermSetsAndFirstLevelTerms()
        {
            SPOnlineClaimsContext context = await SignInAsync();
            string file = TempFile(".xlsx");

            await TaxManager.Export(context, new TreeViewItem { Title = Store }, file, "Taxonomy");

            string errors = null;
            // errors is passed by ref and is not checked here.
            DataTable sheet = OpenXmlManager.GetExtractedMetadataTable(file, "Taxonomy", 1, 1000, ref errors);
            // The file is deleted before the assertions, so a failing assertion does not leave it
            // behind.
            System.IO.File.Delete(file);
            // Cells are joined with "|", so an empty cell shows up as adjacent bars:
            // "Store|Contoso||" is a group row without a term set.
            var rows = sheet.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToList();
            Assert.Equal(new[] { Strings.IMPORTINGFILEHEADER_STORENAME, Strings.IMPORTINGFILEHEADER_GROUPNAME, Strings.IMPORTINGFILEHEADER_TERMSETNAME },
                sheet.Columns.Cast<DataColumn>().Take(3).Select(c => c.ColumnName));
            Assert.Contains(Store + "|Contoso||", rows);
            Assert.Contains(Store + "|Contoso|Regions|", rows);
            Assert.Contains(Store + "|Contoso|Regions|Europe", rows);
            Assert.Contains(Store + "|System|Keywords|Budget", rows);
            // France sits below Europe, so its absence shows that the export stops at first-level
            // terms.
            Assert.DoesNotContain(rows, r => r.EndsWith("|France"));
        }

        [Fact]
        public async Task ImportCreatesTheMissingGroupTermSetAndTermChainOfTheNamedStoreFromAWorkbookOnly()
        {
            SPOnlineClaimsContext context = await SignInAsync();
            var table = new DataTable();
            foreach (string column in new[] { "A", "B", "C", "D", "E" }) table.Columns.Add(column);
            // The first row carries the same localized header texts that the export writes,
            // followed by the term level columns L1 and L2.
            table.Rows.Add(Strings.IMPORTINGFILEHEADER_STORENAME, Strings.IMPORTINGFILEHEADER_GROUPNAME, Strings.IMPORTINGFILEHEADER_TERMSETNAME, "L1", "L2");
            table.Rows.Add(Store, "Imported", "Products", "Hardware", "Laptops");
            table.Rows.Add(Store, "Imported", "Products", "Hardware", "Phones");
            // This row names another store and is expected to be ignored.
            table.Rows.Add("Another Store", "Elsewhere", "Ignored", "Nothing", "");
            string workbook = TempFile(".xlsx");
            OpenXmlManager.Write(workbook, "Terms", table);
            string csv = TempFile(".csv");
            // The CSV has plain English headers, and its FromCsv group must not appear in the
            // store afterwards.
            System.IO.File.WriteAllLines(csv, new[] { "StoreName,GroupName,TermSetName,L1", Store + ",FromCsv,Products,Hardware" });
            var storeNode = new TreeViewItem { Title = Store, Language = "1033" };

            await TaxManager.Import(context, storeNode, workbook);
            // The CSV import must complete without throwing, even though it adds nothing.
            await TaxManager.Import(context, storeNode, csv);
            System.IO.File.Delete(workbook);
            System.IO.File.Delete(csv);

            using (var reader = new ClientContext(_standIn.SiteUrl))
            {
                TermStore store = ReadStore(reader);
                TermCollection hardware = store.Groups.GetByName("Imported").TermSets.GetByName("Products").Terms.GetByName("Hardware").Terms;
                reader.Load(hardware);
                reader.Load(store.Groups);
                reader.ExecuteQuery();
                // Two rows share Imported/Products/Hardware. The children Laptops and Phones, in
                // row order under a single Hardware term, show that the shared part is created
                // once.
                Assert.Equal(new[] { "Laptops", "Phones" }, hardware.Select(t => t.Name));
                Assert.DoesNotContain(store.Groups, g => g.Name == "Elsewhere" || g.Name == "FromCsv");
            }
        }

        [Fact]
        public async Task CreateGroupTermSetAndTermsChangeTheStore()
        {
            SPOnlineClaimsContext context = await SignInAsync();
            var storeNode = new TreeViewItem { Title = Store, Language = "1033" };

            Assert.True(TaxManager.CreateGroup(context, storeNode, "Projects"));
            // A second CreateGroup with an existing name returns false instead of throwing.
            Assert.False(TaxManager.CreateGroup(context, storeNode, "Projects"));
            Guid groupId;
            // CreateGroup returns only a Boolean, so the new group's id is read back through CSOM.
            using (var reader = new ClientContext(_standIn.SiteUrl))
            {
                TermGroup group = ReadStore(reader).Groups.GetByName("Projects");
                reader.Load(group);
                reader.ExecuteQuery();
                groupId = group.Id;
            }
            // For a term set the group is passed as the node's ID. The term nodes below pass it as
            // GroupID along with the term set's name.
            Assert.True(TaxManager.CreateTermSet(context, new TreeViewItem { StoreName = Store, ID = groupId, Language = "1033" }, "Phases"));
            var setNode = new TreeViewItem { StoreName = Store, GroupID = groupId, TermSetName = "Phases", Title = "Phases", Language = "1033" };
            // TREE_LEVEL_TERMSET creates Design at the top of the term set. TREE_LEVEL_TERM then
            // creates Review under the term named by the node's Title.
            Assert.True(TaxManager.CreateTerm(context, setNode, Strings.TREE_LEVEL_TERMSET, "Design"));
            var termNode = new TreeViewItem { StoreName = Store, GroupID = groupId, TermSetName = "Phases", Title = "Design", Language = "1033" };
            Assert.True(TaxManager.CreateTerm(context, termNode, Strings.TREE_LEVEL_TERM, "Review"));

            using (var reader = new ClientContext(_standIn.SiteUrl))
            {
                TermCollection reviews = ReadStore(reader).GetGroup(groupId).TermSets.GetByName("Phases").Terms.GetByName("Design").Terms;
                reader.Load(reviews);
                reader.ExecuteQuery();
                // PathOfTerm separates levels with ";".
                Assert.Equal("Design;Review", reviews.Single().PathOfTerm);
            }
        }

        [Fact]
        public async Task CreateAndUpdateContentTypeChangeTheWebAndTheListShowsIt()
        {
            SPOnlineClaimsContext context = await SignInAsync();

            // The parent is given by name as "Document"; the null second argument is passed the
            // same way to each of the three calls.
            Assert.True(TaxManager.CreateContentType(context, null, "Statement", "A bank statement.", "Contoso Content Types", "Document"));
            Assert.True(TaxManager.UpdateContentType(context, null, "Statement", "A monthly statement.", "Finance Content Types", "Document"));
            // Updating a content type that does not exist returns false.
            Assert.False(TaxManager.UpdateContentType(context, null, "Missing", "", "", ""));

            using (var reader = new ClientContext(_standIn.SiteUrl))
            {
                ContentTypeCollection contentTypes = reader.Web.ContentTypes;
                reader.Load(contentTypes);
                reader.ExecuteQuery();
                ContentType statement = contentTypes.Single(c => c.Name == "Statement");
                // The expected prefix ties the new id to the parent named Document.
                Assert.StartsWith("0x010100", statement.StringId);
                Assert.Equal("A monthly statement.", statement.Description);
                Assert.Equal("Finance Content Types", statement.Group);
            }
            // GetContentTypeList maps each content type's name to its group.
            Assert.Equal("Finance Content Types", TaxManager.GetContentTypeList(context)["Statement"]);
        }

        [Fact]
        public async Task GetTermFindsATermByLabelOrPathThroughTheTermSetListing()
        {
            SPOnlineClaimsContext context = await SignInAsync();
            var service = new TaxonomyService(context, context.Web, StoreId, RegionsId);

            // A bare label finds a term nested under Europe, and TermPath joins its levels with
            // "/".
            Core.Exporting.Term germany = service.GetTerm("Germany");
            Assert.Equal("dd0d8fde-2bc0-499e-9ccd-60f43309c4b3", germany.TermGuid);
            Assert.Equal("Europe/Germany", germany.TermPath);
            Assert.Equal("989c5d83-65fb-4eae-9df1-2ad3cab776bd", service.GetTerm("EU").TermGuid);
            // Looking up another label of a term still gives its TermLabel as "Europe".
            Assert.Equal("Europe", service.GetTerm("EU").TermLabel);
            Assert.Equal("114879d8-6d25-4f88-af69-49d3022729bc", service.GetTerm("Europe/France").TermGuid);
            // a path that starts with the term set's name, as typed with a leading blank
            Assert.Equal("114879d8-6d25-4f88-af69-49d3022729bc", service.GetTerm(" Regions/Europe/France").TermGuid);
            Assert.Null(service.GetTerm("Atlantis"));
            // France exists, but not under North America, so a path with the wrong parent gives
            // null.
            Assert.Null(service.GetTerm("North America/France"));
            Assert.Null(service.GetTerm(null));
        }

        [Fact]
        public async Task GetTermSearchesByLabelWhenTheTermSetCannotBeListed()
        {
            SPOnlineClaimsContext context = await SignInAsync();
            // The store id is a fresh Guid, so the listing cannot succeed, and the path must still
            // resolve with a "/"-joined TermPath.
            var service = new TaxonomyService(context, context.Web, Guid.NewGuid().ToString(), RegionsId);

            Core.Exporting.Term canada = service.GetTerm("North America/Canada");

            Assert.Equal("a8e7a09e-3d7f-4571-b588-f1a3904dcab5", canada.TermGuid);
            Assert.Equal("North America/Canada", canada.TermPath);
        }

        [Fact]
        public async Task OnlyAKeywordFieldFindsALabelTheListingMissesInTheKeywordStore()
        {
            SPOnlineClaimsContext context = await SignInAsync();
            var documents = new SPListCache(context, context.Web, new Guid("f609e0d7-a2f6-4a7b-a6b6-dcec3b4b8156"));
            // An SPListCache built directly must be mounted before its Fields can be read.
            await documents.MountAsync();
            var fields = await documents.Fields;

            Core.Exporting.Term budget = new TaxonomyService(context, fields.Single(f => f.InternalName == "TaxKeyword")).GetTerm("budget");

            Assert.Equal("79de624b-f766-46a2-8a7a-5e630435d6e2", budget.TermGuid);
            // The same lower-case lookup through the Region field's service gives null, while the
            // keyword field's service above finds "budget".
            Assert.Null(new TaxonomyService(context, fields.Single(f => f.InternalName == "Region")).GetTerm("germany"));
        }

        [Fact]
        public async Task TryAddTermCreatesAMissingPathOnlyOnceTheTermSetIsOpen()
        {
            SPOnlineClaimsContext context = await SignInAsync();
            var service = new TaxonomyService(context, context.Web, StoreId, DocumentTypesId);
            Core.Exporting.Term added;

            // Before TermSetOpen(true) the add fails and returns false. Guid.Empty as parent means
            // the term set's root.
            Assert.False(service.TryAddTerm(Guid.Empty, "Reports/Annual", out added));
            Assert.True(service.TermSetOpen(true));
            Assert.True(service.TryAddTerm(Guid.Empty, "Reports/Annual", out added));
            // Both levels of the "/" path are created, and the returned TermPath joins them with
            // ";".
            Assert.Equal("Reports;Annual", added.TermPath);
            // GetTerm finds the added term at once, by the same "/" path.
            Assert.Equal(added.TermGuid, service.GetTerm("Reports/Annual").TermGuid);
            Assert.True(service.TryAddTerm(new Guid("85a5dbad-ff03-4d43-88e7-5c3e77f529e8"), "Lease", out added));
            // Given a parent id, the new term is created under that term, here the one named
            // Contract.
            Assert.Equal("Contract;Lease", added.TermPath);
        }
    }
}
