using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Dalravik.LINQ
{
	public static class DataTableExt
	{
		public static List<T> toList<T>(this DataTable table) where T : new()
		{
			var result = new List<T>(table.Rows.Count);
			var props = ReflectionExt.getCachedPubProps(typeof(T)); // use cached property get/set for speed.

			foreach (DataRow row in table.Rows)
			{
				var obj = new T();
				foreach (var prop in props)
				{
					// Properties without a matching column or with DBNull keep their default
					// value.
					if (table.Columns.Contains(prop.Name) && !row.IsNull(prop.Name))
					{
						var val = row[prop.Name];
						// Same runtime type needs no conversion; otherwise enums are parsed from
						// text and numeric values become TimeSpan as milliseconds, e.g. 1500 gives
						// 1.5 seconds.
						if (prop.PropertyType == val.GetType()) { }
						else if (prop.PropertyType.IsEnum)
							val = EnumExt.enumTypeOf(prop.PropertyType, val.ToString());
						else if (prop.PropertyType.isTimeSpan() && !(val is System.TimeSpan))
							val = System.TimeSpan.FromMilliseconds(System.Convert.ToDouble(val));
						else
							val = prop.PropertyType.change(val);
						prop.setFastValue(obj, val);
					}
				}

				result.Add(obj);
			}
			return result;
		}

		/// <summary>
		/// Merge 2 DataTables. The second DataTable will take precedent on conflicts. 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="append"></param>
		/// <param name="keyColumns"></param>
		/// <returns></returns>
		static public DataTable mergeAppendFirst(this DataTable source
			, DataTable append
			, params string[] keyColumns
		)
		{
			// Setting PrimaryKey mutates source and throws if the key columns hold duplicate or
			// null values; an unknown column name yields a null entry.
			source.PrimaryKey = keyColumns.Select(x => source.Columns[x]).ToArray();
			// Merge with preserveChanges false lets rows in append overwrite matching rows in
			// source by primary key; columns only in append are added to source.
			source.Merge(append, false, MissingSchemaAction.Add);
			return source;
		}

		/// <summary>
		/// Merge the missing column from 'source'. 
		/// </summary>
		/// <param name="source"></param>
		/// <param name="append">Contains columns to append if appropriate row,col in 'source' is null</param>
		/// <param name="keyColumns"></param>
		/// <returns></returns>
		static public DataTable mergeSourceFirst(this DataTable source
			, DataTable append
			, params string[] keyColumns
		)
		{
			source.PrimaryKey = keyColumns.Select(x => source.Columns[x]).ToArray();
			// preserveChanges true keeps source values on conflict; the loop below then fills only
			// source cells that are DBNull.
			source.Merge(append, true, MissingSchemaAction.Add); // merge 
			// Key columns are skipped since they matched already; columns added by the merge are
			// included but were filled by it.
			var fixCols = append.Columns.Cast<DataColumn>().Where(col
				=> !keyColumns.Any(key => key == col.ColumnName)
				&& source.Columns.Contains(col.ColumnName)
			).ToList();
			foreach (DataRow appdrow in append.Rows)
			{
				var keyValues = keyColumns.Select(key => appdrow[key]).ToArray();
				// Find needs keyValues in the same order as PrimaryKey, which both come from
				// keyColumns.
				var sdrow = source.Rows.Find(keyValues);
				if (sdrow != null)
				{
					foreach (var col in fixCols)
						if (sdrow.IsNull(col.ColumnName)) sdrow[col.ColumnName] = appdrow[col.ColumnName];
				}
			}
			return source;
		}

		/// <summary>
		/// Return rows if matched by 'filter'.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="rowFilter">E.g. "fieldName = 'value'" where value type must be formatted properly, e.g. surrounding with ' quote for string</param>
		/// <returns></returns>
		static public DataTable where(this DataTable source, string rowFilter)
		{
			return source.whereOrderBy(rowFilter, string.Empty);
		}

		static public DataTable orderBy(this DataTable source, string sort)
		{
			return source.whereOrderBy(string.Empty, sort);
		}

		static DataTable whereOrderBy(this DataTable source, string rowFilter, string sort)
		{
			// An empty filter or sort string means no filtering or no ordering; ToTable returns a
			// new table, leaving source unchanged.
			var dv = new DataView(source, rowFilter, sort, DataViewRowState.CurrentRows);
			return dv.ToTable();
		}

		/// <summary>
		/// Return strings for debug purpose in quick watch window.
		/// </summary>
		/// <param name="source"></param>
		/// <returns></returns>
		static public string debugString(this DataTable source)
		{
			// Initial capacity guesses 100 characters per row.
			var sbr = (Ztring)(source.Rows.Count * 100);
			foreach (DataRow row in source.Rows)
			{
				foreach (DataColumn col in row.Table.Columns)
				{
					var val = row[col];
					if (val == System.DBNull.Value)
						sbr.Add($"{col}={"[null]"} ");
					else if (col.DataType.isString())
						sbr.Add($"{col}='{val}' ");
					else
						sbr.Add($"{col}={val} ");
				}
				sbr.Line();
			}
			return (string)sbr;
		}

	}//cls
}
