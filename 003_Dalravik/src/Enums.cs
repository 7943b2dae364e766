using System;
using System.Reflection;

namespace Dalravik
{
    /// <summary>
    /// Units of time; the value is the unit in milliseconds, so intOf() gives a timeout.
    /// A month has no fixed length and does not fit an Int32 in milliseconds.
    /// </summary>
    public enum TimeUnit
    {
        Second = 1000,
        Minute = 60 * Second,
        Hour = 60 * Minute,
        Day = 24 * Hour,
        Week = 7 * Day,
        Month = int.MaxValue,
    }

    /// <summary>
    /// Byte counts: intOf(n) gives n units in bytes.
    /// </summary>
    public enum ByteUnit
    {
        Kilo = 1024,
        Mega = 1024 * Kilo,
    }

    /// <summary>
    /// The value is the code page that StringExt.getEncoding opens.
    /// </summary>
    public enum Charset
    {
        ASCII = 20127,
        UTF8 = 65001,
    }

    /// <summary>
    /// Text form of a new Guid: N0 is the 36-character hyphenated form, Hyphenless the 32-digit one.
    /// </summary>
    public enum UUID
    {
        N0 = 0,
        Hyphenless = 1,
    }

    /// <summary>
    /// Cast straight to BindingFlags, so each value is its BindingFlags combination.
    /// </summary>
    [Flags]
    public enum BindOpts
    {
        IgnoreCase = BindingFlags.IgnoreCase,
        Static = BindingFlags.Static,
        Public = BindingFlags.Public | BindingFlags.Instance,
        // Public as well: a method is looked up under this flag whether public or not.
        Private = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
    }
}
