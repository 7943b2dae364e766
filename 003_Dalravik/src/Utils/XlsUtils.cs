/*
 * Reads every sheet of an Excel workbook into DataTables keyed by sheet name. The first row
 * supplies the column names and rows whose cells are all null are dropped. Column names are always
 * trimmed, and string cells are trimmed too unless textTrim is false.
 */
using ExcelDataReader;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace Dalravik.Utils {
    /// <summary>
    /// Excel 파일 읽기
    /// </summary>
    public class XlsUtils {
        /// <summary>
        /// MsXls DataReader
        /// </summary>
        /// <param name="filePath">.xls</param>
        /// <returns>Table List(TABLE, SHEET)</returns>
        public static Dictionary<string, DataTable> ReadXls(string filePath, bool textTrim = true) {
            // FileShare.ReadWrite lets the file open even while another process has it open for
            // writing.
            using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                using (var reader = ExcelReaderFactory.CreateReader(stream)) {
                    var table = reader.AsDataSet(new ExcelDataSetConfiguration() { ConfigureDataTable = _ => new ExcelDataTableConfiguration() { UseHeaderRow = true, FilterRow = rowReader => {
                                //skip blank data
                                for (int i = 0; i < rowReader.FieldCount; i++) {
                                    // A row is kept as soon as any cell is non-null, so only
                                    // all-null rows are filtered out.
                                    if (rowReader.GetValue(i) != null) {
                                        return true;
                                    }
                                }
                                return false;
                    } } });

                    // Keys ignore case, so sheets named "Data" and "DATA" share one key and the
                    // later sheet wins.
                    var ret = new Dictionary<string, DataTable>(System.StringComparer.OrdinalIgnoreCase);
                    foreach(DataTable t in table.Tables) {
                        foreach(DataColumn c in t.Columns) {
                            c.ColumnName = c.ColumnName.Trim();
                        }
                        if (textTrim) {
                            foreach(DataRow r in t.Rows) {
                                foreach(DataColumn c in t.Columns) {
                                    var s = r[c] as string;
                                    if (s != null) {
                                        r[c] = s.Trim();
                                    }
                                }
                            }
                        }
                        ret[t.TableName] = t;
                    }

                    return ret;
                }
            }
        }
    }
}
