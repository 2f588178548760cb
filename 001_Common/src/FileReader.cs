/*
 * Reads tabular metadata from delimited text files or .xlsx workbooks into one shared DataTable,
 * and writes a DataTable out as an .xlsx sheet. The nested static class keeps the table, the
 * chosen file, the sheet name and the record count in static fields, so every caller sees and
 * changes the same state. IsValidMetadataTable has to run first: it records the file and sheet,
 * loads the column headers and stores the data-row count. ReadMetadataFileAsPage then refills the
 * table one page of rows at a time from the recorded file. For text files, the line helpers below
 * read raw lines and GetEntityValues splits each line into fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Pelvera.Windows.Application.Data;
using Pelvera.Windows.Logging;

namespace Common
{
    public class FileReader
    {
        public FileReader()
        {
        }

        /// <summary>
        /// Helpers share one table and one current file, so two loads running at the same time
        /// would overwrite each other's columns, rows and file path.
        /// </summary>
        public static class FileInfoFetcher
        {
            /// <summary>
            /// The header load in IsValidMetadataTable and the paged reads both use this table, and
            /// ExtractedMetadataTable hands it to callers. The .xlsx branches replace the instance
            /// rather than filling it, so a reference taken earlier does not see later pages.
            /// </summary>
            private static DataTable m_ExtractedMetadataTable = new DataTable();
            /// <summary>
            /// Data rows in the current file, header excluded; set only when IsValidMetadataTable
            /// succeeds.
            /// </summary>
            private static long _totalRecordCount;
            /// <summary>
            /// Recorded by IsValidMetadataTable and reused by ReadMetadataFileAsPage, so paging
            /// always reads the last file that was validated.
            /// </summary>
            private static string _metadataFile;
            private static string _metadataSheetName;

            /// <summary>
            /// Returns true when OpenXmlManager writes the sheet without throwing; any exception is
            /// logged with its message only and turned into false.
            /// </summary>
            public static Boolean WriteXLSX(String path, String sheetName, DataTable reportTable)
            {
                try
                {

                    OpenXmlManager.Write(path, sheetName, reportTable);

                    return true;
                }
                catch (Exception e)
                {
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, nameof(FileInfoFetcher), nameof(WriteXLSX), e.Message);
                }

                return false;
            }

            /// <summary>
            /// A workbook that cannot be read gives an empty list rather than an exception, so
            /// callers cannot tell an unreadable file from one with no sheets.
            /// </summary>
            public static List<String> GetSheetNames(String FilePath)
            {
                try
                {
                    return OpenXmlManager.GetSheets(FilePath);
                }
                catch (Exception e)
                {
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, nameof(FileInfoFetcher), nameof(GetSheetNames), e.Message);
                }
                return new List<string>();
            }

            /// <summary>
            /// Splits one line into fields on commas and honours double quotes, so a quoted comma
            /// stays inside its field. Trace of a,"b,c",d: the comma after a closes field "a", the
            /// first quote opens quoting, the inner comma is kept, the closing quote ends quoting,
            /// the next comma closes "b,c", and reaching the last character closes "d", giving
            /// three fields. A null line throws inside the try and the method returns null.
            /// </summary>
            public static string[] GetEntityValues(string line)
            {
                string[] entityValues = null;
                string[] delimiter = { "" };

                try
                {
                    string entity = line.Trim();
                                       string delimiterString = "";

                    // The delimiter string starts empty, so this always sets it to a comma.
                    if (delimiterString == String.Empty) delimiterString = ",";

                    delimiter[0] = delimiterString;

                    // Lines with no quote at all take the plain Split path, which also trims each
                    // field. The character loop below keeps spaces inside fields as they are.
                    if (entity.Contains('"'))
                    {
                        bool insideQuote = false;
                        bool split = false;
                        char previousCharacter = '\0';
                        List<String> entityValue = new List<string>();
                        String currentValue = String.Empty;

                        int lineLength = entity.Length;
                        int j = 0;

                        for (int i = 0; i < lineLength; i++)
                        {
                            // j runs one ahead of i, so j == lineLength is true only on the last
                            // character; that is the moment the field still being built gets
                            // added.
                            j++;
                            char c = entity[i];

                            if (c == '"')
                            {
                                // A quote followed by another quote is skipped here and only
                                // remembered through previousCharacter. Trace of "x""y": the first
                                // quote opens quoting, the third character is skipped, the fourth
                                // sees a quote before it and adds one quote to the value, and the
                                // closing quote ends quoting, giving x"y.
                                if ((i >= lineLength - 1) || (entity[i + 1] != c)) // This tests for "" which is an escaped ".
                                {
                                    if (previousCharacter != c) //Not Inside "" Flipping the InsideQuote flag
                                        insideQuote = !insideQuote;
                                    else
                                    {
                                        if (insideQuote) //Inside "" of a string and previous character is adding " to the string.
                                        {
                                            if (String.IsNullOrEmpty(currentValue))
                                                currentValue = c.ToString();
                                            else
                                                currentValue += c.ToString();
                                        }
                                    }
                                }

                            }
                            else if (c.ToString() == delimiterString)
                            {
                                // Inside quotes the comma is kept as ordinary text; outside quotes
                                // it only raises split, which closes the current field further
                                // down.
                                if (insideQuote)
                                {
                                    if (String.IsNullOrEmpty(currentValue))
                                        currentValue = c.ToString();
                                    else
                                        currentValue += c.ToString();
                                }
                                else
                                {
                                    split = true;
                                }

                            }
                            else if (String.IsNullOrEmpty(currentValue))
                            {
                                currentValue = c.ToString();
                            }
                            else
                            {
                                currentValue += c.ToString();
                            }

                            // A final comma also adds the trailing empty field after it.
                            if (split || j == lineLength)
                            {
                                // The field is added without trimming, and the quote characters
                                // themselves never enter the value.
                                entityValue.Add(currentValue);
                                currentValue = String.Empty;
                                if (split && j == lineLength) entityValue.Add(currentValue);
                                split = false;
                            }

                            // Must be updated after every character, because the escaped-quote
                            // check above depends on the character that came just before.
                            previousCharacter = c;
                        }

                        entityValues = entityValue.ToArray();
                    }
                    else
                        entityValues = line.Trim().Split(delimiter, StringSplitOptions.None).Select(entities => entities.Trim()).ToArray();

                }
                catch (Exception e)
                {
                    // On any exception the result stays null, and callers must allow for that.
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, nameof(FileInfoFetcher), nameof(GetEntityValues), e.Message);
                }

                return entityValues;
            }

            /// <summary>
            /// Detect the encoding of a file.
            /// </summary>
            /// <param name="filePath">The path to the file on disk.</param>
            /// <returns>Returns a <see cref="Encoding"/>instance.</returns>
            public static Encoding DetectEncoding(string filePath)
            {
                // Returned only when the file cannot be opened or read. Once the StreamReader
                // runs, its own detection result replaces this value.
                Encoding enc = Encoding.ASCII;

                try
                {
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (StreamReader sr = new StreamReader(fs, true))
                        {
                            // The reader checks for a byte order mark only on its first read.
                            // Without this call CurrentEncoding would still be the reader's
                            // default and not a detected encoding.
                            sr.Read();
                            enc = sr.CurrentEncoding;
                            sr.Close();
                        }
                        fs.Close();
                    }
                }
                catch (Exception e)
                {
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, nameof(FileInfoFetcher), nameof(DetectEncoding), e.Message);
                }

                return enc;
            }


            /// <summary>
            /// Retrieves the metadata columns and record count.
            /// </summary>
            /// <returns>True if extraction is success.</returns>
            public static bool IsValidMetadataTable(String metadataFile, String metadataSheetName, bool isMetadata)
            {
                // Resets the shared table, records the file and sheet for later paging, loads only
                // the header, and counts the data rows. Every failure, whether a missing file,
                // .xls input or an extraction error, is logged and thrown as an exception carrying
                // the message. The method never returns false.
                var hasError = false;
                long recordsCount = 0;
                string extractErrors = string.Empty;
                // Cleared before the checks, so after a failed validation the shared table is
                // already empty.
                m_ExtractedMetadataTable.Columns.Clear();
                m_ExtractedMetadataTable.Rows.Clear();
                _metadataFile = metadataFile;
                _metadataSheetName = metadataSheetName; 

                if (File.Exists(_metadataFile) == false)
                {
                    hasError = true;
                    extractErrors = "Unable to locate / access the metadata file.";
                }
                else if (_metadataFile.EndsWith(".xls", StringComparison.InvariantCultureIgnoreCase))
                {
                    hasError = true;
                    extractErrors = "Brivolix supports csv, txt, xlsx file formats only. Select a different file.";
                }
                else if (_metadataFile.EndsWith(".xlsx", StringComparison.InvariantCultureIgnoreCase))
                {
                    try
                    {
                        m_ExtractedMetadataTable.Columns.Clear();
                        // For .xlsx the header comes from OpenXmlManager, which replaces the
                        // shared table with a new instance. Errors it reports through
                        // extractErrors fail validation just as thrown ones do.
                        m_ExtractedMetadataTable = OpenXmlManager.GetExtractedMetadataTable(_metadataFile, _metadataSheetName, 0, 1, ref extractErrors);
                        recordsCount = OpenXmlManager.GetRowCount(_metadataFile, _metadataSheetName, ref extractErrors);
                        // An error the extraction reports without throwing fails the validation too.
                        hasError = !string.IsNullOrEmpty(extractErrors);
                    }
                    catch (Exception oops)
                    {
                        hasError = true;
                        extractErrors = oops.Message;
                    }
                }
                else
                {
                    //  open csv or txt file
                    try
                    {
                        // Files with other extensions are treated as comma-separated text, and
                        // their first line becomes the column names. If the file is empty,
                        // GetFileLine returns null and GetEntityValues returns null. The foreach
                        // then throws, and the catch below turns that into a validation error.
                        foreach (var metadataColumn in GetEntityValues(GetFileLine(MetadataFile, 0)))
                        {
                            m_ExtractedMetadataTable.Columns.Add(metadataColumn);
                        }
                        // GetFileLinesCount skips the header line, so a file with one header and
                        // 10 data lines stores 10. A read failure would store -1 here.
                        recordsCount = GetFileLinesCount(MetadataFile);
                    }
                    catch (Exception oops)
                    {
                        hasError = true;
                        extractErrors = oops.Message;
                    }
                }

                if (hasError == false)
                {
                    if (m_ExtractedMetadataTable != null && hasError == false)
                    {

                        foreach (DataColumn column in m_ExtractedMetadataTable.Columns)
                        {
                            // Header text can carry HTML entities; decoding turns a header such as
                            // A&amp;B into A&B before callers see the column names.
                            column.ColumnName = HttpUtility.HtmlDecode(column.ColumnName);
                        }
                    }
                }

                if (hasError)
                {
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, "FileInfoFetcher", "IsValidMetadataTable", extractErrors);
                    // Both the log entry and the exception carry the same message, so callers
                    // should catch this to show the reason.
                    throw new Exception(extractErrors);
                }

                _totalRecordCount = recordsCount;

                return true;
            }

            /// <summary>
            /// Refills the shared table with count data rows starting after startIndex, taken from
            /// the file recorded by the last validation. A missing file is logged and thrown; other
            /// failures are handled per branch.
            /// </summary>
            public static void ReadMetadataFileAsPage(int startIndex, int count)
            {
                var reason = "";
                bool hasError = false;
                string metadataFile = _metadataFile;
                string metadataSheetName = _metadataSheetName;

                if (File.Exists(metadataFile) == false)
                {
                    reason = string.Format("Unable to locate / access {0}", metadataFile);
                    hasError = true;
                }
                else if (metadataFile.EndsWith(".xlsx", StringComparison.InvariantCultureIgnoreCase))
                {
                    m_ExtractedMetadataTable.Rows.Clear();
                    // For workbooks, start indexes 0 and 1 are handled the same way, and only that
                    // first page also reloads the header table.
                    if (startIndex == 0) startIndex++;

                    if (startIndex == 1)
                    {
                        m_ExtractedMetadataTable.Columns.Clear();
                        m_ExtractedMetadataTable = OpenXmlManager.GetExtractedMetadataTable(metadataFile, metadataSheetName, 1, 1, ref reason);
                    }

                    m_ExtractedMetadataTable = OpenXmlManager.GetExtractedMetadataTable(metadataFile, metadataSheetName, startIndex + 1, count, ref reason);
                }
                else if (m_ExtractedMetadataTable != null)
                {
                    m_ExtractedMetadataTable.Rows.Clear();
                    m_ExtractedMetadataTable.Columns.Clear();
                    // Text files reload the header on every page because the columns were just
                    // cleared. Quotes around header names are trimmed here, but not in
                    // IsValidMetadataTable.
                    string[] headerValues = GetEntityValues(GetFileLine(metadataFile, 0));

                    foreach (var metadataColumn in headerValues)
                    {
                        m_ExtractedMetadataTable.Columns.Add(metadataColumn.Trim('"'));
                    }
                    var indices = Enumerable.Range(startIndex + 1, count);
                    foreach (string line in GetFileLines(metadataFile, indices))
                    {
                        try
                        {
                            string[] entityValues = GetEntityValues(line);
                            if (entityValues != null)
                            {
                                // Rows with more fields than there are columns get extra columns
                                // named by position. With 3 header columns and a 5-field row,
                                // columns F3 and F4 are added and then stay for the rest of the
                                // page.
                                if (entityValues.Count() > m_ExtractedMetadataTable.Columns.Count)
                                {
                                    for (var i = m_ExtractedMetadataTable.Columns.Count; i < entityValues.Count(); i++)
                                    {
                                        var newColumn = "F" + i;
                                        if (!m_ExtractedMetadataTable.Columns.Contains(newColumn))
                                            m_ExtractedMetadataTable.Columns.Add(new DataColumn(newColumn));
                                    }
                                }
                                // A row with fewer fields than columns leaves the remaining cells
                                // empty. Any exception for a single line is swallowed, so a bad
                                // line is simply left out of the page.
                                m_ExtractedMetadataTable.Rows.Add(entityValues);
                            }
                        }
                        catch (Exception)
                        { }
                    }
                }

                if (hasError)
                {
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, "FileInfoFetcher", "ReadMetadataFileAsPage", reason);
                    throw new Exception(reason);
                }
            }

            /// <summary>
            /// Counts every line after the first, so the result is the data-row count of a file
            /// that has one header line. On any failure it logs and returns -1.
            /// </summary>
            public static int GetFileLinesCount(string path)
            {
                try
                {
                    return File.ReadLines(path).Skip(1).Count();
                }
                catch (Exception e)
                {
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, nameof(FileInfoFetcher), nameof(GetFileLinesCount), e.Message);
                }

                return -1;
            }

            /// <summary>
            /// Reads lines from the start up to the requested index. It returns null when the file
            /// has fewer lines, and an empty string when reading throws.
            /// </summary>
            internal static string GetFileLine(string path, int indexOfLine)
            {
                try
                {
                    return File.ReadLines(path).ElementAtOrDefault(indexOfLine);
                }
                catch (Exception e)
                {
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, nameof(FileInfoFetcher), nameof(GetFileLine), e.Message);
                }

                return "";
            }

            /// <summary>
            /// Returns a lazy sequence that yields the lines whose zero-based positions appear in
            /// lineIndices. Every line of the file is enumerated, even after the last wanted index,
            /// and each position is checked against lineIndices.
            /// </summary>
            public static IEnumerable<string> GetFileLines(string fileName, IEnumerable<int> lineIndices)
            {
                try
                {
                    return File.ReadLines(fileName).Where((l, i) => lineIndices.Contains(i));
                }
                catch (Exception e)
                {
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, nameof(FileInfoFetcher), nameof(GetFileLines), e.Message);
                }

                return new List<string>();
            }

            /// <summary>
            /// Lazily yields every line except the first, which is the header.
            /// </summary>
            internal static IEnumerable<string> GetFileLines(string fileName)
            {
                try
                {
                    return File.ReadLines(fileName).Skip(1);
                }
                catch (Exception e)
                {
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, nameof(FileInfoFetcher), nameof(GetFileLines) + " - 1", e.Message);
                }

                return new List<string>();
            }


            /// <summary>
            /// Returns the live shared instance, not a copy, so later loads change what the caller
            /// holds unless a later .xlsx load has swapped the instance.
            /// </summary>
            public static DataTable ExtractedMetadataTable()
            {
                return m_ExtractedMetadataTable;
            }

            /// <summary>
            /// Public setter lets callers overwrite the count stored by validation.
            /// </summary>
            public static long TotalRecordCount
            {
                get
                {
                    return _totalRecordCount;
                }
                set
                {
                    _totalRecordCount = value;
                }
            }

            /// <summary>
            /// Setting this changes which file the next ReadMetadataFileAsPage call reads, without
            /// any validation.
            /// </summary>
            public static string MetadataFile
            {
                get
                {
                    return _metadataFile;
                }
                set
                {
                    _metadataFile = value;
                }
            }
            public static string MetadataSheetName
            {
                get
                {
                    return _metadataSheetName;
                }
                set
                {
                    _metadataSheetName = value;
                }
            }
        }
    }
}
