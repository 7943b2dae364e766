/*
 * Entry points for the SQL layer built on NativeSqlSupport. Tables scans named assemblies by
 * reflection for non-abstract types marked NssModel and asks NativeSqlSupport to create, alter,
 * index or validate their tables, while the generic overloads do the same for one type. Settings
 * holds mutable values for dialect behaviour, date parsing and the slow-query threshold. Excel
 * builds a NativeSqlSupport over an OLEDB connection to a workbook, and SheetNames then lists the
 * sheets through that connection.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Data.OleDb;
using Spring.Data.Common;
using Spring.Data.Core;
using Spring.Data.Generic;
using Dalravik.SQL;
using Dalravik.LINQ;

namespace Dalravik
{
    /// <summary>Entrypoint for Dalravik.SQL.
    /// Mainly using DomainConfig to create Db API to operate planned Domains.</summary>
    public static class NssContext
    {
        /// <summary>依型別建立或更改Log表格.</summary>
        public static _Table Tables { get; } = new _Table();
        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Table
        {
            // 包含所有基於NssModel的類別(Nullable不算)
            public void Create(NativeSqlSupport nss, params string[] assemblyNames)
            {
                foreach (string assembly in assemblyNames)
                    foreach (var type in TypesNotAbstract(assembly))
                    {
                        // For each matching type the table step runs first, then the index step.
                        nss.TableAddOfNssModel(type);
                        nss.TableIndexOfNssModel(type);
                    }
            }
            public void Alter(NativeSqlSupport nss, params string[] assemblyNames)
            {
                foreach (string assembly in assemblyNames)
                    foreach (var type in TypesNotAbstract(assembly))
                    {
                        nss.TableAlterOfNssModel(type);
                        nss.TableIndexOfNssModel(type);
                    }
            }
            public void Validate(NativeSqlSupport nss, params string[] assemblyNames)
            {
                foreach (string assembly in assemblyNames)
                    if (TypesNotAbstract(assembly).any())
                        nss.TableValidateOfAssm(assembly);
            }

            /// <summary>
            /// Runs the same table-then-index sequence as Create for one type known at compile
            /// time, with no assembly scan.
            /// </summary>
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

            internal List<Type> TypesNotAbstract(string assmName) =>
                Assembly.Load(assmName).GetTypes().Where(x => !x.IsAbstract && x.getAttrs<NssModel>().any()).ToList();
        }

        /// <summary>Settings for Nss.</summary>
        public static _Settings Settings { get; } = new _Settings();
        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Settings
        {
            /// <summary>Oracle用Empty不應該是空白，但部份場合適合不想讓它是空白便於處理，但可自行改subst</summary>
            public string OracleEmptyString { get; set; } = " ";
            /// <summary>MsSql用,在MsSql時WITH(nolock)強制不鎖表,不受交易中DML操作block或block其它交易中的操作</summary>
            public bool MsSqlNoLock { get; set; } = true;
            /// <summary>解析特定欄位字串到日期時的格式</summary>
            public string DateParseFormat { get; set; } = "yyyyMMdd";

            /// <summary>設定慢Query警告秒數</summary>
            public int SlowQuerySecond { get; set; } = 1;
        }

        /// <summary>Excel過渡用。但基本上還是得完全配置Excel SQL支援方法.</summary>
        public static _Excel Excel { get; } = new _Excel();
        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Excel
        {
            /// <summary>
            /// Opens an Excel file through OLEDB, optionally working on a copy in the temp dir.
            /// </summary>
            public NativeSqlSupport Open(string filePath, bool copyToTemp = true)
            {
                // With copyToTemp set, the workbook is copied into the temp directory under the
                // same file name, overwriting any earlier copy, and the connection is then opened
                // on that copy instead of the original path.
                if (copyToTemp)
                {
                    // copy to temp dir
                    var fileName = Path.GetFileName(filePath);
                    var tempFilePath = EnvironmentExt.getPath(SpecialPath.TempPath) + fileName;
                    File.Copy(filePath, tempFilePath, overwrite: true);
                    filePath = tempFilePath;
                }

                //創建數據庫連接
                var connectionString = "Provider=Microsoft.ACE.OLEDB.12.0;data source='" + filePath + "';Extended Properties=Excel 12.0;";
                var nameSpace = "System.Data.OleDb";

                // 共通
                var nss = new NativeSqlSupport();

                // 各自
                var x = DbProviderFactory.GetDbProvider(nameSpace);
                // The connection string puts the file path between single quotes and uses the ACE
                // OLEDB provider with Excel 12.0 extended properties, while the provider itself is
                // looked up by its namespace name.
                x.ConnectionString = connectionString;
                nss.DbProvider = x;
                // The template and the transaction manager are both built on the same provider, so
                // queries and transactions share one connection string.
                nss.AdoTemplate = new global::Spring.Data.Generic.AdoTemplate(x);
                nss.TM = new AdoPlatformTransactionManager(x);
                nss.Dialect = "@";
                return nss;
            }

            /// <summary>List SheetNames.</summary>
            public List<string> SheetNames(NativeSqlSupport nss)
            {
                //轉換數據庫為OleDb連接
                OleDbConnection ole_tion = (OleDbConnection)nss.DbConnn;
                //獲取數據庫數據集
                var dt = ole_tion.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                //獲取指定的工作表名
                return dt.Rows.Cast<System.Data.DataRow>()
                    .Select(r => r["TABLE_NAME"].ToString())
                    .Where(n => !n.empty() && (n.EndsWith("$", StringComparison.Ordinal) || n.EndsWith("$'", StringComparison.Ordinal)))
                    .ToList();
            }
        }
    }
}
