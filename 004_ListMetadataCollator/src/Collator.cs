/*
 * Exports the metadata of one SharePoint list to a spreadsheet and also supplies a CSV row writer.
 * StartExport first awaits ExportColumnsAsync, which fetches the list schema through owssvr.dll,
 * mounts an SPListCache and fills _listColumns. Those columns, together with _listCache and
 * _allListsCache, feed the settings and an EnumerateFileInfo that are handed to ListExport with an
 * XlsxMetadataExtractor. After ListExport.ExportMetadata, the code awaits its Completion and then
 * closes the writers. CsvFileWriter writes a header of decoded display names, then one line per
 * item whose cells are looked up by internal field name; numeric values are written as numeric
 * cells.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.XPath;
using Common;
using ListMetadataCollator.Model;
using DocumentFormat.OpenXml;
using Pelvera.SharePoint.Core;
using Pelvera.BrivoLix.Core.SharePoint;
using Pelvera.Windows;
using Pelvera.Windows.Logging;

namespace ListMetadataCollator
{
    /// <summary>
    /// Instance fields hold the state of the current export; each ExportColumnsAsync call clears
    /// _listColumns and replaces _listCache and _allListsCache.
    /// </summary>
    public class Collator
    {
        /// <summary>
        /// Starts as its own source, but StartExport replaces it with the caller's source before
        /// ListExport receives it.
        /// </summary>
        internal CancellationTokenSource _cts = new CancellationTokenSource();

        private IJobRunnerUpdate _runnerUpdate;

        private string _taskName;

        internal string _listId = string.Empty;

        internal string _listTitle = string.Empty;

        /// <summary>
        /// Internal names of fields kept even when the schema marks them hidden; every other hidden
        /// field is left out of _listColumns.
        /// </summary>
        private List<string> SystemFieldsList = new List<string>
        {
            "DocIcon", "LinkTitleNoMenu", "LinkTitle",
            "IconOverlay", "SMTotalFileStreamSize",
            "ContentVersion", "SMTotalSize", "ParentUniqueId",
            "FolderChildCount", "ItemChildCount"
        };

        /// <summary>
        /// One entry per exported column, in the order the list returns its fields; this order
        /// becomes the column order after the leading FileDirRef.
        /// </summary>
        internal ObservableCollection<SPConnectionModel> _listColumns = new ObservableCollection<SPConnectionModel>();
        /// <summary>
        /// Rebuilt on every schema read, so it holds only the current list, keyed by its ID.
        /// </summary>
        internal ConcurrentDictionary<Guid, SPListCache> _allListsCache;
        internal SPListCache _listCache;

        /// <summary>
        /// Runs one export end to end. authentication and versionOption are cast to their enums
        /// with no range check. Any exception is logged and not rethrown, so the returned task
        /// completes normally even when the export fails, and the exit line is logged either way.
        /// </summary>
        public async Task StartExport(string targetLocation, SPOnlineClaimsContext context, CancellationTokenSource cts,
            string listURL, string userName, string profileName, int authentication, IJobRunnerUpdate runnerUpdate,
            string taskName, bool isSearch, List<string> itemIds, int versionOption)
        {
            try
            {
                var readyToExport = PrepareExport();
                // PrepareExport returns true, so this branch is always taken.
                if (readyToExport)
                {
                    // Write Event log data for SPFileCrawler
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, LoggingConstants.GeneralMessage,
                        LoggingConstants.GeneralMessage, "SPFileCrawler started");
                    _runnerUpdate = runnerUpdate;
                    _taskName = taskName;
                    // This must run before the settings are built, because it fills _listCache,
                    // _allListsCache and _listColumns, which everything below reads.
                    await ExportColumnsAsync(context, listURL);
                    var settings = new ListMetadataCollatorSettings();
                    // The caller's source is adopted only after the schema read; that read was
                    // given default(CancellationToken), so it cannot be cancelled.
                    _cts = cts;
                    settings.ListURL = listURL;
                    settings.Authentication = (SPAuthenticationMode) authentication;
                    settings.UserName = userName;
                    settings.SiteName = context.Web.Title;
                    settings.profileManager.ProfileName = profileName;
                    // Reads _listCache, which ExportColumnsAsync set; if the schema had no list
                    // ID, that method showed a message box and did not assign a new cache.
                    settings.listdetails.listid = _listCache.ID.ToString();
                    settings.listdetails.listname = _listCache.Title;
                    // Both lists come from the same filter over _listColumns, so SelectedColumns
                    // and SelectedColumnTypes line up index by index; ExportColumnsAsync marks
                    // every column as selected.
                    settings.MetadataFile.SelectedColumns = _listColumns.Where(i => i.IsSelected == true)
                        .Select(j => j.FieldDisplayName).ToList();
                    settings.MetadataFile.SelectedColumnTypes = _listColumns.Where(i => i.IsSelected == true)
                        .Select(j => j.ColumnType).ToList();
                    settings.ExportFile.OpenExcel = true;
                    settings.ExportFile.MetadatafilePath = targetLocation;
                    settings.MetadataFile.FilePath = targetLocation;
                    settings.MetadataFile.FileType = FileTypeOption.XLSX;
                    // The list ID, with any braces removed, becomes the sheet name.
                    settings.MetadataFile.SheetName =
                        _listCache.ID.ToString().Replace("{", "").Replace("}", "");
                    settings.FolderOptions.TraversalOption = FolderTraversalOption.AllFilesAndFolders;
                    settings.ExportFile.ExportAbsolute = true;

                    settings.VersionOption.VersionOption = (VersionType) versionOption;


                    // The file name is "<web title>_<web id>"; for a web titled Team, it becomes
                    // "Team_" followed by the web's ID without braces.
                    settings.MetadataFile.FileName = string.Format("{0}_{1}", context.Web.Title,
                        context.Web.ID.ToString().Replace("{", "").Replace("}", ""));
                    // TraversalOption was set to AllFilesAndFolders above, so the else branch runs
                    // and CreateTopLevelFolder is false.
                    if (settings.FolderOptions.TraversalOption == FolderTraversalOption.AllFoldersButNoFiles)
                    {
                        settings.FolderOptions.CreateTopLevelFolder = true;
                    }
                    else
                    {
                        settings.FolderOptions.CreateTopLevelFolder = false;
                    }

                    var baseMetadataPath = settings.ExportFile.MetadatafilePath;
                    // Builds the ListData.svc address for this list, "<web
                    // url>/_vti_bin/ListData.svc/<list id>".
                    var url = context.Web.Url + String.Format("/_vti_bin/ListData.svc/{0}", _listCache.ID.ToString());

                    // The timestamp separates output folders from repeated runs. For example, a
                    // run writes under "<target>\<yyyyMMdd--HH-mm-ss>\<list title>".
                    var timestamp = DateTime.Now.ToString("yyyyMMdd--HH-mm-ss");
                    var originalMetadataPath = Path.Combine(baseMetadataPath, timestamp, _listCache.Title);
                    var info = new EnumerateFileInfo
                    {
                        URL = url,
                        SiteURL = context.Web.Url,
                        ListName = _listCache.Title,
                        Splititemid = "",
                        ListID = _listCache.ID.ToString(),
                        WebId = context.Web.ID.ToString(),
                        path = originalMetadataPath,
                        originalMetadataPath = originalMetadataPath
                    };
                    // ServerRelativeUrl is awaited because the cache exposes it as a task.
                    info.ListServerRelativeUrl = await _listCache.ServerRelativeUrl;
                    // Internal names select the values in each item; the display names beside them
                    // become the header row.
                    info.fields = _listColumns.Where(i => i.IsSelected == true).Select(j => j.FieldInternalName).ToList();
                    info.DisplayFields = _listColumns.Where(i => i.IsSelected == true).Select(j => j.FieldDisplayName).ToList();
                    info.ListItemIds = itemIds;
                    info.IsSearch = isSearch;
                    // FileDirRef is prepended to both the display list and the internal-name list
                    // in the same step, so they stay aligned and the folder path is always the
                    // first column. It is added even though it never appears in _listColumns.
                    info.DisplayFields = new List<string> {"FileDirRef"}.Concat(info.DisplayFields).ToList();
                    info.fields = new List<string> {"FileDirRef"}.Concat(info.fields).ToList();
                    LogService.ActiveLogWriter.WriteLine(Guid.Empty, LoggingConstants.GeneralMessage,
                        LoggingConstants.GeneralMessage, "Calling ExportLibrary");
                    XlsxMetadataExtractor xlsxMetadataExtractor = new XlsxMetadataExtractor();

                    using (var listExport = new ListExport(settings, xlsxMetadataExtractor, _listCache,
                        _allListsCache, _cts, _runnerUpdate, _taskName))
                    {
                        // The item counter is reset before this export's items are counted.
                        listExport.ItemCount = 0;
                        await listExport.ExportMetadata(info);
                        // Closing must follow ExportMetadata, because
                        // CompleteSharePointExportForLibrary waits for the export pipeline before
                        // it shuts the file writers.
                        await CompleteSharePointExportForLibrary(listExport, info);
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, LoggingConstants.GeneralMessage,
                    LoggingConstants.GeneralMessage, ex.Message);
            }

            LogService.ActiveLogWriter.WriteLine(Guid.Empty, LoggingConstants.GeneralMessage,
                LoggingConstants.GeneralMessage, "SPFileCrawler exited");
        }

        public bool PrepareExport()
        {
            return true;
        }

        /// <summary>
        /// Waits for ListExport's Completion task, then closes the xlsx file writer if one was
        /// created and the extractor's document, in that order, so no stage of the export is still
        /// writing when the files close.
        /// </summary>
        private async Task CompleteSharePointExportForLibrary(ListExport listExport, EnumerateFileInfo info)
        {
            // ConfigureAwait(false) lets the rest run on any thread; nothing after it touches UI
            // state.
            await listExport.Completion().ConfigureAwait(false);

            if (listExport._xlsxFileWriter != null)
            {
                listExport._xlsxFileWriter.CloseWriter();
            }

            listExport._xlsxMetadataExtractor.CloseDocument();
        }

        /// <summary>
        /// Reads the list schema and refills _listColumns with every visible field, plus the listed
        /// system fields. Each field is pre-selected and has its mapped column type. Errors are
        /// logged and rethrown, so the export stops on their cause.
        /// </summary>
        private async Task ExportColumnsAsync(SPOnlineClaimsContext context, string listUrl)
        {
            try
            {
                _listColumns.Clear();
                // listUrl must be absolute, or the Uri constructor throws and the catch below logs
                // and rethrows. Only the path is kept, and it stays escaped; for example,
                // /sites/a/Docs/Forms/AllItems.aspx.
                Uri myUri = new Uri(listUrl);
                listUrl = myUri.AbsolutePath;
                // The ExportList command returns the list schema as XML; it is fetched with retry
                // and with no cancellation token.
                var lists = await context.GetDocumentAsyncWithRetry(
                    string.Format("{0}/_vti_bin/owssvr.dll?Cmd=ExportList&List={1}", context.Web.Url, listUrl),
                    default(CancellationToken));

                if (lists != null)
                {
                    XPathNavigator ListNode = lists.CreateNavigator().SelectSingleNode("*/List",
                        SPOnlineClaimsContext.DefaultNamespaces);
                    // A schema without an ID cannot be mounted, so the user is shown the
                    // Invalid_URL message, _listColumns stays empty and no exception is raised.
                    if (ListNode.SelectSingleNode("@ID",
                        SPOnlineClaimsContext.DefaultNamespaces) != null)
                    {
                        _listId = ListNode.SelectSingleNode("@ID",
                            SPOnlineClaimsContext.DefaultNamespaces).ToString();
                        if (ListNode.SelectSingleNode("@Title",
                            SPOnlineClaimsContext.DefaultNamespaces) != null)
                        {
                            _listTitle = ListNode.SelectSingleNode("@Title",
                                SPOnlineClaimsContext.DefaultNamespaces).ToString();
                        }

                        // The Guid constructor accepts the ID with or without braces and throws
                        // FormatException for any other text, which the catch logs and rethrows.
                        _listCache = new SPListCache(context, context.Web, new Guid(_listId));

                        // Mounting must finish before Title and Fields are read from the cache.
                        await _listCache.MountAsync();
                        if (string.IsNullOrEmpty(_listTitle))
                        {
                            _listTitle = _listCache.Title;
                        }

                        var fields = await _listCache.Fields;

                        foreach (var item in fields)
                        {
                            if (!item.Hidden || SystemFieldsList.Contains(item.InternalName))
                            {
                                string fieldType = "";
                                // Maps SharePoint field types to output column types: AllDayEvent
                                // becomes Boolean and DateTime becomes Date, while Computed,
                                // Invalid, MarkUp, SharePointGroup and UserGroup all become Text.
                                // Any other type passes through unchanged, so "Choice" stays
                                // "Choice".
                                switch (item.FieldType)
                                {
                                    case "AllDayEvent":
                                        fieldType = "Boolean";
                                        break;
                                    case "Computed":
                                        fieldType = "Text";

                                        break;
                                    case "DateTime":
                                        fieldType = "Date";
                                        break;
                                    case "Invalid":
                                        fieldType = "Text";

                                        break;
                                    case "MarkUp":
                                        fieldType = "Text";
                                        break;
                                    case "Number":
                                        fieldType = "Number";
                                        break;
                                    case "SharePointGroup":
                                        fieldType = "Text";
                                        break;
                                    case "UserGroup":
                                        fieldType = "Text";
                                        break;

                                    default:
                                        fieldType = item.FieldType;
                                        break;
                                }

                                _listColumns.Add(new SPConnectionModel
                                {
                                    FieldInternalName = item.InternalName,
                                    ColumnType = fieldType,
                                    IsSelected = true,
                                    FieldDisplayName = item.DisplayName
                                });
                            }
                        }

                        // A fresh dictionary is made on each call, so the lookup finds nothing and
                        // the current list is always added under its ID.
                        _allListsCache = new ConcurrentDictionary<Guid, SPListCache>();
                        if (_allListsCache.FirstOrDefault(m => m.Key == _listCache.ID).Value == null)
                        {
                            _allListsCache.TryAdd(_listCache.ID, _listCache);
                        }
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show(Translation.Invalid_URL);
                    }
                }
                else
                {
                    // A null schema document gets the same Invalid_URL message box and also
                    // returns without an exception.
                    System.Windows.Forms.MessageBox.Show(Translation.Invalid_URL);
                }
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, LoggingConstants.WriteToExcel,
                    LoggingConstants.SPConnector, ex.Message);
                // Rethrows with the original stack; StartExport catches and logs it again, and no
                // export runs.
                throw;
            }
        }
    }


    /// <summary>
    /// Quoting helpers in CSV style: each double quote inside the text is doubled. For ab"c, Quoted
    /// gives "ab""c" and DoubleQuoted gives ""ab""c"". Null text throws from Replace.
    /// </summary>
    internal static class StringExtension
    {
        public static string Quoted(this string text)
        {
            return string.Format("\"{0}\"", text.Replace(@"""", @""""""));
        }

        public static string DoubleQuoted(this string text)
        {
            return string.Format("\"\"{0}\"\"", text.Replace(@"""", @""""""));
        }
    }

    // Writes data to a CSV
    public class CsvFileWriter : IDisposable
    {
        private string _filename = string.Empty;
        internal CsvMetadataExtractor _csvMetadataExtractor;
        internal StreamWriter _writer;


        internal List<string> _fields;
        private List<string> _displayfields;

        /// <summary>
        /// Both row counters start at 3; _rowIndex grows by one for each written row.
        /// </summary>
        internal uint startIndex = 3;
        private const long rowsPerSheet = 1048576;

        private uint _rowIndex = 3;
        internal FileStream _stream;
        private string _path = string.Empty;

        /// <summary>
        /// Only stores its arguments; no file is opened until CreateDocument runs, or until a write
        /// method opens _path itself.
        /// </summary>
        internal CsvFileWriter(string FileName, CsvMetadataExtractor csvMetadataExtractor, List<string> fields,
            List<string> displayfields, string path)
        {
            _filename = FileName;
            _csvMetadataExtractor = csvMetadataExtractor;
            _fields = fields;
            _displayfields = displayfields;
            _path = path;
        }

        /// <summary>
        /// StreamWriter.Close also closes the underlying FileStream. _writer is not cleared, so a
        /// later Dispose calls Close again on a closed writer.
        /// </summary>
        internal void CloseWriter()
        {
            if (_writer != null)
            {
                _writer.Close();
                _writer.Dispose();
            }
        }

        public void Dispose()
        {
            if (_writer != null)
            {
                _writer.Close();
            }
        }

        /// <summary>
        /// Deletes any existing file so the output starts empty, then opens it for writing while
        /// letting other readers open it. A failure is only logged and leaves _writer null, so the
        /// write methods then try to open _path instead of this path.
        /// </summary>
        internal void CreateDocument(string path, List<string> fields, List<string> displayfields)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                _fields = fields;
                _displayfields = displayfields;
                _stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write,
                    FileShare.Read);
                _writer = new StreamWriter(_stream);
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, LoggingConstants.WriteToExcel,
                    LoggingConstants.WriteToExcel,
                    e.Message);
            }
        }

        // Writes the header row with the display names of the columns.
        internal StreamWriter WriteColumnsInSheet()
        {
            try
            {
                // Falls back to opening _path with FileMode.Open, which throws if the file does
                // not exist; the catch logs that, and the returned writer stays null.
                if (_writer == null || _stream == null)
                {
                    _stream = new FileStream(_path, FileMode.Open);
                    _writer = new StreamWriter(_stream);
                }

                int fieldsrowCount = _displayfields.Count;

                for (int cell = 0; cell < fieldsrowCount; cell++)
                {
                    // DecodeName turns XML-escaped names back into text; for example,
                    // My_x0020_Field becomes "My Field". Names that decode to empty get no header
                    // cell.
                    string fieldName = System.Xml.XmlConvert.DecodeName(_displayfields[cell]);
                    if (fieldName != "")
                    {
                        CsvMetadataExtractor.AppendTextCell(fieldName, _writer);
                    }
                }

                _writer.WriteLine();
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, LoggingConstants.WriteToExcel,
                    LoggingConstants.WriteToExcel, ex.Message);
            }

            return _writer;
        }

        internal void WriteRowsInSheet(Dictionary<string, Dictionary<string, string>> data)
        {
            try
            {
                if (_stream == null || _writer == null)
                {
                    _stream = new FileStream(_path, FileMode.Open);
                    _writer = new StreamWriter(_stream);
                }

                // Cells are produced by index over _fields; StartExport builds the internal-name
                // and display-name lists together so that each index matches.
                int fieldsrowCount = _fields.Count;
                long number = 0;
                double doubleNumber = 0;
                // The outer key of each entry is never written; an entry whose value is null
                // produces no line at all.
                foreach (KeyValuePair<string, Dictionary<string, string>> kv in data)
                {
                    try
                    {
                        if (kv.Value != null)
                        {
                            var rowItems = kv.Value;
                            for (int cell = 0; cell < fieldsrowCount; cell++)
                            {
                                try
                                {
                                    string key = _fields[cell];
                                    string displayValue = "";
                                    // TryGetValue sets displayValue to null when the field is
                                    // missing, so the checks below turn a missing value into an
                                    // empty text cell.
                                    rowItems.TryGetValue(key, out displayValue);
                                    if (displayValue != null)
                                    {
                                        displayValue = System.Xml.XmlConvert.DecodeName(displayValue);
                                    }

                                    if (displayValue == null)
                                    {
                                        displayValue = "";
                                    }

                                    // Whole numbers are tried before decimals: "007" is written as
                                    // numeric 7, while "3.50" fails Int64 and becomes 3.5 through
                                    // Double, parsed and printed with the current culture. Empty
                                    // text fails both and stays a text cell.
                                    if (Int64.TryParse(displayValue, out number))
                                    {
                                        displayValue = number.ToString();

                                        CsvMetadataExtractor.AppendNumericCell(displayValue, _writer);
                                    }
                                    else if (Double.TryParse(displayValue, out doubleNumber))
                                    {
                                        displayValue = doubleNumber.ToString();

                                        CsvMetadataExtractor.AppendNumericCell(displayValue, _writer);
                                    }
                                    else
                                    {
                                        CsvMetadataExtractor.AppendTextCell(displayValue, _writer);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogService.ActiveLogWriter.WriteError(Guid.NewGuid(),
                                        LoggingConstants.WriteToExcel,
                                        LoggingConstants.WriteRowsInSheet, ex.Message);
                                }
                            }

                            _rowIndex++;

                            // Ends the row only after every field has been tried.
                            _writer.WriteLine();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.ActiveLogWriter.WriteError(Guid.NewGuid(),
                            LoggingConstants.WriteRowsInSheet,
                            LoggingConstants.WriteRowsInSheet,
                            ex.Message, ex.StackTrace);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when the file cannot be opened or the field list is null; no rows are
                // written.
                LogService.ActiveLogWriter.WriteError(Guid.NewGuid(),
                    LoggingConstants.WriteRowsInSheet,
                    ex.Message);
            }
        }
    }
}
