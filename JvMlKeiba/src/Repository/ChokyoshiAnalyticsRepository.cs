/*
 * ChokyoshiAnalytics entities are stored in the computed store's fixed-width records and read
 * back. The record key is the race date joined directly to the trainer code. Save converts each
 * entity with ToRecord and hands the batch to Put. Lookups find an exact key or fall back to the
 * latest earlier date for a trainer. KeepOpen hands back the table's disposable handle for callers
 * doing many operations in a row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Repository
{
    /// <summary>
    /// <see cref="ChokyoshiAnalytics"/> 集計結果のリポジトリ。
    ///
    /// キー: ("RaceDate", "ChokyoshiCode")。
    /// </summary>
    public sealed class ChokyoshiAnalyticsRepository
    {
        private readonly ComputedStore _computed;

        public ChokyoshiAnalyticsRepository(ComputedStore computed) => _computed = computed;

        public int Save(IEnumerable<ChokyoshiAnalytics> list)
            => _computed.ChokyoshiAnalytics.Put(list.Select(ToRecord));

        public ChokyoshiAnalytics? FindByRaceDateAndChokyoshiCode(string raceDate, string chokyoshiCode)
        {
            // The key is a plain concatenation with no separator, for example "20240105" followed
            // by the trainer code.
            var rec = _computed.ChokyoshiAnalytics.Find(string.Concat(raceDate, chokyoshiCode));
            return rec is null ? null : ToEntity(rec.Value);
        }

        public ChokyoshiAnalytics? FindLatestByChokyoshiCode(string chokyoshiCode, string raceDate)
        {
            // An exact race-date hit wins. Otherwise every record for the trainer is scanned and
            // those dated on or before raceDate are kept.
            var exact = FindByRaceDateAndChokyoshiCode(raceDate, chokyoshiCode);
            if (exact is not null) return exact;
            // ByChokyoshi はキー順に並ぶので、RaceDate 昇順で末尾が最新
            var asOf = _computed.ChokyoshiAnalytics.ScanBy("ByChokyoshi", chokyoshiCode)
                .Where(r => string.CompareOrdinal(r.RaceDateS, raceDate) <= 0).ToList();
            // Example: records dated 20240101, 20240201 and 20240301 with raceDate 20240215 leave
            // the first two, so 20240201 is returned. If no record is that early, the result is
            // null.
            return asOf.Count == 0 ? null : ToEntity(asOf[^1]);
        }

        public long Count() => _computed.ChokyoshiAnalytics.Count();

        public bool AnyOnRaceDate(string raceDate) => _computed.ChokyoshiAnalytics.Any(raceDate);

        public IDisposable KeepOpen() => _computed.ChokyoshiAnalytics.KeepOpen();

        private static ChokyoshiAnalyticsRecord ToRecord(ChokyoshiAnalytics e)
        {
            var r = new ChokyoshiAnalyticsRecord();
            // The codes go into fixed-size ASCII spans inside the record.
            FixedAscii.Write(r.RaceDate.AsSpan(), e.RaceDate);
            FixedAscii.Write(r.ChokyoshiCode.AsSpan(), e.ChokyoshiCode);
            // This throws OverflowException for any count outside the ushort range, so one bad
            // entity makes the whole Save call fail.
            CountsCopy.Write(e.Groups, r.Counts.AsSpan());
            return r;
        }

        private static ChokyoshiAnalytics ToEntity(ChokyoshiAnalyticsRecord r)
        {
            var e = new ChokyoshiAnalytics
            {
                RaceDate = r.RaceDateS,
                ChokyoshiCode = r.ChokyoshiCodeS,
            };
            // The number of groups read is set by the length of e.Groups as the entity builds it.
            CountsCopy.Read(r.Counts.AsSpan(), e.Groups);
            return e;
        }
    }
}
