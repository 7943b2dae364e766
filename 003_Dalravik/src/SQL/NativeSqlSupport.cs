using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Dalravik.LINQ;
using Dalravik.Logging;
using Spring.Data.Common;
using Spring.Data.Core;
using Spring.Data.Generic;

namespace Dalravik.SQL
{
    /// <summary>
    /// SQL over the database that DbProvider connects to (set by Spring: db:provider, autowired by
    /// type). Values always travel as parameters. The SQL written is MySQL/MariaDB's.
    /// </summary>
    public class NativeSqlSupport
    {
        static readonly Logger logger = Logger.GetLogger();
        static readonly ConcurrentDictionary<Type, NssModel> models = new ConcurrentDictionary<Type, NssModel>();

        public IDbProvider DbProvider { get; set; }
        public AdoTemplate AdoTemplate { get; set; }
        public AdoPlatformTransactionManager TM { get; set; }
        /// <summary>
        /// The provider's parameter marker, e.g. @p0.
        /// </summary>
        public string Dialect { get; set; } = "@";

        /// <summary>
        /// A new open connection of DbProvider; the caller closes it.
        /// </summary>
        public IDbConnection DbConnn
        {
            get
            {
                var conn = DbProvider.CreateConnection();
                conn.Open();
                return conn;
            }
        }
        public IDbConnection DbConn => DbConnn;

        /// <summary>
        /// Runs the stored procedure procName with each (name, value) as its parameter of that
        /// name; gives the rows it affected.
        /// </summary>
        public int SpExec(string procName, params (string name, object value)[] args)
        {
            using (var conn = DbProvider.CreateConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = procName;
                foreach (var (name, value) in args)
                {
                    var p = cmd.CreateParameter();
                    p.ParameterName = name;
                    p.Value = value;
                    cmd.Parameters.Add(p);
                }
                conn.Open();
                var rows = cmd.ExecuteNonQuery();
                if (logger.IsDE) logger.D($"{procName} {rows} rows");
                return rows;
            }
        }

        public NssQueryable<T> AsQueryable<T>() => new NssQueryable<T>(this);

        /// <summary>
        /// Adds incr to the column of the row whose NssModel.Key is key; gives the rows found, 0 when
        /// there is no such row.
        /// </summary>
        public int ValueUp<T>(string key, Expression<Func<T, int>> column, int incr = 1)
        {
            var m = GetCachedNssModel(typeof(T));
            m.HasKey.assertTrue("{0} has no Key", typeof(T).Name);
            var col = column.getMemberName();
            return Execute($"UPDATE `{m.Table}` SET `{col}` = `{col}` + {Dialect}p0 WHERE `{m.Key}` = {Dialect}p1",
                new[] { new ArgValue(Dialect, 0, incr), new ArgValue(Dialect, 1, key) });
        }

        /// <summary>
        /// The type's NssModel; Table defaults to the type's name.
        /// </summary>
        public NssModel GetCachedNssModel(Type type) => models.GetOrAdd(type, t =>
        {
            var m = t.getAttrs<NssModel>().FirstOrDefault() ?? throw new NssException($"{t.Name} has no NssModel");
            if (m.Table.empty(false)) m.Table = t.Name;
            return m;
        });

        public void TableAddOfNssModel(Type type)
        {
            var m = GetCachedNssModel(type);
            // A view is made by its own SQL, not from the model.
            if (m.IsViewTable) return;
            Ztring cmd = 500;
            cmd.Add($"CREATE TABLE IF NOT EXISTS `{m.Table}` (")
               .Add(string.Join(", ", Columns(type).Select(p => ColumnDef(m, p))));
            if (m.HasKey) cmd.Add($", PRIMARY KEY (`{m.Key}`)");
            if (m.HasSeqNo && m.SeqNo != m.Key) cmd.Add($", UNIQUE (`{m.SeqNo}`)");
            Execute(cmd.Add(")"), null);
        }

        /// <summary>
        /// Adds the columns of properties that the table lacks; a missing table is added whole.
        /// </summary>
        public void TableAlterOfNssModel(Type type)
        {
            var m = GetCachedNssModel(type);
            if (m.IsViewTable) return;
            var cols = TableColumns(m.Table);
            if (cols.Count == 0)
            {
                TableAddOfNssModel(type);
                return;
            }
            foreach (var p in Columns(type).Where(p => !cols.ContainsKey(p.Name)))
                Execute($"ALTER TABLE `{m.Table}` ADD COLUMN {ColumnDef(m, p)}", null);
        }

