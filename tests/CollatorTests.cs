using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ListMetadataCollator;
using Pelvera.BrivoLix.Core.SharePoint;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The metadata export (Collator.StartExport, as the runner's exportMetadataFiles action calls
    /// it) of the sample Documents library, all versions. Pages of two entries, so the walk of the
    /// list and the loading of the site users both follow next links.
    /// </summary>
    public class CollatorTests : IClassFixture<StandIn>
    {
        private const int AllVersions = 1;
        private readonly StandIn _standIn;

        public CollatorTests(StandIn standIn)
        {
            _standIn = standIn;
            _standIn.Server.PageSize = 2;
        }

        [Fact]
        public async Task AllVersionsOfTheLibraryGoOneRowEachUnderTheVisibleColumns()
        {
            List<string[]> rows = await ExportAsync(false, new List<string>());

            string[] visible = _standIn.Server.Data.AllWebs.SelectMany(w => w.Lists).Single(l => l.Title == "Documents")
                .Fields.Where(f => !f.Bool("Hidden")).Select(f => f["Title"]).ToArray();
            Assert.Equal(new[] { "FileDirRef" }.Concat(visible), rows[0]);
            Assert.Equal(new[] { "ID", "Name", "Title", "Modified" }, rows[0].Skip(1).Take(4));
            Func<string, string[]> row = url => rows.Single(r => r[0] == _standIn.Server.BaseUrl + url);
            Func<string[], string, string> cell = (r, column) => r[Array.IndexOf(rows[0], column)];

            Assert.Equal(5, rows.Count);
            string[] current = row("/sites/sample/Shared Documents/Project Plan.docx");
            string[] draft = row("/sites/sample/_vti_history/512/Shared Documents/Project Plan.docx");
            string[] budget = row("/sites/sample/Shared Documents/Budget 2024.xlsx");
            string[] report = row("/sites/sample/Shared Documents/Reports/Q1 Report.docx");
            Assert.Equal(new[] { "2", "Project Plan.docx", "Project plan" }, current.Skip(1).Take(3));
            Assert.Equal(new[] { "2", "Project Plan.docx", "Project plan draft" }, draft.Skip(1).Take(3));
            Assert.Equal(new DateTime(2024, 2, 1, 9, 0, 0), DateTime.Parse(cell(draft, "Modified")));
            Assert.Equal("8;#Bob Baker", cell(draft, "Modified By"));
            Assert.Equal("Draft", cell(draft, "Status"));
            Assert.Equal("0.25", cell(draft, "Progress"));
            Assert.Equal("France|114879d8-6d25-4f88-af69-49d3022729bc", cell(draft, "Region"));
            Assert.Equal("0.75", cell(current, "Progress"));
            Assert.Equal(new DateTime(2024, 6, 30), DateTime.Parse(cell(current, "Due Date")));
            // A person-or-group field shows its users' names, from the site's users.
            Assert.Equal("Carol Clark;Bob Baker", cell(current, "Reviewers"));
            Assert.Equal("Bob Baker", cell(draft, "Reviewers"));
            Assert.Equal("$125000", cell(budget, "Amount"));
            Assert.Equal(new[] { "4", "Q1 Report.docx", "First quarter report" }, report.Skip(1).Take(3));
            Assert.Equal("2;#Marketing", cell(report, "Department"));
        }

        [Fact]
        public async Task ASearchExportsTheChosenItemsOnly()
        {
            List<string[]> rows = await ExportAsync(true, new List<string> { "2", "4" });

            Assert.Equal(new[] { "2", "2", "4" }, rows.Skip(1).Select(r => r[1]).OrderBy(id => id));
        }

        /// <summary>
        /// Under a culture that writes decimals with a comma, numbers still reach the sheet in the
        /// workbook's own (invariant) form.
        /// </summary>
        [Fact]
        public async Task NumbersKeepTheirFormUnderACommaCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            List<string[]> rows;
            try
            {
                rows = await ExportAsync(false, new List<string>());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            int progress = Array.IndexOf(rows[0], "Progress");
            Assert.Equal(new[] { "0.25", "0.75" }, rows.Skip(1).Select(r => r.ElementAtOrDefault(progress)).Where(v => !string.IsNullOrEmpty(v)).OrderBy(v => v));
        }

        /// <summary>
        /// The workbook writer's entry points that no export calls yet, under a comma culture: a
        /// typed list's filter covers its last row and its numbers keep all their digits in
        /// invariant form, and a list's rows keep invariant decimals.
        /// </summary>
        [Fact]
        public void TheWorkbookWriterKeepsItsFilterAndNumbers()
        {
            Type type = typeof(Collator).Assembly.GetType("ListMetadataCollator.XlsxMetadataExtractor");
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // The overloads taken are those that do not end in a sheet name.
            Func<string, MethodInfo> method = name => type.GetMethods(flags).First(m => m.Name == name && m.GetParameters().LastOrDefault()?.ParameterType != typeof(string));
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            object extractor = Activator.CreateInstance(type);
            type.GetField("_fileName", flags).SetValue(extractor, file);
            var items = new[] { new { Id = 12345678901234567L, Share = 0.25 }, new { Id = 2L, Share = 0.5 } };
            Guid list = Guid.NewGuid();
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                method("CreateExcelDocument").MakeGenericMethod(items[0].GetType()).Invoke(extractor, new object[] { "Items", items });
                method("CreateDocument").Invoke(extractor, null);
                method("CreateNewWorkSheetPartForLibrary").Invoke(extractor, new object[] { "List", list });
                method("WriteRowsInSheet").Invoke(extractor, new object[] { new List<string> { "Share" },
                    new Dictionary<double, Dictionary<string, string>> { { 1, new Dictionary<string, string> { { "Share", "0.75" } } } }, list });
                ((IDisposable)extractor).Dispose();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            using (SpreadsheetDocument document = SpreadsheetDocument.Open(file, false))
            {
                Func<int, Worksheet> sheet = index => ((WorksheetPart)document.WorkbookPart.GetPartById(document.WorkbookPart.Workbook.Sheets.Elements<Sheet>().ElementAt(index).Id)).Worksheet;
                Func<Worksheet, IEnumerable<string>> values = worksheet => worksheet.Descendants<Cell>().Where(c => c.DataType == CellValues.Number).Select(c => c.CellValue.Text);
                Assert.Equal("A4:B6", sheet(0).Descendants<AutoFilter>().Single().Reference.Value);
                Assert.Equal(new[] { "12345678901234567", "0.25", "2", "0.5" }, values(sheet(0)));
                Assert.Equal(new[] { "0.75" }, values(sheet(1)));
            }
            File.Delete(file);
        }

        /// <summary>
        /// One collator for a job of two lists, as the runner keeps it. A search for no items
        /// leaves each sheet its header: a list's items (not a library's files) reach the sheet
        /// through the WPF dispatcher, which Mono lacks.
        /// </summary>
        [Fact]
        public async Task OneCollatorExportsEachListUnderItsOwnColumns()
        {
            Dictionary<string, List<string[]>> sheets = await ExportAsync(true, new List<string>(), "/Shared%20Documents", "/Lists/Departments");

            Func<string, string[]> columns = title => new[] { "FileDirRef" }.Concat(_standIn.Server.Data.AllWebs.SelectMany(w => w.Lists)
                .Single(l => l.Title == title).Fields.Where(f => !f.Bool("Hidden")).Select(f => f["Title"])).ToArray();
            Assert.Equal(new[] { "Documents", "Departments" }, sheets.Keys);
            Assert.Equal(new[] { columns("Documents") }, sheets["Documents"]);
            Assert.Equal(new[] { columns("Departments") }, sheets["Departments"]);
        }

        private async Task<List<string[]>> ExportAsync(bool isSearch, List<string> itemIds)
        {
            return (await ExportAsync(isSearch, itemIds, "/Shared%20Documents"))["Documents"];
        }

        /// <summary>
        /// Exports the lists with one collator, as one runner job does, into a new folder, and
        /// gives the rows of each sheet of the site's workbook by name, each row as the texts of
        /// its cells by column.
        /// </summary>
        private async Task<Dictionary<string, List<string[]>>> ExportAsync(bool isSearch, List<string> itemIds, params string[] listUrls)
        {
            SPOnlineClaimsContext context = await SPOnlineClaimsContext.CreateContextAsync(_standIn.SiteUrl, new NetworkCredential("alice", "secret", "CONTOSO"));
            string target = Path.Combine(Path.GetTempPath(), "CollatorTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);

            Collator collator = new Collator();
            foreach (string listUrl in listUrls)
            {
                await collator.StartExport(target, context, new CancellationTokenSource(), _standIn.SiteUrl + listUrl,
                    "alice", "alice", 0, null, "Export", isSearch, itemIds, AllVersions);
            }

            string workbook = Path.Combine(target, "Sample Site_6997ff3e-91cc-4614-9a34-39cbf3a08c58.XLSX");
            Assert.Equal(new[] { workbook }, Directory.GetFileSystemEntries(target));
            Dictionary<string, List<string[]>> sheets = new Dictionary<string, List<string[]>>();
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(workbook, false))
            {
                foreach (Sheet sheet in document.WorkbookPart.Workbook.Sheets.Elements<Sheet>())
                {
                    Worksheet worksheet = ((WorksheetPart)document.WorkbookPart.GetPartById(sheet.Id)).Worksheet;
                    sheets[sheet.Name.Value] = worksheet.Descendants<Row>().Select(r =>
                    {
                        Cell[] cells = r.Elements<Cell>().ToArray();
                        // Each cell's reference names its own row after the column letters.
                        Assert.All(cells, c => Assert.Equal(r.RowIndex.Value.ToString(), new string(c.CellReference.Value.SkipWhile(char.IsLetter).ToArray())));
                        string[] texts = new string[cells.Length == 0 ? 0 : ColumnIndex(cells.Last()) + 1];
                        foreach (Cell c in cells) texts[ColumnIndex(c)] = c.CellValue == null ? "" : c.CellValue.Text;
                        return texts;
                    }).ToList();
                }
            }
            Directory.Delete(target, true);
            return sheets;
        }

        private static int ColumnIndex(Cell cell)
        {
            string letters = new string(cell.CellReference.Value.TakeWhile(char.IsLetter).ToArray());
            return letters.Aggregate(0, (index, letter) => index * 26 + letter - 'A' + 1) - 1;
        }
    }
}
