/*
 * Converts DataTable rows to objects and combines or filters tables. toList builds one T per row,
 * copying each non-null column into the public property of the same name and converting values
 * whose runtime type differs from the property's type. The merge helpers set the source's primary
 * key from the given column names before merging. where and orderBy return new tables from a
 * DataView, leaving the source unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Data;

namespace Dalravik.LINQ {
    public static class DataTableExt {

        public static List<T> toList<T>(this DataTable table) where T:new() {

            List<T> result = new List<T>(table.Rows.Count);

            List<PropertyInfo> ps = typeof(T)
                                    .getCachedPubProps();

            foreach (DataRow r in table.Rows) {

                T row = new T();

                foreach (PropertyInfo p in ps) {

                    // A property without a column and a DBNull cell are both skipped, leaving the
                    // property at its new T() default.
                    if (table.Columns.Contains(p.Name) is false) continue;
                    if (r.IsNull(p.Name)) continue;


                    object val = r[p.Name];

                    // Enums are parsed from the value's text, TimeSpan properties take a number as
                    // milliseconds (1500 becomes 1.5 seconds), and other types go through change.
                    if (p.PropertyType != val.GetType()) {

                        if (p.PropertyType.IsEnum) val = EnumExt.enumTypeOf(p.PropertyType, val.ToString());
                        else if (p.PropertyType.isTimeSpan() && val is not TimeSpan)
                                  val = TimeSpan.FromMilliseconds(Convert.ToDouble(val));
                        else      val = p.PropertyType.change(val);
                    }

                    p.setCompiledValue(row, val);
                }

                result.Add(row);
            }

            return result;
        }

        public static DataTable mergeAppendFirst(this DataTable source, DataTable append, params string[] keyColumns) {
            source.PrimaryKey = keyColumns.Select(x => source.Columns[x]).ToArray();
            source.Merge(append);
            return source;
        }

        /// <summary>
        /// Merges with preserveChanges true, then copies append's non-key values only into cells
        /// that are still null in the matching source row, so append only fills gaps.
        /// </summary>
        public static DataTable mergeSourceFirst(this DataTable source, DataTable append, params string[] keyColumns) {
            source.PrimaryKey = keyColumns.Select(x => source.Columns[x]).ToArray();
            source.Merge(append, true);

            List<DataColumn> addNonKeyCols = append.Columns.Cast<DataColumn>()
                                                   .Where(col => !keyColumns.Any(key => key == col.ColumnName))
                                                   .Where(col => source.Columns.Contains(col.ColumnName))
                                                   .ToList();

            foreach (DataRow appdrow in append.Rows) {

                object[] key = keyColumns.Select(key => appdrow[key])
                                         .ToArray();

                // Find takes the key values in keyColumns order, matching the PrimaryKey set
                // above.
                DataRow drow = source.Rows.Find(key);
                if (drow is not null)
                    foreach (var col in addNonKeyCols) {
                        if (drow.IsNull(col.ColumnName))
                            drow[col.ColumnName] = appdrow[col.ColumnName];
                    }
            }

            return source;
        }

        public static DataTable where(this DataTable source, string rowFilter)
            => whereOrderBy(source, rowFilter, string.Empty);

        public static DataTable orderBy(this DataTable source, string sort)
            => whereOrderBy(source, string.Empty, sort);

        /// <summary>
        /// rowFilter and sort use DataView expression syntax, and an empty string means no filter
        /// or no sort.
        /// </summary>
        static DataTable whereOrderBy(this DataTable source, string rowFilter, string sort)
            => new DataView(source, rowFilter, sort, DataViewRowState.CurrentRows).ToTable();

        public static string debugString(this DataTable source) {

            // Writes one line per row of col=value pairs, quoting strings and showing DBNull as
            // [null], e.g. Name='Ann' Age=3.
            Ztring sb = source.Rows.Count * 100;

            foreach (DataRow dr in source.Rows) {
                foreach (DataColumn dc in dr.Table.Columns) {

                    object raw = dr[dc];
                    if (raw == DBNull.Value) sb.Add($"{dc}={"[null]"} ");
                    else if (dc.DataType.isString()) sb.Add($"{dc}='{raw}' ");
                    else                             sb.Add($"{dc}={raw} ");
                }
                sb.Line();
            }

            return sb;
        }
    }
}
