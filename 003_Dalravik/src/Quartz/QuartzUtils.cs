/*
 * Static helpers over one shared QuartzChain. Init creates it with the given thread count, Invoke
 * schedules an action under a job name with a cron expression, and StopSchedule unschedules it.
 * The GetExpn methods and cronExpn turn a unit and a count into cron text through EveryCron.
 */
using Dalravik.Common;
using Dalravik.Logging;
using Dalravik.Utils;
using System;

namespace Dalravik.Quartz
{
    /// <summary>cron 기반 스케줄 유틸</summary>
    [Obsolete("Use Common.QuartzChain")]
    public static class QuartzUtils
    {
        static readonly Logger logger = Logger.GetLogger();

        static Dalravik.Common.QuartzChain _qc;

        public static void Init(int threadcount = 4)
        {
            // A second call replaces the stored chain; the earlier one is not unscheduled here.
            _qc = QuartzChain.Create(threadcount);
        }

        public static string cronExpn(this TimeUnit source, int i)
        {
            switch (source)
            {
                case TimeUnit.Second:
                    return EveryCron.Second(i).ToString();
                case TimeUnit.Minute:
                    return EveryCron.Minute(i).ToString();
                case TimeUnit.Hour:
                    return EveryCron.Hour(i).ToString();
                case TimeUnit.Day:
                    // Fields run second, minute, hour, day of month, month, day of week; i = 3
                    // gives "0 0 0 0/3 * ?", with seconds, minutes and hours fixed at 0 and a step
                    // of 3 in the day-of-month field.
                    return $"0 0 0 0/{i} * ?";
                default:
                    Assert.Fail("cronExpn support Second,Minute,Hour,Day only"); return string.Empty;
            }
        }

        #region Invoke
        [Obsolete("Use Common.EveryCron.Second")]
        public static string GetExpnSecond(int second)
        {
            return EveryCron.Second(second).ToString();
        }

        [Obsolete("Use Common.EveryCron.Minute")]
        public static string GetExpnMinute(int minute)
        {
            return EveryCron.Minute(minute).ToString();
        }

        [Obsolete("Use Common.EveryCron.Hour")]
        public static string GetExpnHour(int hour)
        {
            return EveryCron.Hour(hour).ToString();
        }

        [Obsolete("Use Common.EveryCron.DayAt")]
        public static string GetExpnDay(int hour,int minute,int second)
        {
            return EveryCron.DayAt(hour,minute,second).ToString();
        }
        #endregion

        #region Invoke
        /// <summary>특정 시각 실행
        /// 일요일 오후 11시 30분에 실행. 0 30 23 ? * SUN</summary>
        public static void Invoke(string jobName, string expression, Action method)
        {
            // Before Init, _qc is null and the call does nothing, without logging.
            _qc?.Schedule(method, expression, true, jobName);
        }

        /// <summary>schedule 잡 종료</summary>
        public static bool StopSchedule(string jobName)
        {
            _qc?.Unschedule(jobName);
            // Logs and returns true in every case, including when no chain exists.
            logger.I("Quartz schedule stopped [{0}]", jobName);
            return true;
        }
        #endregion
    }
}
