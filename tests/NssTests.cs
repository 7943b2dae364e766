/*
 * Tests NativeSqlSupport against MariaDB's database nsstest. Every test first calls Nss. Nss uses
 * the mysql client as root to make the database and user and to drop the named tables, then writes
 * a Spring XML config for the MySql provider to a temp file and takes the single NativeSqlSupport
 * it defines. The tests cover table creation, validation and alter, LINQ queries turned into
 * parameterised SQL, and the counter updates used by the web parts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dalravik.MODEL;
using Dalravik.SQL;
using MySqlConnector;
using Xunit;

namespace Dalravik.Tests
{
    [NssModel(Table = "NssLot", Key = nameof(LotId))]
    public class NssLot
    {
        [NssLength(Length = 20)] public string LotId { get; set; }
        [NssIndex] public int Qty { get; set; }
        public bool Hold { get; set; }
        public int Range { get; set; }
    }

    /// <summary>
    /// NssLot's table with a property added.
    /// </summary>
    [NssModel(Table = "NssLot", Key = nameof(LotId))]
    public class NssLotMemo : NssLot
    {
        public string Memo { get; set; }
    }

    /// <summary>
    /// NativeSqlSupport as a host gets it from its Spring XML (SpringContext.Xml.BuildDbConfigXml with
    /// db:provider MySql), on MariaDB's database nsstest, which the first test makes as root.
    /// </summary>
    public class NssTests
    {
        const string Db = "Server=127.0.0.1;Port=3306;Database=nsstest;User ID=nsstest;Password=nsstest;SslMode=None;AutoEnlist=false;";

        static NativeSqlSupport Nss(params string[] dropTables)
        {
            var sql = "CREATE DATABASE IF NOT EXISTS nsstest;" + string.Concat(new[] { "localhost", "127.0.0.1" }.Select(h =>
                $"CREATE USER IF NOT EXISTS 'nsstest'@'{h}' IDENTIFIED BY 'nsstest'; GRANT ALL ON nsstest.* TO 'nsstest'@'{h}';"))
                + string.Concat(dropTables.Select(t => $"DROP TABLE IF EXISTS nsstest.{t};"));
            // Runs as root with no password. The test fails if mysql takes more than 20 seconds or
            // exits with a nonzero code.
            using (var p = Process.Start(new ProcessStartInfo("mysql", $"-uroot -e \"{sql}\"") { UseShellExecute = false }))
                Assert.True(p.WaitForExit(20000) && p.ExitCode == 0);
            SpringContext.Settings.UseDalravikDbProvider();
            var path = Path.GetTempFileName();
            SpringContext.Xml.BuildDbConfigXml("MySql", Db).Save(path);
            // Single() requires the config to define exactly one NativeSqlSupport.
            return SpringContext.Settings.Configure(path).getObjects<NativeSqlSupport>().Single();
        }

        /// <summary>
        /// Runs raw statements on a separate connection, so a test can change the schema behind
        /// nss's back.
        /// </summary>
        static void Sql(string sql)
        {
            using (var conn = new MySqlConnection(Db))
            using (var cmd = new MySqlCommand(sql, conn)) { conn.Open(); cmd.ExecuteNonQuery(); }
        }

        [Fact]
        public void TablesOfAnAssemblyAreCreatedThenValidated()
        {
            var nss = Nss("WebPageHit", "WebCounter");
            NssContext.Tables.Create(nss, "Selvirel");
            NssContext.Tables.Validate(nss, "Selvirel");
            Sql("DROP TABLE WebCounter");
            Assert.Contains("No table WebCounter", Assert.Throws<NssException>(() => NssContext.Tables.Validate(nss, "Selvirel")).Message);
        }

        [Fact]
        public void AlterAddsTheColumnOfAnAddedProperty()
        {
            var nss = Nss("NssLot");
            NssContext.Tables.Create<NssLot>(nss);
            // Validating the subclass before Alter reports the missing Memo column. After Alter
            // the same validation passes.
            Assert.Contains("Memo missing", Assert.Throws<NssException>(() => nss.TableValidate(typeof(NssLotMemo))).Message);
            NssContext.Tables.Alter<NssLotMemo>(nss);
            nss.TableValidate(typeof(NssLotMemo));
            // Changing Qty's column type behind the model makes validation name both types.
            Sql("ALTER TABLE NssLot MODIFY Qty varchar(9)");
            Assert.Contains("Qty is varchar, not int", Assert.Throws<NssException>(() => nss.TableValidate(typeof(NssLot))).Message);
        }

        [Fact]
        public void WhereOrderByAndCountRunAsParameterisedSql()
        {
            var nss = Nss("NssLot");
            NssContext.Tables.Create<NssLot>(nss);
            var lots = nss.AsQueryable<NssLot>();
            lots.sqlAdd(new NssLot { LotId = "L1", Qty = 5 });
            // The quote in "L'2" only round-trips if values go to the server as parameters, not
            // spliced into the SQL text.
            lots.sqlAdd(new NssLot { LotId = "L'2", Qty = 9 });
            lots.sqlAdd(new NssLot { LotId = "L3", Qty = 7, Hold = true });
            lots.sqlAdd(new NssLot { LotId = "L4", Qty = 8, Range = 1 });
            var min = 6;
            // Trace: Qty > 6 keeps L'2 (9), L3 (7) and L4 (8). !Hold drops L3. Descending by Qty
            // gives L'2, then L4. The captured local min must be read as a value.
            Assert.Equal(new[] { "L'2", "L4" }, lots.Where(x => x.Qty > min && !x.Hold).OrderByDescending(x => x.Qty).ToList().Select(x => x.LotId));
            // Only L4 has Range 1; the others default to 0, so L4 comes first.
            Assert.Equal("L4", lots.OrderByDescending(x => x.Range).ToList().First().LotId);
            // L1, L3 and L4 differ from "L'2", and L'2 is not held, so the count is 3.
            Assert.Equal(3, lots.Where(x => x.LotId != "L'2" || x.Hold).Count());
            Assert.Equal(1, lots.Count(x => x.LotId == "L'2"));
            // Skip has no translation and throws NotSupportedException instead of running.
            Assert.Throws<NotSupportedException>(() => lots.Skip(1).ToList());
        }

        [Fact]
        public void PageHitsAndHostCountersAsTheWebPartsKeepThem()
        {
            var nss = Nss("WebPageHit", "WebCounter");
            NssContext.Tables.Create<WebPageHit>(nss);
            NssContext.Tables.Create<WebCounter>(nss);
            // With no row for the URL, ValueUp gives 0. After the row is added, a step of 2
            // returns 1 and leaves 3 stored.
            Assert.Equal(0, nss.ValueUp<WebPageHit>("/a.aspx", x => x.HitCount));
            nss.AsQueryable<WebPageHit>().sqlAdd(new WebPageHit { Url = "/a.aspx" });
            Assert.Equal(1, nss.ValueUp<WebPageHit>("/a.aspx", x => x.HitCount, 2));
            Assert.Equal(3, nss.AsQueryable<WebPageHit>().ToList().Single().HitCount);

            var counters = nss.AsQueryable<WebCounter>();
            counters.sqlAdd(new WebCounter { MachineName = "other", ConnectionCount = 7, ChgTime = DateTime.Today });
            // The conjunction of == comparisons acts as the list of columns to set. The call
            // returns the rows changed: 0 while there is no web1 row, 1 after it is added. The
            // "other" row keeps 7.
            Assert.Equal(0, counters.Where(x => x.MachineName == "web1").sqlUpdate(x => x.ConnectionCount == 2 && x.ChgTime == DateTime.Today));
            counters.sqlAdd(new WebCounter { MachineName = "web1", ConnectionCount = 2, ChgTime = DateTime.Today });
            Assert.Equal(1, counters.Where(x => x.MachineName == "web1").sqlUpdate(x => x.ConnectionCount == 3 && x.ChgTime == DateTime.Today));
            Assert.Equal(new[] { "other:7", "web1:3" }, counters.OrderBy(x => x.MachineName).ToList().Select(x => $"{x.MachineName}:{x.ConnectionCount}"));
        }
    }
}
