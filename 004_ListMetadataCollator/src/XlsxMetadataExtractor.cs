/*
 * Writes xlsx workbooks with the Open XML SDK by streaming worksheet XML through OpenXmlWriter.
 * CreateExcelDocument writes a whole typed list into a fresh file in one call: a title in row 3, a
 * header of property display names, one row per item, overflow sheets past the row limit, and a
 * closing AutoFilter. The incremental path opens the package with CreateDocument and starts a
 * sheet whose SheetData stays open with CreateNewWorkSheetPartForLibrary. It then adds rows with
 * WriteColumnsInSheet and WriteRowsInSheet, and Dispose ends the writer and closes the package.
 * Those calls share _workBookPart, _writer, rowIndex and sheetId, and every sheet styles its cells
 * by position in CreateStylesheet's cell formats.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Pelvera.Windows.Logging;

namespace ListMetadataCollator
{
    /// <summary>
    /// One instance holds at most one open package, in _newDocument, plus the writer of the sheet
    /// being filled. The incremental methods assume CreateDocument has run first; without it
    /// _workBookPart is null and the sheet builders return without adding anything.
    /// </summary>
    class XlsxMetadataExtractor : IDisposable
    {
        /// <summary>
        /// Set only by CreateDocument. CreateExcelDocument works on its own local document instead,
        /// so CloseDocument and Dispose never see that one.
        /// </summary>
        SpreadsheetDocument _newDocument;
        /// <summary>
        /// Workbook part of _newDocument and parent of every sheet part added by
        /// CreateNewWorkSheetPartForLibrary and WriteIntoAnotherSheet; its single Sheets list
        /// receives each new Sheet entry.
        /// </summary>
        internal WorkbookPart _workBookPart;
        /// <summary>
        /// Writer for the sheet most recently started on the incremental path. When a sheet builder
        /// returns, the Worksheet and SheetData elements are still open so rows can be streamed in
        /// later, which means something must end them before the package closes.
        /// </summary>
        internal OpenXmlWriter _writer;
        /// <summary>
        /// Row limit of one worksheet in the xlsx format. The overflow checks use greater-than, so
        /// a sheet is replaced only once the next row index would be 1048577.
        /// </summary>
        internal const long rowsPerSheet = 1048576;
        /// <summary>
        /// Maps a list's Guid to the writer of that list's sheet. Only the two-argument
        /// CreateNewWorkSheetPartForLibrary adds to it, and the first WriteRowsInSheet overload
        /// reads from it. This lets rows for a list land in its own sheet even after _writer has
        /// moved on to a later sheet.
        /// </summary>
        internal ConcurrentDictionary<Guid, OpenXmlWriter> _openxmlWriterCollection = new ConcurrentDictionary<Guid, OpenXmlWriter>();
        /// <summary>
        /// Next row number to write on the incremental path. It starts at 3, goes back to 3
        /// whenever a new sheet begins, and grows by one after each header or data row.
        /// CreateExcelDocument declares its own local rowIndex and leaves this one alone.
        /// </summary>
        internal uint rowIndex = 3;
        /// <summary>
        /// SheetId given to the sheet being created. The first sheet of a package takes 1, and each
        /// later sheet increments it first, so ids run 1, 2, 3 within one instance. Overflow sheet
        /// names also append it.
        /// </summary>
        internal uint sheetId = 1;
        /// <summary>
        /// Reset to 3 together with rowIndex when WriteIntoAnotherSheet starts an overflow sheet.
        /// </summary>
        internal uint startIndex = 3;
        internal string _fileName = "";
        public object sheetSyncObject = new object();                              //Use SyncObject in Order to confirm the same number of sheets will be created across all threads.

        /// <summary>
        /// Guards the row writes in both WriteRowsInSheet overloads. The first overload takes it
        /// once per row, keeping each Row element and its rowIndex increment together; the second
        /// takes it around its whole batch.
        /// </summary>
        object _syncObject = new object();

        /// <summary>
        /// gets or sets sequential numbers for row colors in metadata report
        /// </summary>
        string rowColor = String.Empty;

        /// <summary>
        /// gets or sets sequential numbers for header colors in metadata report
        /// </summary>
        string headerColor = String.Empty;

        /// <summary>
        /// Constructs the Xlsx document object for a specific file name.
        /// </summary>
        /// <param name="fileName">The name of the Xlsx file that should be opened or created.</param>
        private XlsxMetadataExtractor(string fileName)
        {
            // Only records the path. No file is touched until CreateDocument or
            // CreateExcelDocument runs.
            _fileName = fileName;
        }

        /// <summary>
        /// Leaves _fileName at its initial value. Every file operation in the class reads
        /// _fileName, and nothing here opens or creates a package.
        /// </summary>
        public XlsxMetadataExtractor()
        { }

        /// <summary>
        /// Opens the package for _fileName, choosing by whether the file exists. A new file gets an
        /// empty Workbook with no Sheets element yet; CreateNewWorkSheetPartForLibrary notices that
        /// and appends one. An existing file is opened for editing and its workbook part is reused,
        /// so later sheets are added after the ones already there. No sheet is created here.
        /// </summary>
        internal void CreateDocument()
        {
            if (!File.Exists(_fileName))
            {
                // The third argument turns on autosave, so changes made to parts are written back
                // when the package closes.
                _newDocument = SpreadsheetDocument.Create(_fileName, SpreadsheetDocumentType.Workbook, true);
                _workBookPart = _newDocument.AddWorkbookPart();
                _workBookPart.Workbook = new Workbook();
            }
            else
            {
                // The true argument opens the existing package for editing rather than read-only,
                // which adding sheet parts requires.
                _newDocument = SpreadsheetDocument.Open(_fileName, true);
                _workBookPart = _newDocument.WorkbookPart;
            }
        }

        /// <summary>
        /// Creates a Xlsx file.
        /// </summary>
        /// <typeparam name="T">Type of the Generic List</typeparam>
        /// <param name="worksheetName">Name of the work sheet to be created. If the worksheet name is not specified then generic
        /// name like sheet1 or sheet2 will be given.</param>
        /// <param name="enumerable">Generic list holding data to be written to the excel file.</param>
        public void CreateExcelDocument<T>(string worksheetName, IEnumerable<T> enumerable)
        {
            // Writes the list in one pass into a package created at _fileName, apart from
            // _newDocument and _writer. A failure is logged by the inner catch and again by the
            // outer one, then rethrown to the caller. The sheetId field is shared, though: each
            // overflow sheet increments it and nothing resets it, so a second call on the same
            // instance starts from the last id reached.
            try
            {
                try
                {
                    // Names of 30 or more characters are replaced by a generated one; with sheetId
                    // 1 the name becomes NewSheet_1.xlsx. A null name throws here, is logged, and
                    // the method goes on with the null name.
                    if (worksheetName.Length >= 30)
                    {
                        worksheetName = "NewSheet_" + sheetId + ".xlsx";
                    }
                }
                catch (Exception e1) { LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "ErrorCreatingNewSheet", e1.Message); }

                // Create makes a new package at the path. The using block disposes it even when
                // writing throws.
                using (SpreadsheetDocument document = SpreadsheetDocument.Create(_fileName, SpreadsheetDocumentType.Workbook))
                {
                    // TypeDescriptor returns the properties of T in a fixed order. Position i
                    // becomes column i of the header and of each data row, so the property order
                    // decides the column layout.
                    PropertyDescriptorCollection propertyDescriptorCollection = TypeDescriptor.GetProperties(typeof(T)); //Gets the property collection of the type of the generic list
                    try
                    {
                        WorkbookPart workbookPart = document.AddWorkbookPart();
                        workbookPart.Workbook = new Workbook();
                        WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();

                        //Make sure the Sheets collection is created before appending the sheet.
                        Sheets sheets = document.WorkbookPart.Workbook.AppendChild<Sheets>(new Sheets());
                        // The Sheet entry links to the worksheet part by relationship id. Without
                        // the id from GetIdOfPart the workbook would list a sheet with no data
                        // behind it.
                        Sheet sheet = new Sheet() { Id = document.WorkbookPart.GetIdOfPart(worksheetPart), SheetId = sheetId, Name = worksheetName };
                        sheets.Append(sheet);

                        // The styles part must exist before any cell uses a StyleIndex other than
                        // 0. The indexes 5, 1 and 0 used below are positions in the cell format
                        // list built by CreateStylesheet.
                        WorkbookStylesPart workbookStylesPart = document.WorkbookPart.AddNewPart<WorkbookStylesPart>();
                        workbookStylesPart.Stylesheet = CreateStylesheet();
                        workbookStylesPart.Stylesheet.Save();

                        // Column letters are computed once here and reused for every row; three
                        // properties give A, B and C.
                        int count = propertyDescriptorCollection.Count;
                        string[] column = new string[count];
                        for (int i = 0; i < count; i++)
                        {
                            column[i] = GetExcelColumnName(i);
                        }

                        // The writer streams XML into the worksheet part, so elements must be
                        // started and ended in schema order: Worksheet, then Columns, then
                        // SheetData, and AutoFilter last.
                        OpenXmlWriter writer = OpenXmlWriter.Create(worksheetPart);
                        AutoFilter autoFilter = null;

                        // there's always a "Columns" node in the Worksheet which holds various column stuff. All of this is optional.
                        writer.WriteStartElement(new Worksheet());
                        writer.WriteStartElement(new Columns());

                        // this is where we can add specific config about column width etc
                        List<OpenXmlAttribute> columnAttributes = new List<OpenXmlAttribute>();
                        // One Column element with min 1 and max 80 sets a custom width of 80 on
                        // columns 1 through 80 at once.
                        columnAttributes.Add(new OpenXmlAttribute("width", null, "80"));
                        columnAttributes.Add(new OpenXmlAttribute("customWidth", null, "true"));
                        columnAttributes.Add(new OpenXmlAttribute("min", null, "1"));
                        columnAttributes.Add(new OpenXmlAttribute("max", null, "80"));
                        writer.WriteStartElement(new Column(), columnAttributes);
                        writer.WriteEndElement();

                        writer.WriteEndElement();

                        // write sheet data, a write start/end for this is always required, but no contents are really required.
                        writer.WriteStartElement(new SheetData());
                        // Row 3 holds only the title. Rows 1 and 2 are never written, so the
                        // report starts two rows down.
                        writer.WriteStartElement(new Row() { RowIndex = 3U });

                        // write the header row
                        //Write the title to the cell
                        string cellValue = "Collated Metadata Report";

                        // Style index 5 is the sixth cell format, which uses font 4 (bold, size
                        // 16) for the title in A3.
                        AppendTextCell(GetExcelColumnName(0) + 3.ToString(), cellValue, writer, 5);


                        writer.WriteEndElement(); // Row

                        // dbl and lng receive the TryParse results; they live outside the loop and
                        // are overwritten for each cell.
                        double dbl = 0;
                        long lng = 0;
                        // True whenever the next row must be the header: at the start, and again
                        // after every overflow sheet.
                        bool blnHeader = true;
                        // The header goes in row 4, just below the title in row 3. headerRowIndex remembers
                        // where the header of the current sheet is, for use in the filter range.
                        int rowIndex = 4;
                        int rowCount = 0;

                        // A null or empty list writes no header and sets no filter, so the sheet
                        // holds only the title row.
                        if (enumerable != null)
                        {
                            int headerRowIndex = rowIndex;
                            foreach (T item in enumerable)
                            {
                                // Overflow is checked before the header and data, so the row that
                                // would pass the limit goes to the new sheet. The old sheet is
                                // finished the same way as at the end: close SheetData, add its
                                // filter, close its writer.
                                if (rowIndex > rowsPerSheet)
                                {
                                    writer.WriteEndElement(); // Sheet Data

                                    // autoFilter still holds the range last computed for the old
                                    // sheet, so each sheet keeps its own filter.
                                    if (autoFilter != null)
                                    {
                                        writer.WriteStartElement(autoFilter); writer.WriteEndElement();
                                    }

                                    writer.Close();

                                    // Each overflow sheet takes the next id and is named by
                                    // appending it; a list named Docs that spills from sheet 1
                                    // gives Docs2, then Docs3.
                                    sheetId++;

                                    WorksheetPart newWorksheetPart = workbookPart.AddNewPart<WorksheetPart>();

                                    Sheets newSheets = document.WorkbookPart.Workbook.GetFirstChild<Sheets>();
                                    Sheet newSheet = new Sheet() { Id = document.WorkbookPart.GetIdOfPart(newWorksheetPart), SheetId = sheetId, Name = worksheetName + sheetId };
                                    newSheets.Append(newSheet);
                                    writer = OpenXmlWriter.Create(newWorksheetPart);
                                    writer.WriteStartElement(new Worksheet());
                                    writer.WriteStartElement(new Columns());
                                    List<OpenXmlAttribute> newColumnAttributes = new List<OpenXmlAttribute>();
                                    newColumnAttributes.Add(new OpenXmlAttribute("width", null, "80"));
                                    newColumnAttributes.Add(new OpenXmlAttribute("customWidth", null, "true"));
                                    newColumnAttributes.Add(new OpenXmlAttribute("min", null, "1"));
                                    newColumnAttributes.Add(new OpenXmlAttribute("max", null, "80"));
                                    writer.WriteStartElement(new Column(), newColumnAttributes);
                                    writer.WriteEndElement();

                                    writer.WriteEndElement();
                                    writer.WriteStartElement(new SheetData());

                                    // The new sheet has no title row: its header goes in row 3 and
                                    // its data starts at row 4.
                                    rowIndex = 3;
                                    headerRowIndex = rowIndex;
                                    blnHeader = true;
                                }

                                if (blnHeader)
                                {
                                    writer.WriteStartElement(new Row() { RowIndex = (uint)rowIndex });
                                    for (int i = 0; i < count; i++)
                                    {
                                        cellValue = propertyDescriptorCollection[i].DisplayName;
                                        AppendTextCell(column[i] + rowIndex.ToString(), cellValue, writer, 1);
                                    }
                                    rowIndex++;
                                    writer.WriteEndElement();
                                    blnHeader = false;
                                }

                                if (rowIndex > 0)
                                {
                                    writer.WriteStartElement(new Row() { RowIndex = (uint)rowIndex });

                                    for (int i = 0; i < count; i++)
                                    {
                                        PropertyDescriptor descriptor = propertyDescriptorCollection[i];

                                        // The descriptor is looked up again by its name, which
                                        // returns the property with that name. A null value
                                        // becomes an empty string, which fails both parses below
                                        // and is written as an empty text cell.
                                        if (propertyDescriptorCollection[descriptor.Name].GetValue(item) == null)
                                        {
                                            cellValue = "";
                                        }
                                        else
                                        {
                                            cellValue = propertyDescriptorCollection[descriptor.Name].GetValue(item).ToString();
                                        }

                                        dbl = 0;
                                        // double is tried first. A whole number keeps its digits as
                                        // the long's text, any other number is the double's
                                        // invariant text, as a number cell needs.
                                        if ((double.TryParse(cellValue, out dbl)) || (long.TryParse(cellValue, out lng)))
                                        {
                                            // For example, 42 passes both parses and is written as
                                            // 42. 3.5 passes only the double parse, in a culture
                                            // whose decimal separator is a point, and is written
                                            // as 3.5. abc passes neither and becomes a text cell.
                                            // The double parse uses the current culture, so which
                                            // strings count as numbers follows that culture.
                                            cellValue = long.TryParse(cellValue, out lng) ? lng.ToString() : dbl.ToString(CultureInfo.InvariantCulture);
                                            AppendNumericCell(column[i] + rowIndex.ToString(), cellValue, writer, 0);
                                        }
                                        else
                                        {
                                            AppendTextCell(column[i] + rowIndex.ToString(), cellValue, writer, 0);
                                        }
                                    }

                                    // The Row is closed before rowIndex advances, so the next item
                                    // opens a row one number higher.
                                    writer.WriteEndElement();
                                    rowIndex++;
                                    rowCount++;

                                    // The filter range is recomputed after every item and spans
                                    // from the header row at headerRowIndex in the first column to the row
                                    // just written in the last column. For example, with columns A
                                    // to C and two items under the header in row 4, it is A4:C6.
                                    // Only the last value computed for a sheet is written.
                                    autoFilter = new AutoFilter() { Reference = column.First() + headerRowIndex + ":" + column.Last() + (rowIndex - 1) };
                                }
                            }
                        }

                        // SheetData is the element still open from the start of the last sheet.
                        // Ending it here puts it before the AutoFilter, which the schema places
                        // after SheetData.
                        writer.WriteEndElement(); // Sheet Data

                        // write autofilter, always the last element
                        if (autoFilter != null)
                        {
                            writer.WriteStartElement(autoFilter); writer.WriteEndElement();
                        }

                        // Close finishes the worksheet part's XML. It must happen before the
                        // workbook is saved and the document closed.
                        writer.Close();

                        // Saving writes the Sheets list, which was built in the workbook DOM
                        // rather than streamed. The using block then disposes the already closed
                        // document.
                        document.WorkbookPart.Workbook.Save();
                        document.Close();

                    }
                    catch (Exception e1)
                    {
                        // throw rethrows the same exception with its stack, so the outer catch
                        // logs it a second time and passes it on.
                        LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "CreateExcelDocument", e1.Message);
                        throw;
                    }
                }
            }
            catch (Exception e2)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "CreateExcelDocument", e2.Message);
                throw;
            }
        }

        /// <summary>
        /// Saves the workbook DOM of _newDocument and closes the package. It does not end or close
        /// _writer, so a sheet still being streamed has to be finished first, as Dispose does.
        /// </summary>
        internal void CloseDocument()
        {
            if (_newDocument != null)
            {
                _newDocument.WorkbookPart.Workbook.Save();
                _newDocument.Close();
            }
        }

        /// <summary>
        /// Closes and disposes the current writer. The field is not cleared, and any entry for this
        /// writer in _openxmlWriterCollection stays in place.
        /// </summary>
        internal void CloseWriter()
        {
            if (_writer != null)
            {
                _writer.Close();
                _writer.Dispose();
            }
        }

        /// <summary>
        /// Create a consolidate file and all the worksheets in it based on the number of Libraries for the Tenant
        /// </summary>
        /// <param name="LibraryName"></param>
        /// <param name="fields"></param>
        internal void CreateConsolidatedMetadataFileForLibrary(string LibraryName, List<string> fields)
        {
            // Starts the consolidated file only when no file exists yet at _fileName; if one
            // exists, the call does nothing. On the first call it creates the package, adds a
            // sheet named after the library without registering it in _openxmlWriterCollection,
            // and writes the header at row 3, leaving rowIndex at 4. Failures are logged and not
            // rethrown, so the caller cannot tell a failed start from a skipped one.
            try
            {
                //This fileName is the consolidated metadata file to be stored in the _ListMetadata folder
                if (!File.Exists(_fileName))
                {
                    //Call this method only once when the first library is being processed.
                    this.CreateDocument(); 
                    this.CreateNewWorkSheetPartForLibrary(LibraryName);
                    this.WriteColumnsInSheet(fields); 
                }
            }
            catch (Exception e1)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "ErrorCreatingNewSheet", e1.Message);
            }
        }

        /// <summary>
        /// Create a new work sheet part
        /// </summary>
        /// <param name="worksheetName"></param>
        internal void CreateNewWorkSheetPartForLibrary(string workSheetName, Guid ListId)
        {
            // Adds a sheet for one list and registers its writer under ListId. It does nothing
            // when no workbook part is open. Any failure is logged rather than rethrown, which
            // leaves that list without a writer.
            try
            {
                if (_workBookPart != null)
                {
                    WorksheetPart newWorksheetPart = _workBookPart.AddNewPart<WorksheetPart>();

                    Sheets newSheets = null;
                    // A Sheets element means an earlier sheet exists: the new sheet gets the next
                    // id, rows restart at 3, and the previous sheet's writer is closed through
                    // CloseWriter. The first sheet of a new file instead creates Sheets and keeps
                    // sheetId 1.
                    if (_workBookPart.Workbook.Sheets != null)
                    {
                        newSheets = _workBookPart.Workbook.GetFirstChild<Sheets>();
                        rowIndex = 3;
                        sheetId++;
                        this.CloseWriter();
                    }
                    else
                    {
                        newSheets = _workBookPart.Workbook.AppendChild<Sheets>(new Sheets());
                    }

                    // Styles are added once per package and reused by later sheets, so a style
                    // index means the same format on every sheet.
                    if (_workBookPart.WorkbookStylesPart == null || _workBookPart.WorkbookStylesPart.Stylesheet == null)
                    {
                        WorkbookStylesPart workbookStylesPart = _workBookPart.AddNewPart<WorkbookStylesPart>();
                        workbookStylesPart.Stylesheet = CreateStylesheet();
                        workbookStylesPart.Stylesheet.Save();
                    }

                    Sheet newSheet = new Sheet() { Id = _workBookPart.GetIdOfPart(newWorksheetPart), SheetId = sheetId, Name = workSheetName };
                    newSheets.Append(newSheet);

                    // The writer now owns the new worksheet part's stream. It is left with
                    // Worksheet and SheetData open, so the caller adds Row elements and a later
                    // close must end them.
                    _writer = OpenXmlWriter.Create(newWorksheetPart);
                    // there's always a "Columns" node in the Worksheet which holds various column stuff. All of this is optional.
                    _writer.WriteStartElement(new Worksheet());
                    _writer.WriteStartElement(new Columns());

                    // this is where we can add specific config about column width etc
                    List<OpenXmlAttribute> columnAttributes = new List<OpenXmlAttribute>();
                    columnAttributes.Add(new OpenXmlAttribute("width", null, "80"));
                    columnAttributes.Add(new OpenXmlAttribute("customWidth", null, "true"));
                    columnAttributes.Add(new OpenXmlAttribute("min", null, "1"));
                    columnAttributes.Add(new OpenXmlAttribute("max", null, "80"));
                    _writer.WriteStartElement(new Column(), columnAttributes);
                    _writer.WriteEndElement();

                    _writer.WriteEndElement();

                    // write sheet data, a write start/end for this is always required, but no contents are really required.
                    _writer.WriteStartElement(new SheetData());

                    // TryAdd does nothing when ListId is already present. A second sheet for the
                    // same list therefore leaves the first writer registered while _writer points
                    // to the new one.
                    _openxmlWriterCollection.TryAdd(ListId, _writer);
                    
                }
            }
            catch (Exception e1)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "CreateNewWorkSheetPartForLibrary", e1.Message);
            }
        }

        /// <summary>
        /// Create a new work sheet part
        /// </summary>
        /// <param name="worksheetName"></param>
        internal void CreateNewWorkSheetPartForLibrary(string workSheetName)
        {
            // Same as the overload above, except that it neither closes the previous writer nor
            // registers the new one in _openxmlWriterCollection. The new writer is reachable only
            // through _writer, which WriteColumnsInSheet and Dispose use.
            try
            {
                if (_workBookPart != null)
                {
                    WorksheetPart newWorksheetPart = _workBookPart.AddNewPart<WorksheetPart>();

                    Sheets newSheets = null;
                    if (_workBookPart.Workbook.Sheets != null)
                    {
                        newSheets = _workBookPart.Workbook.GetFirstChild<Sheets>();
                        rowIndex = 3;
                        sheetId++;
                    }
                    else
                    {
                        newSheets = _workBookPart.Workbook.AppendChild<Sheets>(new Sheets());
                    }

                    if (_workBookPart.WorkbookStylesPart == null || _workBookPart.WorkbookStylesPart.Stylesheet == null)
                    {
                        WorkbookStylesPart workbookStylesPart = _workBookPart.AddNewPart<WorkbookStylesPart>();
                        workbookStylesPart.Stylesheet = CreateStylesheet();
                        workbookStylesPart.Stylesheet.Save();
                    }

                    Sheet newSheet = new Sheet() { Id = _workBookPart.GetIdOfPart(newWorksheetPart), SheetId = sheetId, Name = workSheetName };
                    newSheets.Append(newSheet);

                    _writer = OpenXmlWriter.Create(newWorksheetPart);
                    // there's always a "Columns" node in the Worksheet which holds various column stuff. All of this is optional.
                    _writer.WriteStartElement(new Worksheet());
                    _writer.WriteStartElement(new Columns());

                    // this is where we can add specific config about column width etc
                    List<OpenXmlAttribute> columnAttributes = new List<OpenXmlAttribute>();
                    columnAttributes.Add(new OpenXmlAttribute("width", null, "80"));
                    columnAttributes.Add(new OpenXmlAttribute("customWidth", null, "true"));
                    columnAttributes.Add(new OpenXmlAttribute("min", null, "1"));
                    columnAttributes.Add(new OpenXmlAttribute("max", null, "80"));
                    _writer.WriteStartElement(new Column(), columnAttributes);
                    _writer.WriteEndElement();

                    _writer.WriteEndElement();

                    // write sheet data, a write start/end for this is always required, but no contents are really required.
                    _writer.WriteStartElement(new SheetData());

                }
            }
            catch (Exception e1)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "CreateNewWorkSheetPartForLibrary", e1.Message);
            }
        }

        /// <summary>
        /// Starts a new overflow sheet once rowIndex has passed the sheet row limit. Otherwise it
        /// does nothing. The lock on sheetSyncObject makes the close of the old sheet, the increment of
        /// sheetId and the creation of the new sheet one step, so two threads cannot both add a
        /// sheet for the same overflow.
        /// </summary>
        public void WriteIntoAnotherSheet(string worksheetName, List<string> fields, ref uint rowIndex, ref OpenXmlWriter _writer)
        {
            lock (sheetSyncObject)
            {
                if (rowIndex > rowsPerSheet)
                {
                    // The parameters rowIndex and _writer hide the fields of the same names. The
                    // old sheet is ended through the passed writer, and the new writer and the row
                    // reset reach the caller through ref.
                    _writer.WriteEndElement(); // Sheet Data
                    _writer.Close();
                    sheetId++;
                    WorksheetPart newWorksheetPart = _workBookPart.AddNewPart<WorksheetPart>();

                    Sheets newSheets = _workBookPart.Workbook.GetFirstChild<Sheets>();
                    // The overflow sheet is named by appending the new id; Library with sheetId 4
                    // gives Library4.
                    Sheet newSheet = new Sheet() { Id = _workBookPart.GetIdOfPart(newWorksheetPart), SheetId = sheetId, Name = worksheetName + sheetId };
                    newSheets.Append(newSheet);
                    _writer = OpenXmlWriter.Create(newWorksheetPart);
                    _writer.WriteStartElement(new Worksheet());
                    _writer.WriteStartElement(new Columns());
                    List<OpenXmlAttribute> newColumnAttributes = new List<OpenXmlAttribute>();
                    newColumnAttributes.Add(new OpenXmlAttribute("width", null, "80"));
                    newColumnAttributes.Add(new OpenXmlAttribute("customWidth", null, "true"));
                    newColumnAttributes.Add(new OpenXmlAttribute("min", null, "1"));
                    newColumnAttributes.Add(new OpenXmlAttribute("max", null, "80"));
                    _writer.WriteStartElement(new Column(), newColumnAttributes);
                    _writer.WriteEndElement();

                    _writer.WriteEndElement();
                    _writer.WriteStartElement(new SheetData());

                    rowIndex = 3;
                    startIndex = rowIndex;

                    // WriteColumnsInSheet writes through the _writer field at the rowIndex field,
                    // not through these ref parameters. The header reaches the new sheet only when
                    // the caller passed those same fields by ref, which also leaves the row index
                    // at 4.
                    this.WriteColumnsInSheet(fields);
                }
            }
        }

        /// <summary>
        /// Writes the header row at the current rowIndex and moves rowIndex one down. If _writer is
        /// null, the exception is logged, rowIndex is left unchanged and null is returned.
        /// </summary>
        internal OpenXmlWriter WriteColumnsInSheet(List<string> fields)
        {
            try
            {
                int count = fields.Count;
                string[] column = new string[count];
                for (int i = 0; i < count; i++)
                {
                    column[i] = GetExcelColumnName(i);
                }

                _writer.WriteStartElement(new Row() { RowIndex = rowIndex });
                for (int i = 0; i <= count - 1; i++)
                {
                    // Names arrive in XML-encoded form and are decoded; Due_x0020_Date becomes Due
                    // Date.
                    string fieldName = XmlConvert.DecodeName(fields[i]);

                    // An empty name leaves its cell out but keeps the other fields' column
                    // letters, so fields Title, an empty one and Owner fill A3 and C3.
                    if (fieldName != "")
                    {
                        AppendTextCell(column[i] + rowIndex.ToString(), fieldName, _writer, 1);
                    }
                }
                _writer.WriteEndElement();
                // The increment follows WriteEndElement so the first data row goes straight under
                // the header: header at 3, data from 4.
                rowIndex++;
            }
            catch(Exception e1)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "WriteColumnsInSheet", e1.Message);
            }
            // Returns the writer used, so a caller can keep it for later rows.
            return _writer;
        }

        /// <summary>
        /// Writes one row per entry of data into the sheet registered for ListId, in the
        /// dictionary's enumeration order; the double keys themselves are not written. Row numbers
        /// come from the shared rowIndex field, so rows for several lists advance one counter.
        /// Cells are filled by position in fields, so fields must follow the order of the header
        /// that WriteColumnsInSheet wrote.
        /// </summary>
        internal void WriteRowsInSheet(List<string> fields, Dictionary<double, Dictionary<string, string>> data, Guid ListId)
        {
            try
            {
                OpenXmlWriter writer = null;
                // With no writers registered, the lookup is skipped and nothing is written. With
                // some registered but none for ListId, the indexer throws KeyNotFoundException,
                // which the outer catch logs, and all of data is skipped.
                if (_openxmlWriterCollection.Count>0)
                {
                     writer = _openxmlWriterCollection[ListId];
                }

                    if (writer != null)
                    {
                        int count = fields.Count;

                        long lng = 0;
                        double dbl = 0;

                        string[] column = new string[count];
                        for (int i = 0; i < count; i++)
                        {
                            column[i] = GetExcelColumnName(i);
                        }

                        foreach (KeyValuePair<double, Dictionary<string, string>> kv in data)
                        {
                            // The lock spans one row: opening the Row, its cells and the rowIndex
                            // increment. Concurrent callers therefore cannot interleave cells or
                            // take the same row number.
                            lock (_syncObject)
                            {
                                try
                                {
                                    // An entry whose dictionary is null writes nothing and does
                                    // not advance rowIndex.
                                    if (kv.Value != null)
                                    {
                                        writer.WriteStartElement(new Row() { RowIndex = rowIndex });

                                        Dictionary<string, string> dicSpecificRow = kv.Value;
                                        for (int j = 0; j <= count - 1; j++)
                                        {
                                            try
                                            {
                                                string strField = fields[j];

                                                // A field missing from this row's dictionary throws
                                                // here. The inner catch logs it and leaves out only
                                                // that cell; the rest of the row is still written.
                                                string strFieldValue = dicSpecificRow[strField];
                                                strFieldValue = XmlConvert.DecodeName(strFieldValue);

                                                // Whole numbers are tried first, then
                                                // invariant-culture decimals that may carry group
                                                // separators. For example, 007 becomes the number 7,
                                                // 1,234.5 becomes 1234.5, and 12 May stays text.
                                                // Numbers are written as invariant text, as number
                                                // cells need.
                                                if ((long.TryParse(strFieldValue, out lng)))
                                                {
                                                    strFieldValue = lng.ToString();

                                                    AppendNumericCell(column[j] + rowIndex.ToString(), strFieldValue, writer, 0);

                                                }
                                                else if ((double.TryParse(strFieldValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dbl)))
                                                {
                                                    strFieldValue = dbl.ToString(CultureInfo.InvariantCulture);

                                                    AppendNumericCell(column[j] + rowIndex.ToString(), strFieldValue, writer, 0);

                                                }
                                                else
                                                {
                                                    AppendTextCell(column[j] + rowIndex.ToString(), strFieldValue, writer, 0);
                                                }

                                            }
                                            catch (Exception e1)
                                            {
                                                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "WriteRowsInSheet", "Error while processing ", e1.Message);
                                            }
                                        }
                                        // rowIndex advances before the Row is ended. Both happen
                                        // inside the lock, so this order does not change the
                                        // numbering.
                                        rowIndex++;
                                        writer.WriteEndElement();
                                    }
                                }
                                catch (Exception e1)
                                {
                                    LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "WriteRowsInSheet", "Unable to write the specific row to the file ", e1.Message);
                                }
                            }
                        }
                    }
                
            }
            catch (Exception e1)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "WriteRowsInSheet", e1.Message);
            }
        }

        /// <summary>
        /// Writes through a given writer, starting at a given row. rowIndex is a value parameter,
        /// so the rows are numbered from it, but neither the caller's counter nor the field changes
        /// afterwards. The caller must advance its own counter by the number of entries whose
        /// dictionary is not null. _writer here also hides the field of that name.
        /// </summary>
        internal void WriteRowsInSheet(List<string> fields, Dictionary<double, Dictionary<string, string>> data, OpenXmlWriter _writer, uint rowIndex, string worksheetName)
        {
            try
            {
                // The lock covers the whole batch, so two batches through this overload never
                // interleave.
                lock (_syncObject)
                {
                    int count = fields.Count;

                    long lng = 0;
                    double dbl = 0;

                    string[] column = new string[count];
                    for (int i = 0; i < count; i++)
                    {
                        column[i] = GetExcelColumnName(i);
                    }

                    foreach (KeyValuePair<double, Dictionary<string, string>> kv in data)
                    {
                        try
                        {
                            if (kv.Value != null)
                            {
                                _writer.WriteStartElement(new Row() { RowIndex = rowIndex });

                                Dictionary<string, string> dicSpecificRow = kv.Value;
                                for (int j = 0; j <= count - 1; j++)
                                {
                                    try
                                    {
                                        string strField = fields[j];

                                        string strFieldValue = dicSpecificRow[strField];
                                        strFieldValue = XmlConvert.DecodeName(strFieldValue);

                                        // Same conversion as the first overload: a whole number
                                        // first, then an invariant decimal, otherwise text.
                                        if ((long.TryParse(strFieldValue, out lng)))
                                        {
                                            strFieldValue = lng.ToString();

                                            AppendNumericCell(column[j] + rowIndex.ToString(), strFieldValue, _writer, 0);

                                        }
                                        else if ((double.TryParse(strFieldValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dbl)))
                                        {
                                            strFieldValue = dbl.ToString(CultureInfo.InvariantCulture);

                                            AppendNumericCell(column[j] + rowIndex.ToString(), strFieldValue, _writer, 0);

                                        }
                                        else
                                        {
                                            AppendTextCell(column[j] + rowIndex.ToString(), strFieldValue, _writer, 0);
                                        }

                                    }
                                    catch (Exception e1)
                                    {
                                        LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "WriteRowsInSheet", "Error while processing ", e1.Message);
                                    }
                                }
                                rowIndex++;
                                _writer.WriteEndElement();
                            }
                        }
                        catch (Exception e1)
                        {
                            LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "WriteRowsInSheet", "Unable to write the specific row to the file ", e1.Message, e1.StackTrace);
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "WriteRowsInSheet", e1.Message);
            }
        }

        /// <summary>
        /// Creates the Style Sheet
        /// </summary>
        public Stylesheet CreateStylesheet()
        {
            // Builds the styles part's content. A cell's StyleIndex picks a CellFormat by its
            // position among those appended, and each format names a font, fill and border by
            // their own positions. For example, StyleIndex 1 is cellFormat2, which uses font1
            // (bold), fill2 (the header fill) and border1 (thin on four sides). The lists must
            // therefore keep their append order.
            Stylesheet stylesheet = new Stylesheet() { MCAttributes = new MarkupCompatibilityAttributes() { Ignorable = "x14ac" } };
            // The prefixes are declared so that the Ignorable value x14ac resolves to a namespace.
            stylesheet.AddNamespaceDeclaration("mc", "http://schemas.openxmlformats.org/markup-compatibility/2006");
            stylesheet.AddNamespaceDeclaration("x14ac", "http://schemas.microsoft.com/office/spreadsheetml/2009/9/ac");

            Fonts fonts = new Fonts() { Count = (UInt32Value)5U, KnownFonts = true };

            Font font = new Font();
            FontSize fontSize = new FontSize() { Val = 11 };
            Color color = new Color() { Theme = (UInt32Value)1U };
            FontName fontName = new FontName() { Val = "Calibri" };
            FontFamilyNumbering fontFamilyNumbering = new FontFamilyNumbering() { Val = 2 };

            FontScheme fontScheme = new FontScheme() { Val = FontSchemeValues.Minor };

            Font font1 = new Font(new Bold(), new Color() { Theme = (UInt32Value)1U }, new FontName() { Val = "Calibri" }, new FontFamilyNumbering() { Val = 2 });
            Font font2 = new Font(new Bold(), new Underline(), new Color() { Rgb = "FF0000" }, new FontName() { Val = "Calibri" }, new FontFamilyNumbering() { Val = 2 });
            Font font3 = new Font(new Bold(), new Color() { Rgb = "FFFFFF" }, new FontName() { Val = "Calibri" }, new FontFamilyNumbering() { Val = 2 });
            Font font4 = new Font(new Bold(), new Color() { Rgb = "FFFFFF" }, new FontName() { Val = "Calibri" }, new FontFamilyNumbering() { Val = 2 }, new FontSize() { Val = 16 });
            Font font5 = new Font(new FontName() { Val = "Calibri" }, new FontFamilyNumbering() { Val = 2 }, new FontSize() { Val = 20 });
            Font font6 = new Font(new FontName() { Val = "Calibri" }, new FontFamilyNumbering() { Val = 2 }, new FontSize() { Val = 15 });
            Font font7 = new Font(new Bold(), new Color() { Rgb = "808000" }, new FontName() { Val = "Calibri" }, new FontFamilyNumbering() { Val = 2 });
            Font font8 = new Font(new Bold(), new Color() { Rgb = "FFFF00" }, new FontName() { Val = "Calibri" }, new FontFamilyNumbering() { Val = 2 });
            Font font9 = new Font(new Bold(), new Color() { Rgb = "0D8613" }, new FontName() { Val = "Calibri" }, new FontFamilyNumbering() { Val = 2 });

            // Font positions follow this append order: font at 0, then font1 to font9 at 1 to 9.
            // font gets its children after it is appended, which works because the list holds that
            // same object.
            fonts.Append(font);
            font.Append(fontSize);
            font.Append(color);
            font.Append(fontName);
            font.Append(fontFamilyNumbering);
            font.Append(fontScheme);

            fonts.Append(font1);
            fonts.Append(font2);
            fonts.Append(font3);
            fonts.Append(font4);
            fonts.Append(font5);
            fonts.Append(font6);
            fonts.Append(font7);
            fonts.Append(font8);
            fonts.Append(font9);

            // <Fills>
            Fills fills = new Fills() { Count = (UInt32Value)5U };

            // FILL - Default
            Fill fill = new Fill();
            PatternFill patternFill = new PatternFill() { PatternType = PatternValues.None };    // 'None' PatternType = 0
            // Fills 0 and 1 are the None and Gray125 pattern fills that spreadsheet applications
            // expect first in every styles part; custom fills start at position 2.
            fill.Append(patternFill);

            // FILL - Default
            Fill fill1 = new Fill();
            PatternFill patternFill1 = new PatternFill() { PatternType = PatternValues.Gray125 }; // 'Gray125 PatternType = 17
            fill1.Append(patternFill1);

            // FILL - Header  
            Fill fill2 = new Fill();
            PatternFill patternFill2 = new PatternFill() { PatternType = PatternValues.Solid };

            // Set the Background color based on the Color selected in configuration.
            ForegroundColor foregroundColor1 = new ForegroundColor() { Rgb = "D8D8D8" };
            // headerColor picks the header fill from a fixed table keyed by the strings 0 to 36.
            // Any other non-null value takes the last else colour, and null takes the outer else
            // branch below.
            if (headerColor != null)
            {
                if (headerColor == "0")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "FF0022" };
                }
                else if (headerColor == "1")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "0000FF" };
                }
                else if (headerColor == "2")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "DDDEE0" };  
                }
                else if (headerColor == "3")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "24A761" };
                }
                else if (headerColor == "4")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "54E72B" };
                }
                else if (headerColor == "5")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "B92228" };
                }
                else if (headerColor == "6")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "EF6C10" };
                }
                else if (headerColor == "7")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "EF10E0" };
                }
                else if (headerColor == "8")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "3772F4" };
                }
                else if (headerColor == "9")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "9CCD4B" };
                }
                else if (headerColor == "10")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "A20396" };
                }
                else if (headerColor == "11")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "C86efa" };
                }
                else if (headerColor == "12")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "b4c6e7" };
                }
                else if (headerColor == "13")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "8786c0" };
                }
                else if (headerColor == "14")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "1963ad" };
                }
                else if (headerColor == "15")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "7030a0" };
                }
                else if (headerColor == "16")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "3231DF" };
                }
                else if (headerColor == "17")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "A223ff" };
                }
                else if (headerColor == "18")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "B23045" };
                }
                else if (headerColor == "19")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "023071" };
                }
                else if (headerColor == "20")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "25EFAD" };

                }
                else if (headerColor == "21")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "B35ddf" };
                }
                else if (headerColor == "22")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "105678" };
                }
                else if (headerColor == "23")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "507294" };
                }
                else if (headerColor == "24")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "DDE0F5" };
                }
                else if (headerColor == "25")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "F5ADF3" };
                }
                else if (headerColor == "26")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "EF11AB" };
                }
                else if (headerColor == "27")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "F5ADDE" };
                }
                else if (headerColor == "28")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "A281D0" };
                }
                else if (headerColor == "29")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "0F2F1A" };
                }
                else if (headerColor == "30")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "B24BF3" };
                }
                else if (headerColor == "31")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "4BF318" };
                }
                else if (headerColor == "32")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "25F122" };
                }
                else if (headerColor == "33")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "A03218" };
                }
                else if (headerColor == "34")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "F2103E" };
                }
                else if (headerColor == "35")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "0410A3" };
                }
                else if (headerColor == "36")
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "A1031B" };
                }
                else
                {
                    foregroundColor1 = new ForegroundColor() { Rgb = "B1AABE" };
                }
            }
            else
            {
                foregroundColor1 = new ForegroundColor() { Rgb = "F2103E" };
            }

            // End Coloring code
            
            BackgroundColor backgroundColor1 = new BackgroundColor() { Indexed = (UInt32Value)64U };
            patternFill2.Append(foregroundColor1);
            patternFill2.Append(backgroundColor1);
            fill2.Append(patternFill2);

            // FILL - Alternate Row
            Fill fill3 = new Fill();
            PatternFill patternFill3 = new PatternFill() { PatternType = PatternValues.Solid };

            // Set the Background color based on the Color selected in configuration.
            ForegroundColor foregroundColor2 = new ForegroundColor() { Rgb = "FFDDEB" };
            // rowColor drives fill 3 the same way through the same table; only the colour used for
            // null differs.
            if (rowColor != null)
            {
                if (rowColor == "0")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "FF0022" };
                }
                else if (rowColor == "1")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "0000FF" };
                }
                else if (rowColor == "2")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "DDDEE0" };
                }
                else if (rowColor == "3")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "24A761" };
                }
                else if (rowColor == "4")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "54E72B" };
                }
                else if (rowColor == "5")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "B92228" };
                }
                else if (rowColor == "6")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "EF6C10" };
                }
                else if (rowColor == "7")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "EF10E0" };
                }
                else if (rowColor == "8")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "3772F4" };
                }
                else if (rowColor == "9")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "9CCD4B" };
                }
                else if (rowColor == "10")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "A20396" };
                }
                else if (rowColor == "11")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "C86efa" };
                }
                else if (rowColor == "12")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "b4c6e7" };
                }
                else if (rowColor == "13")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "8786c0" };
                }
                else if (rowColor == "14")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "1963ad" };
                }
                else if (rowColor == "15")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "7030a0" };
                }
                else if (rowColor == "16")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "3231DF" };
                }
                else if (rowColor == "17")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "A223ff" };
                }
                else if (rowColor == "18")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "B23045" };
                }
                else if (rowColor == "19")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "023071" };
                }
                else if (rowColor == "20")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "25EFAD" };

                }
                else if (rowColor == "21")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "B35ddf" };
                }
                else if (rowColor == "22")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "105678" };
                }
                else if (rowColor == "23")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "507294" };
                }
                else if (rowColor == "24")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "DDE0F5" };
                }
                else if (rowColor == "25")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "F5ADF3" };
                }
                else if (rowColor == "26")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "EF11AB" };
                }
                else if (rowColor == "27")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "F5ADDE" };
                }
                else if (rowColor == "28")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "A281D0" };
                }
                else if (rowColor == "29")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "0F2F1A" };
                }
                else if (rowColor == "30")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "B24BF3" };
                }
                else if (rowColor == "31")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "4BF318" };
                }
                else if (rowColor == "32")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "25F122" };
                }
                else if (rowColor == "33")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "A03218" };
                }
                else if (rowColor == "34")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "F2103E" };
                }
                else if (rowColor == "35")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "0410A3" };
                }
                else if (rowColor == "36")
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "A1031B" };
                }
                else
                {
                    foregroundColor2 = new ForegroundColor() { Rgb = "B1AABE" };
                }
            }
            else
            {
                foregroundColor2 = new ForegroundColor() { Rgb = "25F122" };
            }

            // End Coloring code (alternate rows)


            BackgroundColor backgroundColor2 = new BackgroundColor() { Rgb = "FFFFFF" };
            patternFill3.Append(foregroundColor2);
            patternFill3.Append(backgroundColor2);
            fill3.Append(patternFill3);

            // FILL - Total Row
            Fill fill4 = new Fill();
            PatternFill patternFill4 = new PatternFill() { PatternType = PatternValues.Solid };
            ForegroundColor foregroundColor3 = new ForegroundColor() { Rgb = "FFF2CC" };
            BackgroundColor backgroundColor3 = new BackgroundColor() { Indexed = (UInt32Value)64U };
            patternFill4.Append(foregroundColor3);
            patternFill4.Append(backgroundColor3);
            fill4.Append(patternFill4);


            // Fill positions follow this order: fill at 0, fill1 at 1, fill2 (header) at 2, fill3
            // (alternate row) at 3 and fill4 at 4.
            fills.Append(fill);
            fills.Append(fill1);
            fills.Append(fill2);
            fills.Append(fill3);
            fills.Append(fill4);

            // <Borders>
            Borders borders = new Borders() { Count = (UInt32Value)1U };

            // BORDER - Default
            Border border = new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder());

            // BORDER - Search Criteria
            Border border1 = new Border(
                    new LeftBorder(new Color() { Rgb = "7EA0CC" }) { Style = BorderStyleValues.Thin },
                    new RightBorder(new Color() { Rgb = "7EA0CC" }) { Style = BorderStyleValues.Thin },
                    new TopBorder(new Color() { Rgb = "7EA0CC" }) { Style = BorderStyleValues.Thin },
                    new BottomBorder(new Color() { Rgb = "7EA0CC" }) { Style = BorderStyleValues.Thin },
                    new DiagonalBorder());

            // BORDER - Header Attribute
            Border border2 = new Border(
                    new LeftBorder(new Color() { Rgb = "9BC2E6" }) { Style = BorderStyleValues.Dashed },
                    new RightBorder(new Color() { Rgb = "9BC2E6" }),
                    new TopBorder(new Color() { Rgb = "9BC2E6" }) { Style = BorderStyleValues.Thin },
                    new BottomBorder(new Color() { Rgb = "BDD7EE" }) { Style = BorderStyleValues.Thin },
                    new DiagonalBorder());

            // BORDER - Header Attribute Right End
            Border border3 = new Border(
                    new LeftBorder(new Color() { Rgb = "9BC2E6" }) { Style = BorderStyleValues.Dashed },
                    new RightBorder(new Color() { Rgb = "9BC2E6" }) { Style = BorderStyleValues.Thin },
                    new TopBorder(new Color() { Rgb = "9BC2E6" }) { Style = BorderStyleValues.Thin },
                    new BottomBorder(new Color() { Rgb = "BDD7EE" }) { Style = BorderStyleValues.Thin },
                    new DiagonalBorder());

            // BORDER - Rows
            Border border4 = new Border(
                new LeftBorder(),
                new RightBorder(),
                new TopBorder(),
                new BottomBorder(new Color() { Rgb = "DDEBF7" }) { Style = BorderStyleValues.Thin },
                new DiagonalBorder());

            // BORDER - Right End Rows
            Border border5 = new Border(
                new LeftBorder(),
                new RightBorder(new Color() { Rgb = "9BC2E6" }) { Style = BorderStyleValues.Dashed },
                new TopBorder(),
                new BottomBorder(new Color() { Rgb = "DDEBF7" }) { Style = BorderStyleValues.Thin },
                new DiagonalBorder());

            // BORDER - Total Rows
            Border border6 = new Border(
                new LeftBorder(new Color() { Rgb = "BDD7EE" }) { Style = BorderStyleValues.Dashed },
                new RightBorder(new Color() { Rgb = "551166" }) { Style = BorderStyleValues.Dashed },
                new TopBorder(new Color() { Rgb = "BDD7EE" }) { Style = BorderStyleValues.Thin },
                new BottomBorder(new Color() { Rgb = "9BC2E6" }) { Style = BorderStyleValues.Thin },
                new DiagonalBorder());

            // BORDER - Right End Total Rows
            Border border7 = new Border(
                new LeftBorder(new Color() { Rgb = "BDD7EE" }) { Style = BorderStyleValues.Dashed },
                new RightBorder(new Color() { Rgb = "9BC2E6" }) { Style = BorderStyleValues.Thin },
                new TopBorder(new Color() { Rgb = "BDD7EE" }) { Style = BorderStyleValues.Thin },
                new BottomBorder(new Color() { Rgb = "9BC2E6" }) { Style = BorderStyleValues.Thin },
                new DiagonalBorder());


            // Border positions 0 to 7 follow this append order; border1, thin on all sides, is the
            // one StyleIndex 1 uses.
            borders.Append(border);
            borders.Append(border1);
            borders.Append(border2);
            borders.Append(border3);
            borders.Append(border4);
            borders.Append(border5);
            borders.Append(border6);
            borders.Append(border7);

            // <CellStyleFormats>
            CellStyleFormats cellStyleFormats = new CellStyleFormats() { Count = (UInt32Value)1U };
            CellFormat cellformat = new CellFormat() { NumberFormatId = (UInt32Value)0U, FontId = (UInt32Value)0U, FillId = (UInt32Value)0U, BorderId = (UInt32Value)0U };

            // The single base style format, which every CellFormat refers to through FormatId 0
            // and which the Normal cell style also points at.
            cellStyleFormats.Append(cellformat);

            // <CellFormats>
            CellFormats cellFormats = new CellFormats() { Count = (UInt32Value)4U };
            // cellFormat1 sits at position 0, the format of every data cell written with
            // StyleIndex 0.
            CellFormat cellFormat1 = new CellFormat() { NumberFormatId = (UInt32Value)0U, FontId = (UInt32Value)0U, FillId = (UInt32Value)0U, BorderId = (UInt32Value)0U, FormatId = (UInt32Value)0U };
            CellFormat cellFormat2 = new CellFormat() { NumberFormatId = (UInt32Value)0U, FontId = (UInt32Value)1U, FillId = (UInt32Value)2U, BorderId = (UInt32Value)1U, FormatId = (UInt32Value)0U, ApplyFill = true, ApplyBorder = true };
            CellFormat cellFormat3 = new CellFormat() { NumberFormatId = (UInt32Value)0U, FontId = (UInt32Value)0U, FillId = (UInt32Value)3U, BorderId = (UInt32Value)0U, FormatId = (UInt32Value)0U, ApplyFill = true };
            CellFormat cellFormat4 = new CellFormat() { NumberFormatId = (UInt32Value)0U, FontId = (UInt32Value)2U, BorderId = (UInt32Value)0U, FormatId = (UInt32Value)0U, ApplyFill = true };
            CellFormat cellFormat5 = new CellFormat() { NumberFormatId = (UInt32Value)0U, FontId = (UInt32Value)3U, BorderId = (UInt32Value)0U, FormatId = (UInt32Value)0U, ApplyFill = true };
            CellFormat cellFormat6 = new CellFormat() { NumberFormatId = (UInt32Value)0U, FontId = (UInt32Value)4U, BorderId = (UInt32Value)0U, FormatId = (UInt32Value)0U, ApplyFill = true };
            CellFormat cellFormat7 = new CellFormat() { NumberFormatId = (UInt32Value)0U, FontId = (UInt32Value)6U, BorderId = (UInt32Value)0U, FormatId = (UInt32Value)0U, ApplyFill = true };
            CellFormat cellFormat8 = new CellFormat() { NumberFormatId = (UInt32Value)0U, FontId = (UInt32Value)2U, BorderId = (UInt32Value)5U, FormatId = (UInt32Value)0U, ApplyFill = true };
            CellFormat cellFormat9 = new CellFormat() { NumberFormatId = (UInt32Value)0U, FontId = (UInt32Value)0U, FillId = (UInt32Value)3U, BorderId = (UInt32Value)2U, FormatId = (UInt32Value)0U, ApplyFill = true };
            CellFormat cellFormat10 = new CellFormat() { NumberFormatId = (UInt32Value)0U, FontId = (UInt32Value)7U, FillId = (UInt32Value)0U, BorderId = (UInt32Value)0U, FormatId = (UInt32Value)0U, ApplyFill = true };
            CellFormat cellFormat11 = new CellFormat() { NumberFormatId = (UInt32Value)0U, FontId = (UInt32Value)0U, BorderId = (UInt32Value)5U, FormatId = (UInt32Value)0U, ApplyFill = true };
            CellFormat cellFormat12 = new CellFormat() { NumberFormatId = (UInt32Value)0U, FontId = (UInt32Value)0U, FillId = (UInt32Value)3U, BorderId = (UInt32Value)4U, FormatId = (UInt32Value)0U, ApplyFill = true };
            CellFormat cellFormat13 = new CellFormat() { NumberFormatId = (UInt32Value)0U, FontId = (UInt32Value)2U, BorderId = (UInt32Value)3U, FormatId = (UInt32Value)0U, ApplyFill = true };
            CellFormat cellFormat14 = new CellFormat() { NumberFormatId = (UInt32Value)0U, FontId = (UInt32Value)8U, FillId = (UInt32Value)0U, BorderId = (UInt32Value)0U, FormatId = (UInt32Value)0U, ApplyFont = true };

            // Positions 0 to 13 follow this order. The cell helpers in this class are called with
            // indexes 0, 1 and 5.
            cellFormats.Append(cellFormat1);
            cellFormats.Append(cellFormat2);
            cellFormats.Append(cellFormat3);
            cellFormats.Append(cellFormat4);
            cellFormats.Append(cellFormat5);
            cellFormats.Append(cellFormat6);
            cellFormats.Append(cellFormat7);
            cellFormats.Append(cellFormat8);
            cellFormats.Append(cellFormat9);
            cellFormats.Append(cellFormat10);
            cellFormats.Append(cellFormat11);
            cellFormats.Append(cellFormat12);
            cellFormats.Append(cellFormat13);
            cellFormats.Append(cellFormat14);

            // <CellStyles>
            CellStyles cellStyles = new CellStyles() { Count = (UInt32Value)1U };
            CellStyle cellStyle = new CellStyle() { Name = "Normal", FormatId = (UInt32Value)0U, BuiltinId = (UInt32Value)0U };
            cellStyles.Append(cellStyle);

            DifferentialFormats differentialFormats = new DifferentialFormats() { Count = (UInt32Value)0U };

            TableStyles tableStyles = new TableStyles() { Count = (UInt32Value)0U, DefaultTableStyle = "TableStyleMedium2", DefaultPivotStyle = "PivotStyleLight16" };

            StylesheetExtensionList stylesheetExtensionList = new StylesheetExtensionList();

            StylesheetExtension stylesheetExtension = new StylesheetExtension() { Uri = "{EB79DEF2-80B8-43e5-95BD-54CBDDF9020C}" };

            stylesheetExtensionList.Append(stylesheetExtension);

            // Children are appended in the order the stylesheet schema requires: fonts, fills,
            // borders, cell style formats, cell formats, cell styles, differential formats, table
            // styles, then the extension list.
            stylesheet.Append(fonts);
            stylesheet.Append(fills);
            stylesheet.Append(borders);
            stylesheet.Append(cellStyleFormats);
            stylesheet.Append(cellFormats);
            stylesheet.Append(cellStyles);
            stylesheet.Append(differentialFormats);
            stylesheet.Append(tableStyles);
            stylesheet.Append(stylesheetExtensionList);

            return stylesheet;
        }

        /// <summary>
        /// Maps a 0-based column index to its letters. 0 gives A and 25 gives Z. From 26 on, two
        /// letters are built from the quotient and remainder by 26: 26 gives AA, 27 gives AB, 52
        /// gives BA and 701 gives ZZ.
        /// </summary>
        internal string GetExcelColumnName(int columnIndex)
        {
            string columnName = "";
            try
            {

                if (columnIndex < 26)
                {
                    return ((char)('A' + columnIndex)).ToString();
                }

                // columnIndex / 26 is at least 1 here, so subtracting 1 makes the first letter
                // start at A.
                char firstChar = (char)('A' + (columnIndex / 26) - 1);
                char secondChar = (char)('A' + (columnIndex % 26));

                columnName = String.Format("{0}{1}", firstChar, secondChar);

            }
            catch (Exception e1)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "GetExcelColumnName", e1.Message);
            }

            return columnName;
        }

        /// <summary>
        /// Writes one cell typed as a string, with the value held in the cell itself rather than in
        /// a shared string table, so no shared strings part is needed. A failure is logged and
        /// swallowed, so that cell is left out while the row continues.
        /// </summary>
        internal static void AppendTextCell(string cellReference, string cellStringValue, OpenXmlWriter writer, int StyleIndex)
        {
            try
            {
                writer.WriteElement(new Cell()
                {
                    CellValue = new CellValue(cellStringValue),
                    CellReference = cellReference,
                    DataType = CellValues.String,
                    StyleIndex = (uint)StyleIndex
                });
            }
            catch (Exception e1)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "WritingTextCellwithOpenXmlWriter", cellStringValue , e1.Message);
            }
        }

        /// <summary>
        /// Writes a cell typed as a number. Callers pass invariant-culture text such as 1234.5
        /// because the cell stores that text as its value.
        /// </summary>
        internal static void AppendNumericCell(string cellReference, string cellStringValue, OpenXmlWriter writer, int StyleIndex)
        {
            try
            {
                writer.WriteElement(new Cell()
                {
                    CellValue = new CellValue(cellStringValue),
                    CellReference = cellReference,
                    DataType = CellValues.Number,
                    StyleIndex = (uint)StyleIndex
                });
            }
            catch (Exception e1)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "WritingNumericCellwithOpenXmlWriter",  e1.Message);
            }
        }

        /// <summary>
        /// Works like the other cell helpers but types the cell as a date, so the value text has to
        /// be in the form that type expects.
        /// </summary>
        private static void AppendDateTimeCell(string cellReference, string cellStringValue, OpenXmlWriter writer, int StyleIndex)
        {
            try
            {
                writer.WriteElement(new Cell()
                {
                    CellValue = new CellValue(cellStringValue),
                    CellReference = cellReference,
                    DataType = CellValues.Date,
                    StyleIndex = (uint)StyleIndex
                });
            }
            catch (Exception e1)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "WritingDateCellwithOpenXmlWriter", e1.Message);
            }
        }

        /// <summary>
        /// Types the cell as boolean, so the value text is expected to be 1 or 0.
        /// </summary>
        private static void AppendBooleanCell(string cellReference, string cellStringValue, OpenXmlWriter writer, int StyleIndex)
        {
            try
            {
                writer.WriteElement(new Cell()
                {
                    CellValue = new CellValue(cellStringValue),
                    CellReference = cellReference,
                    DataType = CellValues.Boolean,
                    StyleIndex = (uint)StyleIndex
                });
            }
            catch (Exception e1)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), "WritingBooleanCellwithOpenXmlWriter", e1.Message);
            }
        }

        /// <summary>
        /// Ends and closes the incremental writer, saves the workbook, and closes the package, in
        /// that order. The writer streams into a part of the package, so it must be closed before
        /// the package is. If CreateDocument never ran, every step is skipped.
        /// </summary>
        public void Dispose()
        {
            if (_writer != null)
            {
                // This ends the SheetData element left open by the sheet builders.
                _writer.WriteEndElement(); //Sheet Data
                _writer.Close();
                _writer.Dispose();
               
            }
            if (_workBookPart != null)
            {
                if (_workBookPart.Workbook!=null)
                {
                    // Saving writes the Sheets list built in the workbook DOM; the streamed sheet
                    // parts are already complete.
                    _workBookPart.Workbook.Save();
                }
            }
            if (_newDocument != null)
            {
              
                _newDocument.Close();
            }
        }
    }
}
