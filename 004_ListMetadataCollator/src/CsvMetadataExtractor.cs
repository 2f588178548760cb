/*
 * Writes trimmed, double-quoted cell values to a StreamWriter and turns zero-based column indexes
 * into spreadsheet letter names, logging failures with a fresh Guid instead of throwing. The two
 * append methods share the same write path and differ only in what they log.
 */
using Pelvera.Windows.Logging;
using System;
using System.IO;
using System.Collections.Generic;
using System.Dynamic;

namespace ListMetadataCollator
{
    class CsvMetadataExtractor
    {
        private string _filename = string.Empty;
        internal uint startIndex = 3;
        private const long rowsPerSheet = 1048576;
        internal string _fileName = "";
        internal List<string> _fields;

        /// <summary>
        /// Any exception from trimming, quoting or writing is logged and the cell is skipped, so
        /// one bad value never stops the export; a null value is written as an empty cell.
        /// </summary>
        internal static void AppendTextCell(string cellStringValue, StreamWriter writer)
        {
            try
            {
                writer.Write((cellStringValue ?? "").Trim().DoubleQuoted() + Systems.az.Φ());
            }

            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), Systems.az.Ψ(), cellStringValue, ex.Message);
            }
        }

        /// <summary>
        /// Writes exactly like AppendTextCell, but on failure logs fixed strings from Systems.az
        /// instead of the offending value.
        /// </summary>
        internal static void AppendNumericCell(string cellStringValue, StreamWriter writer)
        {
            try
            {
                writer.Write((cellStringValue ?? "").Trim().DoubleQuoted() + Systems.az.Φ());
            }

            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), Systems.az.Τ(), Systems.az.Χ(), ex.Message);
            }
        }

        internal string GetExcelColumnName(int columnIndex)
        {
            string str = "";

            try
            {
                // Indexes 0 to 25 map straight to one letter, so 0 gives A and 25 gives Z.
                if (columnIndex < 26)
                    return ((char)('A' + columnIndex)).ToString();

                // From 26 up, the quotient minus one picks the first letter and the remainder the
                // second, so 27 gives A and B.
                char firstChar = (char)('A' + (columnIndex / 26) - 1);
                char secondChar = (char)('A' + (columnIndex % 26));
                str = string.Format(Systems.az.Σ(), firstChar, secondChar);
            }
            catch (Exception ex)
            {
                LogService.ActiveLogWriter.WriteLine(Guid.NewGuid(), Systems.az.Τ(), Systems.az.Υ(), ex.Message);
            }
            // Stays empty if formatting threw.
            return str;
        }
    }
}
