/*
 * Rebuilds a CourseAnalytics entity from its stored record. Fixed-size arrays in the record hold
 * more slots than are used, so each count field limits how many entries are read. Corner positions
 * are stored flat, with five numbers per corner slot, and are read back as one ChakuCount per
 * slot.
 */
using System.Globalization;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Repository;

public sealed partial class CourseAnalyticsRepository
{
    /// <summary>ToRecord の逆。馬番は 2 桁（"01"）、枠番は 1 桁の文字列に戻す。</summary>
    private static CourseAnalytics ToEntity(CourseAnalyticsRecord r)
    {
        var e = new CourseAnalytics
        {
            RaceDate = r.RaceDateS,
            JyoCD = r.JyoCDS,
            TrackCD = r.TrackCDS,
            Kyori = r.KyoriS,
            CornerPositionRaceCount = r.CornerPositionRaceCount,
        };
        var inv = CultureInfo.InvariantCulture;
        // Only the first UmabanCount slots are valid. Key1 is formatted with "00", so 3 becomes
        // "03".
        for (var i = 0; i < r.UmabanCount; i++)
            e.Umaban.Add((r.Umaban[i].Key1.ToString("00", inv), CountOf(r.Umaban[i])));
        for (var i = 0; i < r.KyakushitsuCount; i++)
            e.Kyakushitsu.Add((r.Kyakushitsu[i].Key1, CountOf(r.Kyakushitsu[i])));
        for (var i = 0; i < r.WakubanKyakushitsuCount; i++)
        {
            var s = r.WakubanKyakushitsu[i];
            // The frame number becomes a plain string (for example 5 becomes "5"), paired with
            // Key2 as it is stored.
            e.WakubanKyakushitsu.Add((s.Key1.ToString(inv), s.Key2, CountOf(s)));
        }
        // Slot i reads flat indices i*5 through i*5+4, so slot 2 reads 10 to 14. The record array
        // must hold at least five values per entity slot.
        for (var i = 0; i < e.CornerPosition.Length; i++)
            e.CornerPosition[i] = new ChakuCount(r.CornerPosition[i * 5], r.CornerPosition[i * 5 + 1],
                r.CornerPosition[i * 5 + 2], r.CornerPosition[i * 5 + 3], r.CornerPosition[i * 5 + 4]);
        return e;
    }
}