        /// <summary>
        /// An index IX_Table_Column for each property marked NssIndex.
        /// </summary>
        public void TableIndexOfNssModel(Type type)
        {
            var m = GetCachedNssModel(type);
            if (m.IsViewTable) return;
            foreach (var p in Columns(type).Where(p => p.getAttrs<NssIndex>().Any()))
                Execute($"CREATE INDEX IF NOT EXISTS `IX_{m.Table}_{p.Name}` ON `{m.Table}` (`{p.Name}`)", null);
        }

        /// <summary>
        /// Throws NssException when the table is missing, or lacks a property's column, or holds it
        /// as another type.
        /// </summary>
        public void TableValidate(Type type)
        {
            var m = GetCachedNssModel(type);
            var cols = TableColumns(m.Table);
            if (cols.Count == 0) throw new NssException($"No table {m.Table} for {type.Name}");
            var faults = Columns(type)
                .Select(p => !cols.TryGetValue(p.Name, out var t) ? $"{p.Name} missing"
                    : t != SqlType(p).Split('(', ' ')[0] ? $"{p.Name} is {t}, not {SqlType(p)}" : null)
                .Where(x => x != null).ToList();
            if (faults.Any()) throw new NssException($"Table {m.Table} does not match {type.Name}: {string.Join(", ", faults)}");
        }

        /// <summary>
        /// TableValidate for each NssModel type of the assembly but views.
        /// </summary>
        public void TableValidateOfAssm(string assemblyName)
        {
            foreach (var type in NssContext.Tables.TypesNotAbstract(assemblyName).Where(t => !GetCachedNssModel(t).IsViewTable))
                TableValidate(type);
        }

        /// <summary>
        /// The model's columns: its public properties that can be read and written.
        /// </summary>
        internal static List<PropertyInfo> Columns(Type type)
            => type.getCachedPubProps().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0).ToList();

        static readonly Dictionary<Type, string> sqlTypes = new Dictionary<Type, string>
        {
            [typeof(int)] = "int", [typeof(long)] = "bigint", [typeof(short)] = "smallint", [typeof(byte)] = "tinyint unsigned",
            [typeof(bool)] = "tinyint(1)", [typeof(DateTime)] = "datetime", [typeof(double)] = "double", [typeof(float)] = "float",
            [typeof(decimal)] = "decimal(18,4)", [typeof(byte[])] = "longblob",
        };

        static string SqlType(PropertyInfo p)
        {
            var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            if (t.IsEnum) t = Enum.GetUnderlyingType(t);
            if (t == typeof(string))
            {
                var len = p.getAttrs<NssLength>().FirstOrDefault()?.Length ?? 0;
                return $"varchar({(len > 0 ? len : 255)})";
            }
            return sqlTypes.TryGetValue(t, out var s) ? s : throw new NssException($"{p.DeclaringType.Name}.{p.Name}: no SQL type for {t.Name}");
        }

        static string ColumnDef(NssModel m, PropertyInfo p)
        {
            var notNull = p.Name == m.Key || (p.PropertyType.IsValueType && Nullable.GetUnderlyingType(p.PropertyType) == null);
            return $"`{p.Name}` {SqlType(p)} {(notNull ? "NOT NULL" : "NULL")}{(m.HasSeqNo && p.Name == m.SeqNo ? " AUTO_INCREMENT" : "")}";
        }

        /// <summary>
        /// The table's columns in this database, name to data type; none when there is no such table.
        /// </summary>
        Dictionary<string, string> TableColumns(string table)
            => Run("SELECT COLUMN_NAME, DATA_TYPE FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = " + Dialect + "p0",
                new[] { new ArgValue(Dialect, 0, table) }, cmd =>
                {
                    var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) map[r.GetString(0)] = r.GetString(1);
                    return map;
                });

        internal int Execute(string sql, IEnumerable<ArgValue> args) => Run(sql, args, cmd => cmd.ExecuteNonQuery());

        /// <summary>
        /// Runs sql with args on a connection of its own; a query slower than
        /// NssContext.Settings.SlowQuerySecond is logged as a warning.
        /// </summary>
        internal TR Run<TR>(string sql, IEnumerable<ArgValue> args, Func<IDbCommand, TR> run)
        {
            var sw = Stopwatch.StartNew();
            using (var conn = DbConn)
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach (var a in args ?? Enumerable.Empty<ArgValue>())
                {
                    var p = cmd.CreateParameter();
                    p.ParameterName = a.Name;
                    p.Value = a.Value ?? DBNull.Value;
                    cmd.Parameters.Add(p);
                }
                var result = run(cmd);
                if (sw.Elapsed.TotalSeconds >= NssContext.Settings.SlowQuerySecond) logger.W($"Slow query {sw.ElapsedMilliseconds}ms: {sql}");
                else if (logger.IsDE) logger.D(sql);
                return result;
            }
        }
    }
}
