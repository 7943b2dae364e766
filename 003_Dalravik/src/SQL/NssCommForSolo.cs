/*
 * Connection-setting classes. NssComm holds the shared charset and object name, and SQLiteComm and
 * MySqlComm add engine-specific fields whose defaults are set in their constructors.
 */
namespace Dalravik.SQL
{
    public class NssComm : Foco
    {
        public string Charset { get; set; }
        public string ObjName { get; set; }

        public NssComm()
        {
            // Neither subclass reassigns this, so both keep the name "Nss".
            ObjName = "Nss";
        }


    }

    public class SQLiteComm : NssComm
    {
        public string Path { get; set; }
        public string JournalMode { get; set; }
        public bool Pooling { get; set; }
        public bool Synchronous { get; set; }
        public bool ReadOnly { get; set; }

        public SQLiteComm()
        {
            // Runs before the assignments below, so whatever it sets on these properties, the
            // explicit defaults take precedence.
            ChgNullValue("");

            this.Charset = "UTF-8";
            this.Pooling = true;
            // Synchronous and ReadOnly are not assigned and stay false.
            this.JournalMode = "MEMORY";
        }
    }

    public class MySqlComm : NssComm
    {
        public string Ip { get; set; }
        public int PortNo { get; set; }
        public string DbName { get; set; }
        public string User { get; set; }
        public string Pwd { get; set; }
        public int MinPoolsize { get; set; }

        /// <summary>
        /// 총별 Lot 사용내역을 조회하여 공통으로 사용하기 때문에 Connection Pooling을 1보다 크게 정해줘야 하는 문제가 발생하여 Default Value를 1로 바꿔준다.
        /// </summary>
        public MySqlComm()
        {
            ChgNullValue("");

            this.Ip = "127.0.0.1";
            this.PortNo = 3306;
            this.User = "root";
            this.Pwd = "admin";
            this.Charset = "utf8";
            this.MinPoolsize = 1;
        }

    }
}
