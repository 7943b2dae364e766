/*
 * Declares a class-level attribute that maps a type to a table, a primary key, a sequence column
 * and a view flag. It derives sequence names for two databases from Table and SeqNo.
 */
using System;
using Dalravik.LINQ;

namespace Dalravik.SQL
{
    [Serializable]
    [AttributeUsage(AttributeTargets.Class)]
    public class NssModel : Attribute
    {
        /// <summary>
        /// table name
        /// </summary>
        public string Table { get; set; }
        /// <summary>
        /// primary key
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// Sequence Number
        /// </summary>
        public string SeqNo { get; set; }
        /// <summary>
        /// is view table.
        /// </summary>
        public bool IsViewTable { get; set; }
        /// <summary>
        /// HasKey is true when the empty extension, called with false, does not report Key as
        /// empty.
        /// </summary>
        internal bool HasKey
        {
            get
            {
                return !Key.empty(false);
            }
        }
        internal bool HasSeqNo
        {
            get
            {
                return !SeqNo.empty(false);
            }
        }
        /// <summary>
        /// Both names have the same shape and differ only in case. For example, Table "Users" with
        /// SeqNo "Id" gives "SEQ_USERS_ID" here and "seq_users_id" below.
        /// </summary>
        internal string SeqNameOracle => $"SEQ_{Table}_{SeqNo}".ToUpper();
        internal string SeqNamePgsql => $"SEQ_{Table}_{SeqNo}".ToLower();
    }
}
