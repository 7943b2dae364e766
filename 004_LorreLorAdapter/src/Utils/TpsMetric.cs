namespace LorreLor.Adapter.Utils;

using Dalravik.Logging;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;

/// <summary>
/// Counts timings in a ring of one-second buckets covering the last hour, keyed by
/// "service:category".
/// </summary>
public sealed class TpsMetric
{
    // 1시간 데이터 Bucket 생성
    private const int RetentionSeconds = 3600;

    private readonly ConcurrentDictionary<string, MetricData> _metrics
        = new ConcurrentDictionary<string, MetricData>(StringComparer.Ordinal);

    public static Logger logTps = Logger.GetLogger("tps");
    /// <summary>
    /// 서비스/분류별 처리시간 측정 타이머를 시작합니다.
    /// </summary>
    /// 
    /// <param name="serviceName">
    /// 집계 대상 서비스 또는 기능 이름입니다.
    /// 예: "ECimService"
    /// </param>
    /// <param name="category">
    /// 집계 항목 분류입니다.
    /// 예: "Logic", "Database"
    /// </param>
    public TpsTimer Measure(string serviceName, string category)
    {
        return new TpsTimer(GetMetric(serviceName, category));
    }

    /// <summary>
    /// 최근 seconds 동안의 TPS, 평균 처리시간, 최대 처리시간을 계산합니다.
    /// </summary>
    public TpsSnapshot Get(string serviceName, string category, int seconds)
    {
        return GetMetric(serviceName, category).GetSnapshot(seconds);
    }

    /// <summary>
    /// 최근 1분 TPS 및 처리시간 조회
    /// </summary>
    public TpsSnapshot Last1Minute(string serviceName, string category)
    {
        return Get(serviceName, category, 60);
    }

    /// <summary>
    /// 최근 1시간 TPS 및 처리시간 조회
    /// </summary>
    public TpsSnapshot Last1Hour(string serviceName, string category)
    {
        return Get(serviceName, category, RetentionSeconds);
    }

