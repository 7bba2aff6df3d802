/*
 * ChokyoshiKishuAnalytics entities, keyed by race date, trainer code and jockey code, are stored
 * in and read from the computed store. Save packs each entity into a record. The lookup rebuilds
 * the entity from an exact three-part key, and KeepOpen returns the table's disposable handle.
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
    /// <see cref="ChokyoshiKishuAnalytics"/> 集計結果のリポジトリ。
    ///
    /// キー: ("RaceDate", "ChokyoshiCode", "KishuCode")。
    /// </summary>
    public sealed class ChokyoshiKishuAnalyticsRepository
    {
        private readonly ComputedStore _computed;

        public ChokyoshiKishuAnalyticsRepository(ComputedStore computed) => _computed = computed;

        public int Save(IEnumerable<ChokyoshiKishuAnalytics> list)
            => _computed.ChokyoshiKishuAnalytics.Put(list.Select(ToRecord));

        public ChokyoshiKishuAnalytics? FindByRaceDateAndKumi(string raceDate, string chokyoshiCode, string kishuCode)
        {
            // The three parts are concatenated in order with no separator: race date, then trainer
            // code, then jockey code.
            var rec = _computed.ChokyoshiKishuAnalytics.Find(string.Concat(raceDate, chokyoshiCode, kishuCode));
            return rec is null ? null : ToEntity(rec.Value);
        }

        public long Count() => _computed.ChokyoshiKishuAnalytics.Count();

        public IDisposable KeepOpen() => _computed.ChokyoshiKishuAnalytics.KeepOpen();

        private static ChokyoshiKishuAnalyticsRecord ToRecord(ChokyoshiKishuAnalytics e)
        {
            var r = new ChokyoshiKishuAnalyticsRecord();
            FixedAscii.Write(r.RaceDate.AsSpan(), e.RaceDate);
            FixedAscii.Write(r.ChokyoshiCode.AsSpan(), e.ChokyoshiCode);
            // The jockey code is the one field this record has beyond the trainer analytics
            // record, and it is written into its own fixed ASCII span.
            FixedAscii.Write(r.KishuCode.AsSpan(), e.KishuCode);
            CountsCopy.Write(e.Groups, r.Counts.AsSpan());
            return r;
        }

        private static ChokyoshiKishuAnalytics ToEntity(ChokyoshiKishuAnalyticsRecord r)
        {
            var e = new ChokyoshiKishuAnalytics
            {
                RaceDate = r.RaceDateS,
                ChokyoshiCode = r.ChokyoshiCodeS,
                KishuCode = r.KishuCodeS,
            };
            // The counts are unpacked five values per group into the entity's own Groups array.
            CountsCopy.Read(r.Counts.AsSpan(), e.Groups);
            return e;
        }
    }
}
