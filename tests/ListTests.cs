/*
 * Reads and writes lists, fields and items of the sample site through SPListCache and SPItemCache.
 * Results are checked either through a newly created context or directly in the server's data.
 * ConnectAsync signs in with a Windows credential on every call, and ReadItemAsync builds a new
 * context for each read, so values come from the server and not from objects the test already
 * holds. One StandIn serves the whole class, so the Departments rename and the item edits remain
 * for later tests. The last tests cover the field metadata used to resolve lookup values, and the
 * splitting of RPC multi-value text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.SharePoint.Core;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Lists, fields and items against the SharePoint stand-in: list settings as the GUI writes
    /// them, item values as the runner writes them, the folder walk, and the rules they rest on.
    /// </summary>
    public class ListTests : IClassFixture<StandIn>
    {
        private static readonly Guid DocumentsId = new Guid("f609e0d7-a2f6-4a7b-a6b6-dcec3b4b8156");
        private static readonly Guid DepartmentsId = new Guid("7d21f623-caa2-4900-92f9-1e468df05d9d");
        /// <summary>
        /// A term value in "label|term id" form. It is sent wrapped in CDATA for Region and bare
        /// for the hidden RegionTaxHTField0 field.
        /// </summary>
        private const string Germany = "Germany|dd0d8fde-2bc0-499e-9ccd-60f43309c4b3";

        private readonly StandIn _standIn;

        public ListTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        private Task<SPOnlineClaimsContext> ConnectAsync()
        {
            return SPOnlineClaimsContext.CreateContextAsync(_standIn.SiteUrl, new NetworkCredential("alice", "secret", "CONTOSO"));
        }

        /// <summary>Values by field internal name, as a new context reads them.</summary>
        private async Task<Dictionary<string, string>> ReadItemAsync(Guid listId, string itemId)
        {
            SPListCache list = await (await ConnectAsync()).Web.GetListByIdAsync(listId);
            SPItemCache item = await list.GetItemByIdAsync(itemId);
            // ToDictionary throws if two fields share an internal name. ValueText is display text,
            // so a lookup reads as the target item's text rather than its id.
            return (await item.ItemProperties).ToDictionary(p => p.Key.InternalName, p => p.Value.ValueText);
        }

        [Fact]
        public async Task ListSettingsAsTheGuiWritesThemChangeTheListAndAreReadBack()
        {
            SPListCache list = await (await ConnectAsync()).Web.GetListByIdAsync(DepartmentsId);

            // Settings arrive as GUI text: Booleans as "True" or "False", numbers as digits. The
            // test expects "-- Mixed Value --" to leave MinorLimit at 0, and the unknown Colour
            // key to be passed over without an exception.
            await list.UpdateList(new Dictionary<string, string>
            {
                { "Title", "Teams" }, { "Versioning", "True" }, { "MajorLimit", "50" }, { "AppearInSearch", "False" },
                { "QuickEdit", "False" }, { "MinorLimit", "-- Mixed Value --" }, { "Colour", "Blue" },
            });

            SPOnlineClaimsContext context = await ConnectAsync();
            SPListCache found = (await context.Web.Lists).Single(l => l.ID == DepartmentsId);
            Assert.Equal(_standIn.SiteUrl + "/Lists/Departments", await found.AbsoluteUrl);
            Assert.Equal("Teams", found.Title);
            Assert.True(found.EnableVersioning);
            Assert.Equal(50, found.MajorLimit);
            Assert.False(found.AppearInSearch);
            Assert.Equal(0, found.MinorLimit);
            // QuickEdit "False" is stored by the server in the inverted setting DisableGridEditing
            // as "true".
            Assert.Equal("true", _standIn.Server.Data.FindList(DepartmentsId)["DisableGridEditing"]);
            // The list object that made the update also shows the new Title, so UpdateList changes
            // the cached object as well as the server.
            Assert.Equal("Teams", list.Title);
        }

        [Fact]
        public async Task UpdateMetadataWritesTheRunnersValueFormsToAnItem()
        {
            SPListCache list = await (await ConnectAsync()).Web.GetListByIdAsync(DocumentsId);
            SPItemCache item = await list.GetItemByIdAsync("3");

            // The runner's forms are sent here: a CRLF inside Title, the lookup id "2", a
            // CDATA-wrapped term, an M/d/yyyy date, a fraction for a percentage, an empty number,
            // and a user as ";#8;#". The empty second argument keeps line breaks for no field.
            await item.UpdateMetadata(new Dictionary<string, string>
            {
                { "Title", "Budget 2025\r\nfinal" }, { "Department", "2" }, { "Region", "<![CDATA[" + Germany + "]]>" },
                { "RegionTaxHTField0", Germany }, { "DueDate", "6/30/2025" }, { "Progress", "0.5" }, { "Amount", "" },
                { "Editor", ";#8;#" },
            }, new List<string>());

            Dictionary<string, string> values = await ReadItemAsync(DocumentsId, "3");
            // Title is not in the line-break list, so its CRLF is read back as a single space.
            Assert.Equal("Budget 2025 final", values["Title"]);
            Assert.Equal("Marketing", values["Department"]);
            Assert.Equal("Germany", values["Region"]);
            Assert.Equal(Germany, values["RegionTaxHTField0"]);
            Assert.Equal("6/30/2025", values["DueDate"]);
            // The fraction 0.5 on a percentage field displays as "50 %".
            Assert.Equal("50 %", values["Progress"]);
            Assert.Equal("", values["Amount"]);
            Assert.Equal("Bob Baker", values["Editor"]);
            // The server stores the date as UTC midnight in ISO form, while ValueText shows it as
            // M/d/yyyy.
            Assert.Equal("2025-06-30T00:00:00Z", _standIn.Server.Data.FindList(DocumentsId).Items.Single(i => i.Id == 3)["DueDate"]);
        }

        [Fact]
        public async Task YesNoReadsAsOneOrZeroAndSeveralPeopleAndLinesAreKept()
        {
            SPListCache list = await (await ConnectAsync()).Web.GetListByIdAsync(DepartmentsId);
            SPItemCache item = await list.GetItemByIdAsync("2");

            // Code is named in the second argument, so its CRLF is kept and read back as "\n",
            // unlike Title above. Managers carries two id;#name pairs.
            await item.UpdateMetadata(new Dictionary<string, string>
            {
                { "Active", "1" }, { "Managers", "7;#Alice Adams;#9;#Carol Clark" }, { "Code", "MKT\r\nEMEA" },
            }, new List<string> { "Code" });

            Dictionary<string, string> values = await ReadItemAsync(DepartmentsId, "2");
            Assert.Equal("1", values["Active"]);
            // Several people read back as their display names joined by "; ".
            Assert.Equal("Alice Adams; Carol Clark", values["Managers"]);
            Assert.Equal("MKT\nEMEA", values["Code"]);
        }

        [Fact]
        public async Task ValuesThatDoNotConvertAreLeftOutAndARefusedUpdateThrowsAndChangesNothing()
        {
            SPListCache list = await (await ConnectAsync()).Web.GetListByIdAsync(DocumentsId);
            SPItemCache item = await list.GetItemByIdAsync("4");

            // Each value that does not fit is expected to be left out, while Status is still
            // written and no exception is raised. These are a non-numeric Progress, a department
            // name where an id is needed, a term without an id, two user ids, and an unknown
            // field. Each left-out field reads back below with its earlier value.
            await item.UpdateMetadata(new Dictionary<string, string>
            {
                { "Status", "Draft" }, { "Progress", "many" }, { "Department", "Finance" }, { "Region", "France" },
                { "Editor", ";#8;#;#9;#" }, { "NoSuchField", "x" },
            }, new List<string>());
            // Department 99 makes the server refuse the whole update: ApplicationException is
            // thrown and Status stays "Draft", so no part of the refused update is applied.
            await Assert.ThrowsAsync<ApplicationException>(() => item.UpdateMetadata(
                new Dictionary<string, string> { { "Status", "Final" }, { "Department", "99" } }, new List<string>()));

            Dictionary<string, string> values = await ReadItemAsync(DocumentsId, "4");
            Assert.Equal("Draft", values["Status"]);
            Assert.Equal("Marketing", values["Department"]);
            Assert.Equal("Germany", values["Region"]);
            Assert.Equal("Alice Adams", values["Editor"]);
            Assert.Equal("", values["Progress"]);
        }

        [Fact]
        public async Task TheFolderWalkVisitsEveryFileAndFolderUntilTheCallbackSaysStop()
        {
            SPListCache list = await (await ConnectAsync()).Web.GetListByIdAsync(DocumentsId);
            var settings = new Dictionary<string, string> { { "Status", "Final" }, { "Title", "Reviewed" } };
            int visited = 0;

            // The callback returns true to keep walking. It is called for folders as well as
            // files, starting at the list's root folder.
            await list.GetFilesAndFoldersAsync(await list.ServerRelativeUrl, async item =>
            {
                await item.UpdateMetadata(settings, new List<string>());
                visited++;
                return true;
            });
            int stoppedAfter = 0;
            // The expression ++stoppedAfter > 1 is false on the first item, so the walk stops
            // after exactly one call.
            await list.GetFilesAndFoldersAsync(await list.ServerRelativeUrl, item => Task.FromResult(++stoppedAfter > 1));

            // The visit count must equal ItemCount, so the walk reaches each item once, and the
            // folder is included.
            Assert.Equal(list.ItemCount, visited);
            Assert.Equal(1, stoppedAfter);
            // Id 1 is the Reports folder, so the folder's Title is updated too.
            foreach (string id in new[] { "1", "2", "3", "4" })
            {
                Assert.Equal("Reviewed", (await ReadItemAsync(DocumentsId, id))["Title"]);
            }
        }

        [Fact]
        public async Task ItemsAreFoundByUrlWithinTheirListAndAnUnknownIdFails()
        {
            SPListCache documents = await (await ConnectAsync()).Web.GetListByIdAsync(DocumentsId);
            SPListCache departments = await documents.ParentWeb.GetListByIdAsync(DepartmentsId);

            // One URL has escaped spaces and names a file; the next one has raw spaces and a
            // trailing slash and names a folder. Both must resolve to their items.
            SPItemCache file = await documents.GetItemByUrlAsync(new Uri(_standIn.SiteUrl + "/Shared%20Documents/Reports/Q1%20Report.docx"));
            SPItemCache folder = await documents.GetItemByUrlAsync(new Uri(_standIn.SiteUrl + "/Shared Documents/Reports/"));

            Assert.Equal("Q1 Report.docx", (await file.ItemProperties).Single(p => p.Key.InternalName == "FileLeafRef").Value.ValueText);
            Assert.Equal("1", (await folder.ItemProperties).Single(p => p.Key.InternalName == "ID").Value.ValueText);
            Assert.Null(await documents.GetItemByUrlAsync(new Uri(_standIn.SiteUrl + "/Shared Documents/Missing.docx")));
            // The file exists, but the lookup goes through the Departments list, so it gives null
            // and not an item from another list.
            Assert.Null(await departments.GetItemByUrlAsync(new Uri(_standIn.SiteUrl + "/Shared Documents/Budget 2024.xlsx")));
            // An unknown id makes GetItemByIdAsync throw, where an unknown URL above gave null.
            await Assert.ThrowsAnyAsync<Exception>(() => documents.GetItemByIdAsync("99"));
        }

        [Fact]
        public async Task FieldsCarryWhatTheRunnerResolvesValuesWith()
        {
            SPOnlineClaimsContext context = await ConnectAsync();
            IList<SPFieldCache> fields = await (await context.Web.GetListByIdAsync(DocumentsId)).Fields;
            // Single throws if the field is missing or its internal name appears twice.
            Func<string, SPFieldCache> field = name => fields.Single(f => f.InternalName == name);

            Assert.Equal(context.Web.ID, new Guid(field("Department").LookupWebId));
            Assert.Equal(context.Web.ID, new Guid(field("Editor").LookupWebId));
            Assert.Equal(2, await LookUpAsync(context, field("Department"), "Marketing"));
            Assert.Equal(8, await LookUpAsync(context, field("Editor"), "Bob Baker"));
            // Region's RelatedFieldId points at the hidden RegionTaxHTField0 field, the field that
            // received the bare "label|id" text above.
            Assert.Equal(field("RegionTaxHTField0").ID, field("Region").RelatedFieldId);
            Assert.Equal("DateOnly", field("DueDate").Format);
            Assert.True(field("Progress").IsPercentage);
            Assert.False(field("ID").IsUpdateable);
            Assert.True(field("TaxKeyword").IsEnterpriseKeyword);
            // IsEnterpriseKeyword is nullable: it is null, not false, for the plain Title field.
            Assert.Null(field("Title").IsEnterpriseKeyword);
            Assert.Equal(1033, await context.Web.LocaleId);
        }

        /// <summary>The id of the lookup list's item with the value, found as the runner finds it.</summary>
        private static async Task<int> LookUpAsync(SPOnlineClaimsContext context, SPFieldCache field, string value)
        {
            // TrimEnd keeps a root web's "/" from doubling the slash. For a web at /sites/sample
            // the query is /sites/sample/_vti_bin/listdata.svc/{list id}?$filter=<LookupField> eq
            // 'Marketing'.
            string query = string.Format("{0}/_vti_bin/listdata.svc/{1}?$filter={2} eq '{3}'", context.Web.ServerRelativeUrl.TrimEnd('/'),
                new Guid(field.LookupList).ToString("B"), field.LookupField, value);
            // The prefixes a, m and d are bound by DefaultNamespaces. Only the first matching
            // entry's ID is read, and if nothing matches, SelectSingleNode gives null and the call
            // throws.
            return (await context.GetDocumentAsync(query)).CreateNavigator()
                .SelectSingleNode("//a:entry/a:content/m:properties/d:ID", SPOnlineClaimsContext.DefaultNamespaces).ValueAsInt;
        }

        [Fact]
        public void RpcMultiValuesSplitOnTheirDelimiter()
        {
            // Leading and trailing ";#" produce no empty entries.
            Assert.Equal(new[] { "Red", "Blue" }, RpcText.SplitRpcMultiValueString(";#Red;#Blue;#"));
            Assert.Equal(new[] { "7", "Alice Adams" }, RpcText.SplitRpcMultiValueString("7;#Alice Adams"));
            // A doubled ";;" is an escaped semicolon inside a value, not a delimiter.
            Assert.Equal(new[] { "a;b", "c" }, RpcText.SplitRpcMultiValueString("a;;b;#c"));
            // Null input gives an empty sequence rather than an exception.
            Assert.Empty(RpcText.SplitRpcMultiValueString(null));
            Assert.Equal("urn:schemas-microsoft-com:office:office#Title", RpcText.GetRpcInternalName("Title"));
        }
    }
}
