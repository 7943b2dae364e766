/*
 * Builds six-field cron expressions (seconds field first, "?" in the day-of-week field) through
 * static factories that check their arguments and wrap the string. ToString returns the expression
 * unchanged.
 */
using Dalravik.LINQ;

namespace Dalravik.Common;
public sealed class EveryCron
{
    private readonly string _cronExpr;
    private EveryCron(string cronExpr) => _cronExpr = cronExpr;
    public override string ToString() => _cronExpr;
    /// <summary>
    /// 매 n초 실행
    /// </summary>
    public static EveryCron Second(int second)
    {
        AssertExt.assertTrue(second.btw(1, 59), "second 1~59");
        // The "0/n" form starts at zero and repeats every n units, so Second(15) yields "0/15 * *
        // * * ?", firing at seconds 0, 15, 30 and 45 of each minute.
        return new EveryCron($"0/{second} * * * * ?");
    }
    /// <summary>
    /// 매 n분 실행
    /// </summary> 
    public static EveryCron Minute(int minute)
    {
        AssertExt.assertTrue(minute.btw(1, 59), "minute 1~59");
        return new EveryCron($"0 0/{minute} * * * ?");
    }
    /// <summary>
    /// 매 n시간 실행
    /// </summary>
    public static EveryCron Hour(int hour)
    {
        AssertExt.assertTrue(hour.btw(1, 23), "hour 1~23");
        return new EveryCron($"0 0 0/{hour} * * ?");
    }
    /// <summary>
    /// 매일 특정 시간 실행
    /// </summary>
    public static EveryCron DayAt(int hour, int minute=0, int second=0)
    {
        AssertExt.assertTrue(hour.btw(0, 23), "hour 0~23");
        AssertExt.assertTrue(minute.btw(0, 59), "minute 0~59");
        AssertExt.assertTrue(second.btw(0, 59), "second 0~59");
        // Fields run second, minute, hour, so DayAt(6, 30) gives "0 30 6 * * ?", which fires once
        // a day at 06:30:00.
        return new EveryCron($"{second} {minute} {hour} * * ?");
    }
}
