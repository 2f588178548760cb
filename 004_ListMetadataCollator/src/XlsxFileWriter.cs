/*
 * Streams list metadata into worksheets of an OpenXML workbook that belongs to an
 * XlsxMetadataExtractor, one header row followed by one row per item.
 * CreateNewWorkSheetPartForLibrary must run first: it registers a sheet, opens the OpenXmlWriter
 * and leaves the Worksheet and SheetData elements open for WriteColumnsInSheet and
 * WriteRowsInSheet to append rows to. WriteRowsInSheet can be called for several batches, since
 * the row counter and writer persist between calls. When a sheet reaches the Excel row limit,
 * WriteIntoAnotherSheet starts a numbered continuation sheet with its own header. CloseWriter
 * releases the writer at the end.
 */
namespace ListMetadataCollator
{
    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Spreadsheet;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml;
    using Pelvera.Windows.Logging;
    using Systems;

    /// <summary>
    /// Holds one open sheet at a time and tracks the next row number across calls, so one instance
    /// is used per worksheet name.
    /// </summary>
    internal class XlsxFileWriter
    {
        #region Variables

        /// <summary>
        /// Keys looked up in each item's dictionary; their order fixes the column of each value.
        /// </summary>
        private List<string> _fields;

        /// <summary>
        /// Header texts, in the same column order as _fields.
        /// </summary>
        private List<string> _displayfields;

        private XlsxMetadataExtractor _metadataExtractor;

        /// <summary>
        /// Set only by CreateNewWorkSheetPartForLibrary or WriteIntoAnotherSheet, so it stays null
        /// if the first call was skipped or failed.
        /// </summary>
        private OpenXmlWriter _writer;

        /// <summary>
        /// The maximum number of rows in one Excel worksheet; rows 1 to 1048576 fit, and row
        /// 1048577 forces a new sheet.
        /// </summary>
        private const long rowsPerSheet = 1048576;

        /// <summary>
        /// The next row number to write, which is also part of every cell reference; it counts from
        /// 1 across batches.
        /// </summary>
        private uint _rowIndex = 1;

        private string _workSheetName = string.Empty;

        /// <summary>
        /// Suffix for continuation sheets; the first sheet has none, so the second is named with 2.
        /// </summary>
        private uint _sheetIndex = 1;

        /// <summary>
        /// Set to the first row of a continuation sheet when one is started.
        /// </summary>
        internal uint startIndex = 3;

        #endregion

        #region Constructor

        internal XlsxFileWriter(string workSheetName, XlsxMetadataExtractor metadataExtractor, List<string> fields, List<string> DisplayFields)
        {
            _workSheetName = workSheetName;

            _metadataExtractor = metadataExtractor;

            _fields = fields;

            _displayfields = DisplayFields;
        }

        #endregion
        #region Internal Methods

