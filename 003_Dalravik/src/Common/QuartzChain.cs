/*
 * Wraps a Quartz scheduler so callers can register Action delegates under cron expressions and
 * chain the calls. Create builds and starts a scheduler with a numbered instance name and the
 * given worker thread count. Schedule stores the Action in the job data map under one fixed key,
 * builds a cron trigger and registers both. When a trigger fires, QuartzJob reads the Action back
 * and hands it to callUiThread. After UseUtcTimeZone, each later Schedule call first rewrites the
 * cron hour field from local hours to UTC, and the trigger is then evaluated in UTC.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using Dalravik.LINQ;
using Dalravik.Logging;
using Quartz;
using Quartz.Impl;
using Dalravik.GUI;

namespace Dalravik.Common {

    /// Quartz scheduler chaining
    public class QuartzChain {

        // -- static
        private static readonly Logger logger = Logger.GetLogger();
        /// <summary>
        /// Shared by every instance and incremented once per Create to name the scheduler; Schedule
        /// reads its current value for automatic job names, which is the number of the most
        /// recently created scheduler.
        /// </summary>
        private static int _schSeqNo = 0;
        private const string SCH_PREFIX = "Qc";
        private const string JOB_PREFIX = "Quartz";
        /// <summary>
        /// Key under which Schedule stores the Action in the job data map and under which
        /// QuartzJob.Execute reads it back.
        /// </summary>
        private const string ACTION_KEY = "action-key";

        // -- instance
        private IScheduler _schd;
        /// <summary>
        /// Stays Local until UseUtcTimeZone; it decides both whether CronExprToUtc rewrites hours
        /// and which zone the trigger runs in.
        /// </summary>
        private TimeZoneInfo _timeZone = TimeZoneInfo.Local;
        private int _jobSeqNo = 0;

        /// <summary>
        /// Private so instances come only from Create, which also creates and starts the scheduler.
        /// </summary>
        private QuartzChain() { }

        [Obsolete("Use Create")] public static QuartzChain StartNew(int threadCount = 4) => Create(threadCount);

        public static QuartzChain Create(int threadCount = 4) {
            var qc = new QuartzChain();
            // A fire more than 5000 ms late counts as a misfire and follows the trigger's misfire instruction.
            var properties = new NameValueCollection {
                { "quartz.scheduler.instanceName", SCH_PREFIX + Interlocked.Increment(ref _schSeqNo) },
                { "quartz.threadPool.ThreadCount", threadCount.ToString() },
                { "quartz.jobStore.misfireThreshold", "5000" },
            };
            var schedFact = new StdSchedulerFactory(properties);
            // The async Quartz calls are blocked on with GetAwaiter().GetResult(), so Create
            // returns only once the scheduler exists and is running, and jobs can fire as soon as
            // they are scheduled.
            qc._schd = schedFact.GetScheduler().GetAwaiter().GetResult();
            qc._schd.Start().GetAwaiter().GetResult();
            return qc;
        }

        public class QuartzJob : IJob {
            System.Threading.Tasks.Task IJob.Execute(IJobExecutionContext context) {
                // If the entry is missing or is not an Action, the cast yields null and nothing
                // runs; the task completes either way.
                var action = context.MergedJobDataMap[ACTION_KEY] as Action;
                action?.callUiThread(); // IJob.Execute - caller not UI thread
                return System.Threading.Tasks.Task.CompletedTask;
            }
        }

        /// <summary>클러스터 환경 서버의 타임존 동기화 필요** - 서버의 TimeZone는 UTC(GMT) 권장</summary>
        public QuartzChain UseUtcTimeZone() {
            _timeZone = TimeZoneInfo.Utc;
            return this;
        }

        #region CronExpr: Local to UTC

        /// <summary>내 지역시간 cronExpr를 UTC cronExpr으로 변환</summary>
        private string CronExprToUtc(string localCron) {
            // Local time needs no rewrite, so the expression is passed through untouched.
            if (_timeZone == TimeZoneInfo.Local) return localCron;

            // Expects at least six space-separated fields, seconds first; only a seventh field, if
            // present, is carried over.
            var cronArr = localCron.split(" ");
            string seconds = cronArr[0];
            string minutes = cronArr[1];
            string hours = cronArr[2];
            string dayOfMonth = cronArr[3];
            string month = cronArr[4];
            string dayOfWeek = cronArr[5];

            // Only the hour field changes; the seconds, minutes, day and month fields are copied
            // as they are.
            string hourConvert = NeedHourConvert(hours) ? ConvertHourField(hours) : hours;

            return seconds + " " + minutes + " " + hourConvert + " " + dayOfMonth + " " + month + " " + dayOfWeek
                + (cronArr.Count() > 6 ? " " + cronArr[6] : string.Empty);
        }

        /// <summary>*, */n, 0/n, 0-23 형식의 hour는 변환 제외</summary>
        private bool NeedHourConvert(string hourField) {
            if(hourField != "*" && !hourField.StartsWith("*/") && !hourField.StartsWith("0/") ) {
                if(hourField.Contains('-')) {
                    var arr = hourField.split("-");
                    if (int.TryParse(arr[0], out var h1) && int.TryParse(arr[1], out var h2)) {
                        // A range that covers the whole day, such as "0-23", already includes
                        // every hour and stays unchanged.
                        if(h1 <= 0 && h2 >= 23) return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>시(hour)의 1,3,5 와 1-3 형식 변환</summary>
        private string ConvertHourField(string hourField) {
            // Comma lists are split and ranges expanded hour by hour; with a local zone of UTC+9,
            // "9-11" becomes 0, 1 and 2.
            var hours = hourField.Split(',');
            var list = new List<int>();

            foreach (var hour in hours) {
                if (hour.Contains("-")) {
                    var range = hour.Split('-');
                    int startHour = int.Parse(range[0]);
                    int endHour = int.Parse(range[1]);
                    for (int i = startHour; i <= endHour; i++) {
                        int convertedHour = LocalHourToUtc(i);
                        list.Add(convertedHour);
                    }
                }
                else {
                    int originalHour = int.Parse(hour);
                    int convertedHour = LocalHourToUtc(originalHour);
                    list.Add(convertedHour);
                }
            }
            // Duplicates are dropped and the hours sorted; with UTC+9, "23,8" gives 14 and 23,
            // written as "14,23".
            return list.Distinct().sort().join(",");
        }

        private int LocalHourToUtc(int hour) {
            // The offset used is the one in effect on this fixed date.
            DateTime localTime = new DateTime(2000, 1, 1, hour, 0, 0, DateTimeKind.Local);
            var utcTime = localTime.ToUniversalTime();
            return utcTime.Hour;
        }
        #endregion

        /// <summary>
        /// Add schedule
        /// </summary>
        /// <param name="method">what to invoke on schedule</param>
        /// <param name="cronExpr">cron expression</param>
        /// <param name="ignoreMissedTicks">ignore missed ticks(pending schedules)</param>
        /// <param name="jobName">auto set when empty</param>
        /// <returns>QuartzChain instance for chaining</returns>
        public QuartzChain Schedule(Action method, string cronExpr, bool ignoreMissedTicks = false, string jobName = "") {
            
            // An empty name becomes, for example, "Quartz1_3": scheduler number 1, then this
            // instance's third automatic job.
            if(jobName.empty(false)) jobName = $"{JOB_PREFIX}{_schSeqNo}_{Interlocked.Increment(ref _jobSeqNo)}";

            try {
                var job = JobBuilder.Create<QuartzJob>().WithIdentity(jobName)
                    .UsingJobData(new JobDataMap { [ACTION_KEY] = method }).Build();

                string utcCron = CronExprToUtc(cronExpr);
                // The trigger name is the job name plus "_trigger".
                var trigger = TriggerBuilder.Create().WithIdentity(jobName + "_trigger").WithCronSchedule(utcCron, x => {
                    x.InTimeZone(_timeZone);
                    // With the 5000 ms misfire threshold set in Create, DoNothing skips fires
                    // missed by more than that, while FireAndProceed runs one catch-up fire and
                    // then continues the schedule.
                    if (ignoreMissedTicks) x.WithMisfireHandlingInstructionDoNothing();
                    else x.WithMisfireHandlingInstructionFireAndProceed();
                }).Build();

                _schd.ScheduleJob(job, trigger).GetAwaiter().GetResult();

                // The UTC form is logged only when conversion actually changed the expression.
                string log = cronExpr.eqic(utcCron) ? string.Empty : $"[{utcCron} Z] ";
                log += ignoreMissedTicks ? "ignoreMissedTicks" : string.Empty;
                logger.I($"Quartz schedule [{jobName,-10}] [{method.Method.Name,-20}] ({cronExpr,-30}) {log}");
            } catch (Exception ex) {
                // Failures, such as a duplicate job name or a bad cron expression, are logged and
                // not rethrown, so the chain continues and this is returned.
                logger.E($"{cronExpr} {ex}");
            }

            return this;
        }

        public void Unschedule(string jobName) {
            // DeleteJob returns true only when the job existed, so only real removals are logged.
            if(_schd.DeleteJob(new JobKey(jobName)).GetAwaiter().GetResult()) logger.Ictx(jobName);
        }

    }

}
