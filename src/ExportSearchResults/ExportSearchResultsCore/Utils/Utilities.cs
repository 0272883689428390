/*
 * Helpers the export program shares: a pass-through that records a download's progress, a
 * time-zone fallback, field-type and field-name lookups, and a CSV reader. GetDataTableFromCSVFile
 * reads the whole file with ReadCSVRecords. It takes column names from the matching section of a
 * Schema.ini in the same folder, or else from the first record, and loads the remaining records as
 * rows of string columns. Every member is static.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using DM2WebDB;

namespace DM2ExportSearch.Utils
{
    public static class Utilities
    {
        /// <summary>
        /// Creates a new dmDownload for each call and passes every argument to it unchanged; the
        /// defaults send no message, no file name and a size of 0 KB.
        /// </summary>
        public static void UpdateExportProgress(string downloadGuid, EDMDownloadStatus status, int progress,
            string message = "", string reportFilename = "", long reportSizeInKB = 0)
        {
            new dmDownload().UpdateExportProgress(downloadGuid, status, progress, message, reportFilename, reportSizeInKB);
        }

        /// <summary>
        /// The client sends an IANA time zone id, which .NET takes as it is; without one, times stay in GMT
        /// </summary>
        public static string GetDotNetTimezoneId(string clientTimezoneId)
        {
            // Null and empty both fall back to "UTC"; any other id, e.g. "America/New_York", is
            // returned as given.
            return string.IsNullOrEmpty(clientTimezoneId) ? "UTC" : clientTimezoneId;
        }

        public static ResponseFieldDataType GetResponseFieldType(string fieldName, IEnumerable<string> integerToYesNoFields)
        {
            // A null list makes every field Text; otherwise a field found in integerToYesNoFields
            // is typed Integer.
            return integerToYesNoFields != null && integerToYesNoFields.Contains(fieldName) ?
                ResponseFieldDataType.Integer : ResponseFieldDataType.Text;
        }

        /// <summary>
        /// Field of the indexed client documents that holds the values of a group field
        /// </summary>
        public static string GetIndexedClientField(string groupFieldName)
        {
            return groupFieldName;
        }

        /// <summary>
        /// Reads a CSV file into a table of text columns, as the Schema.ini beside it describes the file
        /// (ColNameHeader, column names); without the schema the first line names the columns
        /// </summary>
        public static DataTable GetDataTableFromCSVFile(string filePath, string downloadGuid, bool useSchemaFile)
        {
            // Any exception while reading or parsing, such as a missing file, is caught below and
            // returned as null, so callers must check for null.
            try
            {
                List<string[]> records = ReadCSVRecords(File.ReadAllText(filePath, Encoding.UTF8));
                List<string> columnNames = new List<string>();
                // Stays true unless this file's section says ColNameHeader=False; it decides
                // whether the first record is skipped as a header.
                bool columnNameHeader = true;
                string schemaFile = Path.Combine(Path.GetDirectoryName(filePath), "Schema.ini");
                if (useSchemaFile && File.Exists(schemaFile))
                {
                    bool inSection = false;
                    foreach (string line in File.ReadAllLines(schemaFile))
                    {
                        // A section header switches inSection on only when its bracketed name
                        // equals this CSV's file name, ignoring case, so settings for other files
                        // in the same Schema.ini are passed over; e.g. [report.csv] matches a file
                        // named Report.CSV.
                        if (line.StartsWith("["))
                        {
                            inSection = string.Equals(line.Trim('[', ']'), Path.GetFileName(filePath), StringComparison.OrdinalIgnoreCase);
                        }
                        else if (inSection && line.StartsWith("ColNameHeader="))
                        {
                            // Any value ending in False, in any case, turns the header off; every
                            // other value keeps it on.
                            columnNameHeader = !line.EndsWith("False", StringComparison.OrdinalIgnoreCase);
                        }
                        else if (inSection && line.StartsWith("Col"))
                        {
                            // This branch must come after the ColNameHeader test, because that key
                            // also starts with "Col". From a line such as Col1=FILE_NAME Text it
                            // keeps the text between '=' and the first space, here FILE_NAME.
                            columnNames.Add(line.Substring(line.IndexOf('=') + 1).Split(' ')[0]);
                        }
                    }
                }
                // Without schema column names the first record names the columns; for an empty
                // file the table has no columns and no rows.
                if (columnNames.Count == 0 && records.Count > 0)
                {
                    columnNames.AddRange(records[0]);
                }
                DataTable table = new DataTable();
                foreach (string columnName in columnNames)
                {
                    table.Columns.Add(columnName, typeof(string));
                }
                // Skips the first record when it is a header, whether the names came from it or
                // from the schema.
                foreach (string[] record in records.Skip(columnNameHeader ? 1 : 0))
                {
                    // Fields beyond the column count are dropped, so a long record never adds
                    // columns.
                    table.Rows.Add(record.Take(columnNames.Count).ToArray<object>());
                }
                return table;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Splits CSV text into records of fields in one pass. A quote opens a quoted run, a
        /// doubled quote inside it yields one literal quote, and commas and line breaks inside
        /// quotes stay in the field. For example "report, two.docx",beta followed by a newline
        /// gives one record of two fields: report, two.docx and beta.
        /// </summary>
        static List<string[]> ReadCSVRecords(string text)
        {
            List<string[]> records = new List<string[]>();
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    // Doubled quote inside quotes: append one quote and skip its partner, so
                    // "a""b" reads as a"b.
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append(c);
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        field.Append(c);
                    }
                }
                else if (c == '"')
                {
                    // A quote opens quoting even in the middle of an unquoted field; the quote
                    // itself is not kept.
                    quoted = true;
                }
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\n')
                {
                    // Removing a trailing \r from the line's last field makes CRLF endings give
                    // the same records as LF endings.
                    fields.Add(field.ToString().TrimEnd('\r'));
                    field.Clear();
                    records.Add(fields.ToArray());
                    fields.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            // Keeps a last record that has no closing newline; text ending in \n adds no empty
            // record, and empty text gives an empty list.
            if (field.Length > 0 || fields.Count > 0)
            {
                fields.Add(field.ToString());
                records.Add(fields.ToArray());
            }
            return records;
        }
    }
}
