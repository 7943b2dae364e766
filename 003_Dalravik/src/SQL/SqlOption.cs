/*
 * Static, mutable SQL generation defaults, marked obsolete in favour of NssContext.Settings.
 */
using System;

namespace Dalravik.SQL
{
  [Obsolete("Use NssContext.Settings")]
  public class SqlOption
  {
    public static String OracleEmptyString = " ";
    public static String DateParseFormat = String.Empty;
    public static Boolean MsSqlNoLock = true;
  }
}
