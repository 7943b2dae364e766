/*
 * Holds NativeSqlSupport schema tasks and global settings. Tables loads each named assembly and
 * picks its concrete types that carry an NssModel attribute. For each such type it creates or
 * alters the table and then its indexes, or validates every non-view table against its model.
 * Settings holds mutable process-wide values with defaults. Excel wraps a workbook file in a
 * NativeSqlSupport that reaches it through an OleDb provider, and can list its worksheets.
 */
using Dalravik.LINQ;
using Dalravik.SQL;
using Dalravik.Utils;
using Spring.Context;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Dalravik
{
    public static class NssContext
    {
        public static _Table Tables { get; } = new _Table();

        public static _Settings Settings { get; } = new _Settings();

        [System.Obsolete("Use XlsUtils.ReadXls")]
        public static _Excel Excel { get; } = new _Excel();

        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Settings
        {
            /// <summary>
            /// Defaults to a single space rather than an empty string.
            /// </summary>
            public string OracleEmptyString { get; set; } = " ";

            public bool MsSqlNoLock { get; set; } = true;
            /// <summary>
            /// A custom DateTime format pattern: four-digit year, two-digit month and two-digit
            /// day, with no separators.
            /// </summary>
            public string DateParseFormat { get; set; } = "yyyyMMdd";
            /// <summary>
            /// A threshold in whole seconds; the default is 1.
            /// </summary>
            public int SlowQuerySecond { get; set; } = 1;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Table
        {
            /// <summary>
            /// Each type gets its table before its indexes, and all types of one assembly are
            /// handled before the next assembly.
            /// </summary>
            public void Create(NativeSqlSupport nss, params string[] assemblyNames)
            {
                foreach (var assmName in assemblyNames)
                {
                    foreach (var type in TypesNotAbstract(assmName))
                    {
                        nss.TableAddOfNssModel(type);
                        nss.TableIndexOfNssModel(type);
                    }
                }
            }
            /// <summary>
            /// Same order as Create, but existing tables are altered, and their indexes are applied
            /// afterwards.
            /// </summary>
            public void Alter(NativeSqlSupport nss, params string[] assemblyNames)
            {
                foreach (var assmName in assemblyNames)
                {
                    foreach (var type in TypesNotAbstract(assmName))
                    {
                        nss.TableAlterOfNssModel(type);
                        nss.TableIndexOfNssModel(type);
                    }
                }
            }
            /// <summary>
            /// This will throw NssException if Table Not match with NssModel
            /// </summary>
            public void Validate(NativeSqlSupport nss, params string[] assemblyNames)
            {
                // Types whose model is marked as a view are skipped, and any other type that
                // doesn't match its table stops the loop with the thrown exception.
                foreach (var assmName in assemblyNames)
                {
                    foreach (var type in TypesNotAbstract(assmName))
                    {
                        if (!nss.GetCachedNssModel(type).IsViewTable) // View No Validate
                            nss.TableValidate(type);
                    }
                }
            }

            public void Create<T>(NativeSqlSupport nss)
            {
                nss.TableAddOfNssModel(typeof(T));
                nss.TableIndexOfNssModel(typeof(T));
            }
            public void Alter<T>(NativeSqlSupport nss)
            {
                nss.TableAlterOfNssModel(typeof(T));
                nss.TableIndexOfNssModel(typeof(T));
            }
            /// <summary>
            /// Assembly.Load throws when the name can't be resolved, and GetTypes can throw
            /// ReflectionTypeLoadException; only types with at least one NssModel attribute are
            /// kept.
            /// </summary>
            internal List<Type> TypesNotAbstract(string assmName)
                => Assembly.Load(assmName)
                    .GetTypes()
                    .Where(x => x.IsAbstract == false)
                    .Where(x => x.getAttrs<NssModel>().empty() == false)
                    .ToList();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Excel
        {
            public NativeSqlSupport Open(string filePath, bool copyToTemp = true)
            {
                // With copyToTemp, the file is copied into the temp folder under its own name,
                // overwriting any earlier copy of that name, and the copy is opened instead.
                if (copyToTemp)
                {
                    var fn = Path.GetFileName(filePath);
                    var filePath2 = EnvironmentExt.getPath(SpecialPath.TempPath) + fn;
                    File.Copy(filePath, filePath2, true);
                    filePath = filePath2;
                }
                var connStr = "Provider=Microsoft.ACE.OLEDB.12.0;data source='" + filePath + "';Extended Properties=Excel 12.0;";
                var pro = "System.Data.OleDb";
                var nss = new NativeSqlSupport();
                // The provider comes from its invariant name through Spring's DbProviderFactory,
                // and the template and the transaction manager share it, so all access goes
                // through this connection string.
                var dbp = Spring.Data.Common.DbProviderFactory.GetDbProvider(pro);
                dbp.ConnectionString = connStr;
                nss.DbProvider = dbp;
                nss.AdoTemplate = new Spring.Data.Generic.AdoTemplate(dbp);
                nss.TM = new Spring.Data.Core.AdoPlatformTransactionManager(dbp);
                nss.Dialect = "@";
                return nss;
            }
            public List<string> SheetNames(NativeSqlSupport nss)
            {
                // The cast only holds for a NativeSqlSupport built by Open. Worksheets are listed
                // as table names ending in "$" (or "$'" when quoted), which this filter keeps.
                return ((OleDbConnection)nss.DbConn)
                    .GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null)
                    .Rows.Cast<DataRow>()
                    .Select(r => r["TABLE_NAME"].ToString())
                    .Where(n => n.empty() == false)
                    .Where(n => n.EndsWith("$", StringComparison.Ordinal) || n.EndsWith("$'", StringComparison.Ordinal))
                    .ToList();
            }
        }

    }
}
