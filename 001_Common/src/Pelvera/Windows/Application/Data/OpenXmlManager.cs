/*
 * Moves tables between DataTable and workbook sheets through the Open XML SDK. Write builds a new
 * one-sheet workbook of inline-string cells. The readers open the file read-only and find the
 * sheet through GetRows, which sets errors and throws when the sheet is not found. ReadCells turns
 * a row into pairs of zero-based column index and text, and ColumnIndex and ColumnName convert
 * between column letters and indexes, with A as 0 and AB as 27.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Pelvera.Windows.Application.Data
{
    /// <summary>
    /// Reads and writes workbook sheets as tables. A sheet's first row is its header: reads name
    /// the table's columns after it, and rows are counted and addressed by their 1-based sheet row
    /// number, so the first data row is row 2. Write puts the table's rows on the sheet as they
    /// are, without adding the column names.
    /// </summary>
    public static class OpenXmlManager
    {
        /// <summary>
        /// Every table row, the first one included, goes on the sheet starting at row 1, so a later
        /// read takes the table's first row as the header.
        /// </summary>
        public static void Write(string path, string sheetName, DataTable table)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                SheetData sheetData = new SheetData();
                uint rowIndex = 1;
                foreach (DataRow dataRow in table.Rows)
                {
                    Row row = new Row { RowIndex = rowIndex };
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        // Values are written as inline strings, so numbers come back as text;
                        // DBNull becomes an empty string, and Preserve keeps leading and trailing
                        // spaces.
                        row.AppendChild(new Cell
                        {
                            CellReference = ColumnName(i) + rowIndex,
                            DataType = CellValues.InlineString,
                            InlineString = new InlineString(new DocumentFormat.OpenXml.Spreadsheet.Text(Convert.ToString(dataRow[i])) { Space = SpaceProcessingModeValues.Preserve })
                        });
                    }
                    sheetData.AppendChild(row);
                    rowIndex++;
                }
                worksheetPart.Worksheet = new Worksheet(sheetData);
                Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());
                sheets.AppendChild(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = sheetName });
                workbookPart.Workbook.Save();
            }
        }

        public static List<string> GetSheets(string filePath)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(filePath, false))
            {
                return document.WorkbookPart.Workbook.Sheets.Elements<Sheet>().Select(s => s.Name.Value).ToList();
            }
        }

        /// <summary>
        /// Gives a table with the header's columns and up to count data rows starting at sheet row
        /// startRow; the header row itself is never returned as data.
        /// </summary>
        public static DataTable GetExtractedMetadataTable(string filePath, string sheetName, int startRow, int count, ref string errors)
        {
            DataTable table = new DataTable();
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(filePath, false))
            {
                List<Row> rows = GetRows(document, sheetName, ref errors);
                SharedStringTable sharedStrings = document.WorkbookPart.SharedStringTablePart == null ? null : document.WorkbookPart.SharedStringTablePart.SharedStringTable;
                // The header is the first row numbered 1 or lacking a RowIndex; if there is none,
                // columns come only from the data cells.
                Row header = rows.FirstOrDefault(r => r.RowIndex == null || r.RowIndex.Value == 1);
                if (header != null)
                {
                    foreach (KeyValuePair<int, string> cell in ReadCells(header, sharedStrings))
                    {
                        // A gap in the header is filled with F columns so that each column's index
                        // matches its cell's column: titles in A1 and C1 give Name, F1, then C's
                        // title.
                        while (table.Columns.Count < cell.Key)
                        {
                            table.Columns.Add("F" + table.Columns.Count);
                        }
                        string name = cell.Value;
                        // An empty or already used title becomes F plus the column index, so
                        // 'Name' in both A and B gives Name and F1.
                        table.Columns.Add(string.IsNullOrEmpty(name) || table.Columns.Contains(name) ? "F" + table.Columns.Count : name);
                    }
                }
                // Data never starts before row 2, and last is exclusive and kept in long so
                // startRow plus count cannot overflow. startRow 1 with count 10 keeps rows 2 to
                // 10; startRow 5 with count 3 keeps rows 5, 6 and 7.
                long first = Math.Max(startRow, 2);
                long last = (long)startRow + count;
                uint position = 0;
                foreach (Row row in rows)
                {
                    position++;
                    // A row without a RowIndex takes its 1-based place in the row list.
                    long number = row.RowIndex == null ? position : row.RowIndex.Value;
                    if (number < first || number >= last)
                    {
                        continue;
                    }
                    DataRow dataRow = table.NewRow();
                    foreach (KeyValuePair<int, string> cell in ReadCells(row, sharedStrings))
                    {
                        // This uses <= because the cell's own column must exist before
                        // dataRow[cell.Key] is set; data past the header's last column adds F
                        // columns.
                        while (table.Columns.Count <= cell.Key)
                        {
                            table.Columns.Add("F" + table.Columns.Count);
                        }
                        dataRow[cell.Key] = cell.Value;
                    }
                    table.Rows.Add(dataRow);
                }
            }
            return table;
        }

        /// <summary>
        /// Number of data rows, the header row not counted.
        /// </summary>
        public static long GetRowCount(string filePath, string sheetName, ref string errors)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(filePath, false))
            {
                List<Row> rows = GetRows(document, sheetName, ref errors);
                // Counts the stored row elements, so rows that are blank and not stored are not
                // counted; the first stored row is taken as the header.
                return Math.Max(0, rows.Count - 1);
            }
        }

        private static List<Row> GetRows(SpreadsheetDocument document, string sheetName, ref string errors)
        {
            // Sheet names match without regard to case.
            Sheet sheet = document.WorkbookPart.Workbook.Sheets.Elements<Sheet>().FirstOrDefault(s => string.Equals(s.Name, sheetName, StringComparison.OrdinalIgnoreCase));
            if (sheet == null)
            {
                errors = string.Format("Sheet '{0}' is not in the workbook.", sheetName);
                throw new InvalidDataException(errors);
            }
            WorksheetPart worksheetPart = (WorksheetPart)document.WorkbookPart.GetPartById(sheet.Id);
            return worksheetPart.Worksheet.Descendants<Row>().ToList();
        }

        private static IEnumerable<KeyValuePair<int, string>> ReadCells(Row row, SharedStringTable sharedStrings)
        {
            int position = 0;
            foreach (Cell cell in row.Elements<Cell>())
            {
                int column = cell.CellReference == null ? position : ColumnIndex(cell.CellReference.Value);
                position = column + 1;
                string value;
                // Without a shared string table, a shared-string cell falls to the last branch and
                // gives its raw index.
                if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString && sharedStrings != null)
                {
                    value = sharedStrings.ElementAt(int.Parse(cell.CellValue.Text)).InnerText;
                }
                else if (cell.DataType != null && cell.DataType.Value == CellValues.InlineString)
                {
                    value = cell.InlineString == null ? string.Empty : cell.InlineString.InnerText;
                }
                else
                {
                    // Numbers, dates and formula results come back as their stored text, so a date
                    // comes back as its serial number.
                    value = cell.CellValue == null ? string.Empty : cell.CellValue.Text;
                }
                // The pairs are yielded lazily, so callers must enumerate them while the document
                // is still open, as both callers do inside their using blocks.
                yield return new KeyValuePair<int, string>(column, value);
            }
        }

        private static int ColumnIndex(string cellReference)
        {
            int index = 0;
            foreach (char c in cellReference.TakeWhile(char.IsLetter))
            {
                // Base 26 with digits 1 to 26: 'AB12' gives 1, then 1*26+2=28, returned as 27; the
                // trailing digits are ignored, and lowercase letters count as capitals.
                index = index * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
            }
            return index - 1;
        }

        private static string ColumnName(int index)
        {
            string name = string.Empty;
            // Inverse of ColumnIndex: 27 becomes 28, (28-1)%26=1 gives B, then 27/26=1 gives A, so
            // the result is AB.
            for (index++; index > 0; index = (index - 1) / 26)
            {
                name = (char)('A' + (index - 1) % 26) + name;
            }
            return name;
        }
    }
}