        /// <summary>
        /// Creates  new worksheet in excel document
        /// </summary>
        internal void CreateNewWorkSheetPartForLibrary()
        {
            try
            {
                // With no workbook part nothing is created and the writer stays unset.
                if (_metadataExtractor._workBookPart != null)
                {
                    WorksheetPart newWorksheetPart = _metadataExtractor._workBookPart.AddNewPart<WorksheetPart>();
                    Sheets sheets = default(Sheets);
                    if (_metadataExtractor._workBookPart.Workbook.Sheets != null)
                    {
                        sheets = _metadataExtractor._workBookPart.Workbook.GetFirstChild<Sheets>();

                        // A new sheet ID is one more than the sheets already listed, so two
                        // existing sheets give ID 3; an empty workbook keeps the extractor's
                        // current sheetId.
                        _metadataExtractor.sheetId = (uint)sheets.Count() + 1;
                    }
                    else
                    {
                        sheets = _metadataExtractor._workBookPart.Workbook.AppendChild(new Sheets());
                    }
                    // A stylesheet is added only once per workbook, so later sheets reuse the
                    // styles the cells refer to.
                    if (_metadataExtractor._workBookPart.WorkbookStylesPart == null || _metadataExtractor._workBookPart.WorkbookStylesPart.Stylesheet == null)
                    {
                        WorkbookStylesPart workbookStylesPart = _metadataExtractor._workBookPart.AddNewPart<WorkbookStylesPart>();

                        workbookStylesPart.Stylesheet = _metadataExtractor.CreateStylesheet();

                        workbookStylesPart.Stylesheet.Save();
                    }
                    // The sheet entry links the workbook to the new part by relationship ID and
                    // must be appended before the writer fills that part.
                    Sheet sheet = new Sheet()
                    {
                        Id = _metadataExtractor._workBookPart.GetIdOfPart(newWorksheetPart),

                        SheetId = _metadataExtractor.sheetId,

                        Name = _workSheetName,
                    };

                    sheets.Append(sheet);

                    _writer = OpenXmlWriter.Create(newWorksheetPart);

                    // Worksheet and SheetData are left open here; rows are written inside
                    // SheetData by later calls.
                    _writer.WriteStartElement(new Worksheet());

                    _writer.WriteStartElement(new Columns());

                    List<OpenXmlAttribute> attributes = new List<OpenXmlAttribute>();

                    attributes.Add(new OpenXmlAttribute(az.kw(), null, az.kx()));

                    attributes.Add(new OpenXmlAttribute(az.ky(), null, az.kz()));

                    attributes.Add(new OpenXmlAttribute(az.la(), null, az.lb()));

                    attributes.Add(new OpenXmlAttribute(az.lc(), null, az.kx()));

                    // write the Column element.
                    _writer.WriteStartElement(new Column(), attributes);

                    _writer.WriteEndElement();

                    _writer.WriteEndElement();

                    _writer.WriteStartElement(new SheetData());
                }
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, so callers get no signal except a writer
                // that may be null.
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), az.ld(), ex.Message);
            }
        }

        /// <summary>
        /// Close the writer.
        /// </summary>
        internal void CloseWriter()
        {
            // Safe to call when no sheet was ever opened.
            if (_writer != null)
            {
                _writer.Close();

                _writer.Dispose();
            }
        }

        /// <summary>
        /// Writes the header row at the current row number and advances it by one, returning the
        /// same writer.
        /// </summary>
        internal OpenXmlWriter WriteColumnsInSheet()
        {
            try
            {
                int dataColumnCount = _displayfields.Count;

                // Header references, like those of data cells, are the column letters followed
                // by the row number.
                string[] cellReferences = new string[dataColumnCount];

                for (int columnIndex = 0; columnIndex < dataColumnCount; columnIndex++)
                {
                    cellReferences[columnIndex] = _metadataExtractor.GetExcelColumnName(columnIndex);
                }

                // write the row start element with the row index attribute.
                _writer.WriteStartElement(new Row() { RowIndex = _rowIndex });

                for (int columnIndex = 0; columnIndex <= dataColumnCount - 1; columnIndex++)
                {
                    // DecodeName turns escaped sequences such as _x0020_ back into their
                    // characters before the text is written.
                    string cellText = XmlConvert.DecodeName(_displayfields[columnIndex]);

                    // Empty headers are skipped, but their column references are still computed,
                    // so later headers keep their positions.
                    if (cellText != "")
                    {
                        XlsxMetadataExtractor.AppendTextCell(cellReferences[columnIndex] + _rowIndex.ToString(), cellText, _writer, 1);
                    }
                }

                _writer.WriteEndElement();

                _rowIndex++;
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), az.sf(), ex.Message);
            }
            return _writer;
        }

        /// <summary>
        /// To write the rows and cells having the data.
        /// </summary>
        internal void WriteRowsInSheet(Dictionary<string, Dictionary<string, string>> data)
        {
            try
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), az.Ϊ(), az.ψ(), _rowIndex.ToString());

                // Columns come from _fields, not the display names, so both lists are expected to
                // be the same length.
                int dataColumnCount = _fields.Count;

                long number= 0;

                double doubleNumber = 0;

                string[] cellReferences = new string[dataColumnCount];

                for (int columnIndex = 0; columnIndex < dataColumnCount; columnIndex++)
                {
                    cellReferences[columnIndex] = _metadataExtractor.GetExcelColumnName(columnIndex);
                }
                
                foreach (KeyValuePair<string, Dictionary<string, string>> rowData in data)
                {
                    try
                    {
                        // Items with a null dictionary are skipped without using up a row number.
                        if (rowData.Value!=null)
                        {
                            // The limit is checked before each row, so a batch that reaches it
                            // continues on the next sheet.
                            if (_rowIndex > rowsPerSheet)
                            {
                                WriteIntoAnotherSheet();
                            }

                            LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), az.Ϊ(), az.sm(), _rowIndex.ToString(), rowData.Key);

                            // Rows are numbered explicitly because rows may be skipped, and
                            // references must agree with RowIndex.
                            _writer.WriteStartElement(new Row() { RowIndex = _rowIndex });

                            Dictionary<string, string> rowItems = rowData.Value;


                            for (int columnIndex = 0; columnIndex <= dataColumnCount - 1; columnIndex++)
                            {
                                try
                                {
                                    string valueColumn = _fields[columnIndex];

                                    string cellValue = "";

                                    // A field missing from the item leaves cellValue null rather
                                    // than the empty string it started with.
                                    rowItems.TryGetValue(valueColumn, out cellValue);

                                    cellValue = XmlConvert.DecodeName(cellValue);

                                    // Whole numbers are written as numeric cells in normalized
                                    // form, so "007" becomes 7.
                                    if (long.TryParse(cellValue, out number))
                                    {
                                        cellValue = number.ToString();

                                        XlsxMetadataExtractor.AppendNumericCell(cellReferences[columnIndex] + _rowIndex.ToString(), cellValue, _writer, 0);
                                    }
                                    else if (double.TryParse(cellValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out doubleNumber))
                                    {
                                        // Decimal text is read with invariant culture and
                                        // thousands separators, so "1,234.5" is written as the
                                        // number 1234.5.
                                        cellValue = doubleNumber.ToString(CultureInfo.InvariantCulture);

                                        XlsxMetadataExtractor.AppendNumericCell(cellReferences[columnIndex] + _rowIndex.ToString(), cellValue, _writer, 0);
                                    }
                                    else
                                    {
                                        // Anything that parses as neither number is written as
                                        // text.
                                        XlsxMetadataExtractor.AppendTextCell(cellReferences[columnIndex] + _rowIndex.ToString(), cellValue, _writer, 0);
                                    }

                                }
                                catch (Exception ex)
                                {
                                    // A failing cell is logged and skipped, so the row still gets
                                    // its other cells.
                                    LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), az.Ϊ(), az.se(), ex.Message);
                                }
                            }
                            // The counter is advanced before the row closes; the limit check for
                            // the next item compares against this value.
                            _rowIndex++;
                            _writer.WriteEndElement();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing item is logged and the loop moves to the next key.
                        LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), az.Ϊ(), az.Ϋ(), ex.Message, ex.StackTrace);
                    }
                }

                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), az.Ϊ(), az.sn(), _rowIndex.ToString());
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), az.Ϊ(), ex.Message);
            }
        }

        /// <summary>
        /// Does nothing unless the current sheet is past the row limit, so extra calls are
        /// harmless.
        /// </summary>
        public void WriteIntoAnotherSheet()
        {
            if (_rowIndex > rowsPerSheet)
            {
                _sheetIndex++;

                // Closes the open SheetData before the writer is closed and replaced by one for
                // the new part.
                _writer.WriteEndElement();

                _writer.Close();

                _metadataExtractor.sheetId++;

                WorksheetPart newWorksheetPart = _metadataExtractor._workBookPart.AddNewPart<WorksheetPart>();

                Sheets sheets = _metadataExtractor._workBookPart.Workbook.GetFirstChild<Sheets>();

                // Continuation sheets get the base name plus the sheet counter, so a sheet named
                // Items is continued as Items2, then Items3.
                Sheet sheet = new Sheet()
                {
                    Id = _metadataExtractor._workBookPart.GetIdOfPart(newWorksheetPart),

                    SheetId = _metadataExtractor.sheetId,

                    Name = _workSheetName + _sheetIndex,
                };

                sheets.Append(sheet);

                _writer = OpenXmlWriter.Create(newWorksheetPart);

                _writer.WriteStartElement(new Worksheet());

                _writer.WriteStartElement(new Columns());

                List<OpenXmlAttribute> attributes = new List<OpenXmlAttribute>();

                attributes.Add(new OpenXmlAttribute(az.kw(), null, az.kx()));

                attributes.Add(new OpenXmlAttribute(az.ky(), null, az.kz()));

                attributes.Add(new OpenXmlAttribute(az.la(), null, az.lb()));

                attributes.Add(new OpenXmlAttribute(az.lc(), null, az.kx()));

                // write the Column element.
                _writer.WriteStartElement(new Column(), attributes);

                _writer.WriteEndElement();

                _writer.WriteEndElement();

                _writer.WriteStartElement(new SheetData());

                // The new sheet's header is written at row 3, so its data resumes at row 4.
                _rowIndex = 3;

                startIndex = _rowIndex;

                WriteColumnsInSheet();
            }
        }
        #endregion
    }
}
