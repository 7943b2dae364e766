/*
 * Declares the database kinds the SQL layer names, and an internal code for each LINQ method name
 * it distinguishes. Unk is 0, so it is the value of an unset Mtd.
 */
using System;
using System.Data;

namespace Dalravik.SQL
{
    /// <summary>
    /// DB Types
    /// </summary>
    public enum DbType
    {
        /// <summary>
        /// Values start at 1, so default(DbType), which is 0, matches no member.
        /// </summary>
        SQLite = 1,
        MySQL = 2,
        SqlServer = 3,
        Oracle = 4,
        DB2 = 5,
        Pgsql = 6,
        OleDB = 7
    }
    
    /// <summary>
    /// LINQ Method Type definition
    /// </summary>
    enum Mtd
    {
        Unk = 0,
        Where = 1,
        Contains = 2,
        Take = 3,
        Skip = 4, 
        OrderBy = 5,
        ThenBy = 6,
        OrderByDescending = 7,
        ThenByDescending = 8,
        Count = 9,
        First = 10,
        FirstOrDefault = 11,
        Select = 12,
        GroupBy = 13,
        btw = 14,
        Equals = 15,
        Any = 16,
        All = 17,
        StartsWith = 18,
        EndsWith = 19
    }
}
