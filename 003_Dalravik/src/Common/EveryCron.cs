using Dalravik.LINQ;

namespace Dalravik.Common {
    /// <summary>
    /// Quartz Cron 表达式
    /// </summary>
    public sealed class EveryCron {

        private readonly string _cronExpr;
        private EveryCron(string cronExpr) {
            _cronExpr = cronExpr;
        }

        public override string ToString() => _cronExpr;

        /// <summary>
        /// 每 N 秒执行一次（Quartz 0/N）
        /// </summary>
        public static EveryCron Second(int second) {
            // 0/N counts from second 0 within each minute, so an N that does not divide 60 leaves
            // a short gap: 0/7 fires at 0, 7, …, 56, then 0 again after 4 s.
            AssertExt.assertTrue(second.btw(1, 59), "second 1~59");
            return new EveryCron($"0/{second} * * * * ?");
        }
        /// <summary>
        /// 每 N 分钟执行一次（Quartz 0 0/M）
        /// </summary>
        public static EveryCron Minute(int minute) {
            AssertExt.assertTrue(minute.btw(1, 59), "minute 1~59");
            // Same rule per hour: 0/45 fires at :00 and :45, giving gaps of 45 and 15 minutes.
            return new EveryCron($"0 0/{minute} * * * ?");
        }

        /// <summary>
        /// 每 N 小时执行一次（Quartz 0 0 0/H）
        /// </summary>
        public static EveryCron Hour(int hour) {
            AssertExt.assertTrue(hour.btw(1, 23), "hour 1~23");
            // Same rule per day: 0/5 fires at 0, 5, 10, 15 and 20 o'clock, then waits 4 hours.
            return new EveryCron($"0 0 0/{hour} * * ?");
        }

        /// <summary>
        /// 每天指定时间执行一次
        /// </summary>
        /// <param name="hour">0~23</param>
        /// <param name="minute">0~59</param>
        /// <param name="second">0~59</param>
        public static EveryCron DayAt(int hour, int minute = 0, int second = 0) {
            AssertExt.assertTrue(hour.btw(0, 23), "hour 0~23");
            AssertExt.assertTrue(minute.btw(0, 59), "minute 0~59");
            AssertExt.assertTrue(second.btw(0, 59), "second 0~59");

            // Quartz field order is second, minute, hour, day-of-month, month, day-of-week, and
            // one of the two day fields must be '?'. DayAt(9, 30) gives "0 30 9 * * ?".
            return new EveryCron($"{second} {minute} {hour} * * ?");
        }
    }
}
