namespace Dalravik.SQL
{
    internal class OrderItem
    {
        public string Column { get; set; }
        public bool IsAsc { get; set; }
        /// <summary>
        /// IsAsc false yields DESC; Column is quoted as NSS quotes every column, e.g. "Name" becomes "`Name` DESC".
        /// </summary>
        public string SqlCmdOrder { get { return "`" + Column + "`" + (IsAsc ? " ASC" : " DESC"); } }
    }
}
