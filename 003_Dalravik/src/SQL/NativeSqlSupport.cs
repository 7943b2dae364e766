using System.Data;
using Dalravik.Logging;
using Spring.Data.Common;

namespace Dalravik.SQL
{
    /// <summary>
    /// SQL over the database that DbProvider connects to (set by Spring: db:provider, autowired by
    /// type). Values always travel as parameters.
    /// </summary>
    public class NativeSqlSupport
    {
        static readonly Logger logger = Logger.GetLogger();

        public IDbProvider DbProvider { get; set; }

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
    }
}