    private MetricData GetMetric(string serviceName, string category)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            throw new ArgumentException("serviceName is required.", nameof(serviceName));
        }
        if (string.IsNullOrWhiteSpace(category))
        {
            throw new ArgumentException("category is required.", nameof(category));
        }

        string key = serviceName + ":" + category;

        // GetOrAdd may run the factory twice under a race, but only one MetricData instance is
        // ever stored.
        return _metrics.GetOrAdd(
            key,
            _ => new MetricData()
        );
    }

    /// <summary>
    /// Wraps the second into the ring; seconds exactly 3600 apart share one slot, and the stored
    /// Second tells them apart.
    /// </summary>
    private static int GetIndex(long second)
    {
        return (int)(second % RetentionSeconds);
    }

    /// <summary>
    /// Unix Timestamp를 초 단위 Second로 반환.
    /// </summary>
    private static long GetCurrentSecond()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    // 시간 (초)별 집계를 통한 TPS 계산 로직 제공
    // 목적: 실시간 대용량 로그 부하 없이 안정적으로 TPS 산출
    // 방식: Unix Epoch Time(1970-01-01T00:00:00Z) 기준 UTC 초 단위 Bucket 집계
    // 장점:
    // 1. Cross-System 동기화 용이
    // 2. Timezone 변경 영향 제거
    internal sealed class MetricData
    {
        private readonly MetricBucket[] _buckets = new MetricBucket[RetentionSeconds];
        // GetSnapshot에서 buckets 항목을 조회중, 
        // 메시지 receive에서 해당 buccket이 생성됨 상황 방지
        private readonly object _sync = new object();

        /// <summary>
        /// 처리 소요 시간을 Stopwatch 틱 정수로 수신 (float 실수 연산 미사용)
        /// </summary>
        public void Record(long stopwatchTicks)
        {
            long current = GetCurrentSecond();
            int index = GetIndex(current);

            lock (_sync)
            {
                MetricBucket bucket = _buckets[index];

                // 1시간 등록된 Second가 도래하는 경우 bucket 셧다운
                if (bucket == null || bucket.Second != current)
                {
                    bucket = new MetricBucket
                    {
                        Second = current
                    };

                    _buckets[index] = bucket;
                }

                bucket.Count++;
                bucket.TotalStopwatchTicks += stopwatchTicks;

                if (stopwatchTicks > bucket.MaxStopwatchTicks)
                {
                    bucket.MaxStopwatchTicks = stopwatchTicks;
                }
            }
        }

        public TpsSnapshot GetSnapshot(int seconds)
        {
            // seconds must be positive; values above the retention window are capped at 3600.
            if (seconds <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(seconds));
            }

            if (seconds > RetentionSeconds)
            {
                seconds = RetentionSeconds;
            }

            // 현재 초는 아직 처리 중일 수 있으므로 직전 완료 초까지만 집계
            long to = GetCurrentSecond() - 1;
            // For example, with the clock at 1000 and seconds=10, the window is 990..999.
            long from = to - seconds + 1;

            long count = 0;
            long totalTicks = 0;
            long maxTicks = 0;
            
            logTps.I($"Snapshot={seconds} from={from} to={to}");

            lock (_sync)
            {
                for (int offset = 0; offset < seconds; offset++)
                {
                    long targetSecond = from + offset;
                    int index = GetIndex(targetSecond);
                    MetricBucket bucket = _buckets[index];

                    // Empty slots, and slots overwritten by a different second, are skipped, so
                    // idle seconds count as zero.
                    if (bucket == null || bucket.Second != targetSecond)
                    {
                        continue;
                    }

                    count += bucket.Count;
                    totalTicks += bucket.TotalStopwatchTicks;

                    if (bucket.MaxStopwatchTicks > maxTicks)
                    {
                        maxTicks = bucket.MaxStopwatchTicks;
                    }
                }
            }

            if (count == 0)
            {
                return TpsSnapshot.Empty(seconds);
            }

            // Ticks are converted to milliseconds; for example, 3 records totalling 30,000 ticks
            // at a 10,000,000 Hz frequency give an average of 1 ms.
            double avgMs = ((double)totalTicks / (double)count) * 1000.0 / (double)Stopwatch.Frequency;
            double maxMs = (double)maxTicks * 1000.0 / (double)Stopwatch.Frequency;
            // Divides by the full window length, not by the number of active seconds; for example,
            // 120 calls over 60 s gives 2.00 TPS.
            double tps = (double)count / (double)seconds;

            return new TpsSnapshot
            {
                Count = count,
                Tps = tps,
                AverageMs = avgMs,
                MaxMs = maxMs,
                Seconds = seconds
            };
        }
    }

    private sealed class MetricBucket
    {
        public long Second;
        public long Count;
        public long TotalStopwatchTicks;
        public long MaxStopwatchTicks;
    }

    public sealed class TpsSnapshot
    {
        public long Count { get; internal set; }
        public double Tps { get; internal set; }
        public double AverageMs { get; internal set; }
        public double MaxMs { get; internal set; }
        public int Seconds { get; internal set; }

        internal static TpsSnapshot Empty(int seconds)
        {
            return new TpsSnapshot
            {
                Seconds = seconds
            };
        }

        public override string ToString()
        {
            return $"Count={Count:N0}, "
                 + $"TPS={Tps:N2}, "
                 + $"Avg={AverageMs:N2}ms, "
                 + $"Max={MaxMs:N2}ms";
        }
    }
}

/// <summary>
/// Create it through TpsMetric.Measure; dispose it exactly once, since each Dispose records a
/// sample again.
/// </summary>
public readonly struct TpsTimer : IDisposable
{
    private readonly TpsMetric.MetricData _metricData;
    private readonly long _startTimestamp;

    public double ElapsedMilliseconds => (Stopwatch.GetTimestamp() - _startTimestamp) / (double)Stopwatch.Frequency * 1000;

    internal TpsTimer(TpsMetric.MetricData metricData)
    {
        _metricData = metricData;
        _startTimestamp = Stopwatch.GetTimestamp();
    }

    public void Dispose()
    {
        // A default-constructed timer has no metric and records nothing.
        if (_metricData == null) return;
        long elapsed = Stopwatch.GetTimestamp() - _startTimestamp;
        _metricData.Record(elapsed);
    }
}
