/*
 * Runs the LorreLorAdapter executable under Mono against a broker on 7542 and a MariaDB database.
 * It sends BIN commands to the adapter's name through MQClient, then checks the adapter's log
 * lines and the rows in BinAgent. A second test calls the adapter's bindata parser directly, with
 * no processes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dalravik.MQ;
using MySqlConnector;
using Xunit;

namespace Dalravik.Tests
{
    /// <summary>
    /// 004_LorreLorAdapter started through its own OnStart (dev mode), with its Config files from
    /// this folder: FMQ on 127.0.0.1:7542 (the broker stand-in) and MariaDB on 127.0.0.1 with
    /// 004_LorreLorAdapter/sql/schema.sql loaded.
    /// </summary>
    [Collection("fmq")]
    public class LorreLorAdapterTests
    {
        // AutoEnlist=false: the test's own statements commit at once, whatever ambient transaction
        // an earlier test left on the thread (it would hold the rows the adapter writes).
        const string Db = "Server=127.0.0.1;Port=3306;Database=lorrelor;User ID=lorrelor;Password=lorrelor;SslMode=None;AutoEnlist=false;";

        /// <summary>
        /// Reads every row as "Cmd:BinString" over a connection of its own, so the reads see what
        /// the adapter has committed.
        /// </summary>
        static List<string> BinRows()
        {
            using (var conn = new MySqlConnection(Db))
            using (var cmd = new MySqlCommand("SELECT CONCAT(Cmd, ':', BinString) FROM BinAgent", conn))
            {
                conn.Open();
                var rows = new List<string>();
                using (var r = cmd.ExecuteReader()) while (r.Read()) rows.Add(r.GetString(0));
                return rows;
            }
        }

        /// <summary>
        /// Addresses K5.PRD.IW, the name the adapter reports as active, with the command and
        /// payload as two fields.
        /// </summary>
        static void Send(MQClient from, string cmd, string data)
        {
            var m = new MQMessage { ToName = "K5.PRD.IW" };
            m.AddField("cmd", cmd);
            m.AddField("data", data);
            from.Send(m);
        }

        /// <summary>
        /// Leaves IP and port at MQConfig's defaults and sets only the name. Returns only once the
        /// client is connected.
        /// </summary>
        static MQClient Client(string name)
        {
            var mq = new MQClient();
            mq.Config.MyName = name;
            mq.Init();
            Assert.True(SpinWait.SpinUntil(() => mq.Connected, 10000));
            return mq;
        }

        [Fact]
        public void BinCommandsBecomeRowsAndBadOnesAreLoggedAsErrors()
        {
            // The table is emptied first, so the final comparison sees only this test's rows.
            using (var conn = new MySqlConnection(Db))
            using (var cmd = new MySqlCommand("DELETE FROM BinAgent", conn)) { conn.Open(); cmd.ExecuteNonQuery(); }
            var exe = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../004_LorreLorAdapter/bin/Debug/net48/LorreLorAdapter.exe"));
            using (new Broker(7542))
            using (var adapter = new Tool(exe, ""))
            {
                adapter.WaitFor("FMQ K5.PRD.IW active=True");
                var ecim = Client("K5.PRD.BM.ECIM");
                // Only HOSTNAME, WAFER and BIN are stored, joined by commas: the row reads
                // "WAFERBIN:tester01,W-01,0/0/1,0/1/1", and LOT and IT are dropped.
                Send(ecim, "BIN", "WAFERBIN,HOSTNAME=tester01,LOT=L1,WAFER=W-01,BIN=0/0/1,0/1/1,IT=10.4");
                adapter.WaitFor("database completed");
                Send(ecim, "BIN", "NEWBIN,HOSTNAME=h3,BIN=1");
                Assert.Contains("not support bintype", adapter.WaitFor("ERROR"));
                // Without WAFER, the lookup of that key fails. The adapter logs
                // KeyNotFoundException and adds no row.
                Send(ecim, "BIN", "WAFERBIN,HOSTNAME=h4,BIN=1");
                Assert.Contains("KeyNotFoundException", adapter.WaitFor("ERROR"));
                // The adapter goes on after the errors.
                Send(ecim, "BIN", "OLDBIN,HOSTNAME=h2,BIN=3");
                adapter.WaitFor("database completed");
                // OLDBIN keeps HOSTNAME and BIN, so it gives "h2,3". The two failed commands left
                // no rows.
                Assert.Equal(new[] { "OLDBIN:h2,3", "WAFERBIN:tester01,W-01,0/0/1,0/1/1" }, BinRows().OrderBy(x => x));

                // A message from the peer name is only logged, not stored.
                Send(Client("K5.PRD.LORRELOR"), "HELLO", "from the peer");
                adapter.WaitFor("recd message from lorrelor");
            }
        }

        [Fact]
        public void ParseBindataSplitsTypeKeysAndContinuedValues()
        {
            // Parts are split on commas, and a part without "=" is appended to the previous key's
            // value. Example: "BIN=0/0/1" and "0/1/1" join again as "0/0/1,0/1/1". The space
            // before WAFER is trimmed from the key.
            LorreLor.Adapter.LINQ.ParseBindata("WAFERBIN,HOSTNAME=H1, WAFER=W02,BIN=0/0/1,0/1/1,TT=5.0", out var type, out var dict);
            Assert.Equal("WAFERBIN", type);
            Assert.Equal("H1", dict["HOSTNAME"]);
            Assert.Equal("W02", dict["WAFER"]);
            Assert.Equal("0/0/1,0/1/1", dict["BIN"]);
            Assert.Equal("5.0", dict["TT"]);

            // Text before the first key belongs to no key.
            LorreLor.Adapter.LINQ.ParseBindata("OLDBIN,stray,HOSTNAME=", out type, out dict);
            Assert.Equal("OLDBIN", type);
            // "stray" is dropped because no key comes before it, and "HOSTNAME=" gives an empty
            // value.
            Assert.Equal(new[] { "HOSTNAME" }, dict.Keys);
            Assert.Equal("", dict["HOSTNAME"]);
        }
    }
}
