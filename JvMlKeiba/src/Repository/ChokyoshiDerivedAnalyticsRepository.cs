/*
 * ChokyoshiDerivedAnalytics entities are persisted with the same two-part key as the plain trainer
 * analytics: race date followed by trainer code. Entities go through ToRecord into the table's Put
 * and come back through ToEntity on an exact-key Find. The only other operations are a count and a
 * keep-open handle. This file also holds CountsCopy, the helper all these analytics repositories
 * use to pack ChakuCount groups into a flat ushort span of five values per group and unpack them
 * again.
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
    /// <see cref="ChokyoshiDerivedAnalytics"/> のリポジトリ。
    ///
    /// キー: ("RaceDate", "ChokyoshiCode") — ChokyoshiAnalytics と同じ。
    /// </summary>
    public sealed class ChokyoshiDerivedAnalyticsRepository
    {
        private readonly ComputedStore _computed;

        public ChokyoshiDerivedAnalyticsRepository(ComputedStore computed) => _computed = computed;

        public int Save(IEnumerable<ChokyoshiDerivedAnalytics> list)
            => _computed.ChokyoshiDerivedAnalytics.Put(list.Select(ToRecord));

        public ChokyoshiDerivedAnalytics? FindByRaceDateAndChokyoshiCode(string raceDate, string chokyoshiCode)
        {
            // The key is the race date followed directly by the trainer code. There is no
            // latest-date fallback here; a miss returns null.
            var rec = _computed.ChokyoshiDerivedAnalytics.Find(string.Concat(raceDate, chokyoshiCode));
            return rec is null ? null : ToEntity(rec.Value);
        }

        public long Count() => _computed.ChokyoshiDerivedAnalytics.Count();

        public IDisposable KeepOpen() => _computed.ChokyoshiDerivedAnalytics.KeepOpen();

        private static ChokyoshiDerivedAnalyticsRecord ToRecord(ChokyoshiDerivedAnalytics e)
        {
            var r = new ChokyoshiDerivedAnalyticsRecord();
            FixedAscii.Write(r.RaceDate.AsSpan(), e.RaceDate);
            FixedAscii.Write(r.ChokyoshiCode.AsSpan(), e.ChokyoshiCode);
            // Counts outside 0..65535 throw here, before anything is stored.
            CountsCopy.Write(e.Groups, r.Counts.AsSpan());
            return r;
        }

        private static ChokyoshiDerivedAnalytics ToEntity(ChokyoshiDerivedAnalyticsRecord r)
        {
            var e = new ChokyoshiDerivedAnalytics
            {
                RaceDate = r.RaceDateS,
                ChokyoshiCode = r.ChokyoshiCodeS,
            };
            CountsCopy.Read(r.Counts.AsSpan(), e.Groups);
            return e;
        }
    }

    /// <summary>
    /// <see cref="ChakuCount"/> 群 ⇔ <c>ushort</c> のスパン（1 群 5 値の固定並び）の変換。
    /// </summary>
    internal static class CountsCopy
    {
        /// <summary>
        /// Group i fills indices i*5 through i*5+4 in the order Total, Chaku1, Chaku2, Chaku3,
        /// Chakugai; group 2 therefore uses indices 10 to 14. The span must hold at least five
        /// values per group or indexing throws.
        /// </summary>
        public static void Write(ChakuCount[] groups, Span<ushort> counts)
        {
            for (var i = 0; i < groups.Length; i++)
            {
                var g = groups[i];
                counts[i * 5] = U(g.Total);
                counts[i * 5 + 1] = U(g.Chaku1);
                counts[i * 5 + 2] = U(g.Chaku2);
                counts[i * 5 + 3] = U(g.Chaku3);
                counts[i * 5 + 4] = U(g.Chakugai);
            }
        }

        /// <summary>
        /// The loop runs over groups.Length, not the span length, and replaces each slot with a new
        /// ChakuCount built from its five values in the same order that Write used.
        /// </summary>
        public static void Read(ReadOnlySpan<ushort> counts, ChakuCount[] groups)
        {
            for (var i = 0; i < groups.Length; i++)
                groups[i] = new ChakuCount(counts[i * 5], counts[i * 5 + 1], counts[i * 5 + 2], counts[i * 5 + 3], counts[i * 5 + 4]);
        }

        private static ushort U(int v)
        {
            // Out-of-range values are rejected instead of wrapped. A count of 70000 throws here
            // rather than being stored as 4464, and a negative count throws as well.
            if (v is < 0 or > ushort.MaxValue)
                throw new OverflowException($"統計の数が範囲外です: {v}");
            return (ushort)v;
        }
    }
}
