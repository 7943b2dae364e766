/*
 * Reads every sheet of a spreadsheet file into a DataTable, letting ExcelDataReader pick the
 * format, taking the first row as column headers and dropping rows whose cells are all empty.
 * Column names are always trimmed, and string cells are trimmed too unless textTrim is false.
 * Tables are returned keyed by sheet name, looked up without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using ExcelDataReader;

namespace Dalravik.Utils
{
    public class XlsUtils
    {
        public static Dictionary<string, DataTable> ReadXls(string filePath,bool textTrim=true)
        {
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using (var s = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var excelReader = ExcelReaderFactory.CreateReader(s))
                {
                    var data = excelReader.AsDataSet(new ExcelDataSetConfiguration
                        {
                            ConfigureDataTable = _ => new ExcelDataTableConfiguration {
                                UseHeaderRow = true,
                                // use a function to indicate whether the current row should be used
                                // when generating the DataTable
                                FilterRow = rowReader => {
                                    for (int i = 0; i < rowReader.FieldCount; i++) {
                                        // A row is kept as soon as one cell is non-null; a row of
                                        // nulls only is skipped.
                                        if (rowReader.GetValue(i) != null) return true;
                                    }
                                    return false;
                                }
                            }
                        });
                    // Case-insensitive keys, so "Sheet1" and "SHEET1" find the same table.
                    var map = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);
                    foreach (DataTable t in data.Tables)
                    {
                        foreach (DataColumn n in t.Columns)
                        {
                            // A header " Name " becomes "Name"; if two headers trim to the same
                            // text, DataTable rejects the rename with a DuplicateNameException.
                            n.ColumnName = n.ColumnName.Trim();
                        }
                        if (textTrim)
                        {
                            foreach (DataRow row in t.Rows)
                            {
                                foreach (DataColumn c in t.Columns)
                                {
                                    // Only string cells are trimmed; numbers, dates and other
                                    // values are left as read.
                                    if (row[c] is string text) row[c] = text.Trim();
                                }
                            }
                        }
                        map[t.TableName] = t;
                    }
                    return map;
                }
            }
        }
    }
}
