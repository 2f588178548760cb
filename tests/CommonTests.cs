/*
 * Checks Common's product services: the logging service's log file, secured XML serialization,
 * reading metadata tables from CSV and XLSX while refusing XLS, encoding detection on a file held
 * open elsewhere, licence refusal, and distinct-site counting that persists across managers.
 * Several tests go through static members such as FileInfoFetcher's, the product log folder and
 * the statistics file path, so the assembly-wide attribute turns off parallel test runs.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Common;
using Pelvera.Windows.Logging;
using Xunit;
using static Common.FileReader;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class CommonTests
    {
        [Fact]
        public void LoggingServiceWritesErrorLinesIntoTheProductLogFolder()
        {
            Assert.True(Product.InitializeLoggingService());
            // The log folder is shared between runs, so a fresh GUID makes these lines findable.
            string marker = Guid.NewGuid().ToString();
            LogService.ActiveLogWriter.WriteError(Guid.Empty, "Tests", "Logging", "failed with {0}", marker);
            LogService.ActiveLogWriter.WriteLine(Guid.Empty, "Tests", "Logging", "not a {format", marker);

            // The newest .log file by last write time is taken as the one just written.
            string log = Directory.GetFiles(Product.LogFolderPath, "*.log").OrderBy(File.GetLastWriteTimeUtc).Last();
            string[] lines = File.ReadAllLines(log);
            Assert.Contains(lines, l => l.Contains("ERROR") && l.Contains("failed with " + marker));
            Assert.Contains(lines, l => l.Contains("not a {format " + marker));
            Assert.Contains(lines, l => l.StartsWith("Log Folder Path: "));
        }

        [Fact]
        public void SecuredSerializationRoundTripsAndIsNotPlainXml()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".state");
            var statistics = new ProductStatistics { TotalSites = 2 };
            statistics.Sites.AddRange(new[] { "http://a.example/sites/one", "http://a.example/sites/two" });

            XmlSerializationManager<ProductStatistics>.SerializeSecured(statistics, path);
            ProductStatistics read = XmlSerializationManager<ProductStatistics>.DeserializeSecured(path);

            Assert.Equal(statistics.Sites, read.Sites);
            Assert.Equal(2, read.TotalSites);
            // No '<' anywhere shows the XML is not stored in plain form.
            Assert.DoesNotContain("<", File.ReadAllText(path));
            File.WriteAllText(path, "not encrypted");
            // Content that does not decrypt reads back as null rather than throwing.
            Assert.Null(XmlSerializationManager<ProductStatistics>.DeserializeSecured(path));
        }

        [Fact]
        public void MetadataFilesAreReadFromCsvAndXlsxAndXlsIsRefused()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string csv = Path.Combine(folder, "items.csv");
            // The quoted field holds a comma; row 0 must read back "one, two", so quoted fields
            // stay whole.
            File.WriteAllLines(csv, new[] { "URL,Title,Notes", "/a.docx,Alpha,\"one, two\"", "/b.docx,Beta,three" });

            Assert.True(FileInfoFetcher.IsValidMetadataTable(csv, null, true));
            // Reading from 0 for TotalRecordCount rows loads every record into the extracted
            // table.
            FileInfoFetcher.ReadMetadataFileAsPage(0, (int)FileInfoFetcher.TotalRecordCount);
            DataTable table = FileInfoFetcher.ExtractedMetadataTable();
            Assert.Equal(new[] { "URL", "Title", "Notes" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("one, two", table.Rows[0]["Notes"]);

            var sheet = new DataTable();
            sheet.Columns.Add("A");
            sheet.Columns.Add("B");
            sheet.Rows.Add("URL", "Title");
            sheet.Rows.Add("/a.docx", "Alpha");
            sheet.Rows.Add("/b.docx", "Beta");
            sheet.Rows.Add("/c.docx", "Gamma");
            string xlsx = Path.Combine(folder, "items.xlsx");
            Assert.True(FileInfoFetcher.WriteXLSX(xlsx, "Metadata", sheet));
            Assert.Equal(new[] { "Metadata" }, FileInfoFetcher.GetSheetNames(xlsx));

            Assert.True(FileInfoFetcher.IsValidMetadataTable(xlsx, "Metadata", true));
            Assert.Equal(3, FileInfoFetcher.TotalRecordCount);
            FileInfoFetcher.ReadMetadataFileAsPage(0, (int)FileInfoFetcher.TotalRecordCount);
            table = FileInfoFetcher.ExtractedMetadataTable();
            Assert.Equal(new[] { "URL", "Title" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, table.Rows.Cast<DataRow>().Select(r => (string)r["Title"]));

            string xls = Path.Combine(folder, "items.xls");
            File.WriteAllText(xls, "old format");
            // An .xls file is refused with a message naming xlsx, and an unknown sheet name also
            // throws.
            Exception refused = Assert.ThrowsAny<Exception>(() => FileInfoFetcher.IsValidMetadataTable(xls, "Metadata", true));
            Assert.Contains("xlsx", refused.Message);
            Assert.ThrowsAny<Exception>(() => FileInfoFetcher.IsValidMetadataTable(xlsx, "Missing", true));
        }

        [Fact]
        public void TheEncodingOfAFileAnotherProgramHoldsOpenIsDetected()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            File.WriteAllText(path, "URL,Title", System.Text.Encoding.Unicode);

            // Another handle holds the file with write access and shares only reading; detection
            // must still open it and read the UTF-16 byte order mark that File.WriteAllText wrote.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                Assert.Equal("utf-16", FileInfoFetcher.DetectEncoding(path).WebName);
            }
        }

        [Fact]
        public void LicenceIsRefusedAndAKeyLeavesAMessage()
        {
            var manager = new ProductLicenseManager();
            // The VssLicense component refuses every licence, so the check fails and the
            // evaluation counts as expired.
            Assert.False(manager.CheckLicense());
            Assert.Equal(EvalTypes.Expired, Product.EvalType);

            string result = null;
            // Any key leaves a refusal message in result and the licence stays refused.
            manager.Activate("ANY-KEY-1234", ref result);
            Assert.False(string.IsNullOrEmpty(result));
            Assert.False(manager.CheckLicense());
        }

        [Fact]
        public void StatisticsCountDistinctSitesAgainstTheLicensedUnits()
        {
            using (var statistics = new ProductStatisticsManager())
            {
                // Deleting the file makes the count start empty; Load must still succeed without
                // it.
                File.Delete(ProductStatisticsManager.StatisticsFilePath);
                Assert.True(statistics.Load());
                Assert.Equal(1, statistics.UpdateSitesProcessed("http://a.example/sites/one"));
                // The same URL in other letter case counts as the same site, so the total stays 1.
                Assert.Equal(1, statistics.UpdateSitesProcessed("HTTP://A.EXAMPLE/sites/ONE"));
                Assert.True(statistics.CanProceed);
                Assert.Equal(2, statistics.UpdateSitesProcessed("http://a.example/sites/two"));
                // One site still allows work; a second distinct site stops it.
                Assert.False(statistics.CanProceed);
                Assert.True(statistics.Save());
            }
            using (var reloaded = new ProductStatisticsManager())
            {
                // A fresh manager reads the saved file back and finds both sites.
                Assert.True(reloaded.Load());
                Assert.Equal(2, reloaded.TotalSites);
            }
        }
    }
}
