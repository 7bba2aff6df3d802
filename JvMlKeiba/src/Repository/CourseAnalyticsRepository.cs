/*
 * Converts course statistics between domain entities and fixed-width records in the computed
 * store, keyed by race date, place code, track code and distance. ToRecord writes the four key
 * strings into fixed ASCII fields, packs three keyed count lists into fixed slot arrays through
 * WriteSlots, and flattens the corner-position counts into groups of five ushorts. Counts outside
 * 0–65535, slot keys above 255 and lists longer than their slot array throw instead of being
 * truncated. Lookups pass either a full key or a race-date prefix to the store and map the records
 * back with ToEntity.
 */
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Repository;

/// <summary>
/// コース別統計の Repository。
///
/// コース別統計は派生データ（ComputedStore）に置く。
/// キーはレース日＋場コード＋トラックコード＋距離。
/// </summary>
public sealed partial class CourseAnalyticsRepository
{
    private readonly ComputedStore _computed;

    public CourseAnalyticsRepository(ComputedStore computed) =>
        _computed = computed;

    /// <summary>
    /// Returns whatever count Put reports for the converted records.
    /// </summary>
    public int Save(IEnumerable<CourseAnalytics> list) =>
        _computed.CourseAnalytics.Put(list.Select(ToRecord));

    public CourseAnalytics? FindByCourse(string raceDate, string jyoCD, string trackCD, string kyori)
    {
        // The lookup key is the four strings joined with no separator, so it matches only when
        // each part has the same width it had when saved.
        CourseAnalyticsRecord? record = _computed.CourseAnalytics.Find(raceDate + jyoCD + trackCD + kyori);
        // Find yields a nullable struct, so Value is read only after the null check.
        return record is null ? null : ToEntity(record.Value);
    }

    public List<CourseAnalytics> FindByRaceDate(string raceDate) =>
        _computed.CourseAnalytics.Scan(raceDate).Select(ToEntity).ToList();

    // ---- 件数 / 読み取りの保持 ----

    /// <summary>レコード件数。</summary>
    public long Count() =>
        _computed.CourseAnalytics.Count();

    /// <summary>読み取りを開いたままにする。Dispose するまで保持する。</summary>
    public IDisposable KeepOpen() =>
        _computed.CourseAnalytics.KeepOpen();

    private static CourseAnalyticsRecord ToRecord(CourseAnalytics e)
    {
        var r = new CourseAnalyticsRecord();
        FixedAscii.Write(r.RaceDate.AsSpan(), e.RaceDate);
        FixedAscii.Write(r.JyoCD.AsSpan(), e.JyoCD);
        FixedAscii.Write(r.TrackCD.AsSpan(), e.TrackCD);
        FixedAscii.Write(r.Kyori.AsSpan(), e.Kyori);

        Span<CourseSlot> umaban = r.Umaban.AsSpan();
        // Horse-number codes are parsed into Key1, and Key2 stays 0 because this list has a single
        // key.
        r.UmabanCount = WriteSlots(umaban,
            e.Umaban.Select(x => (Key1: Digits(x.Umaban), Key2: 0, x.Counts)).ToList(), "馬番");
        Span<CourseSlot> kyaku = r.Kyakushitsu.AsSpan();
        r.KyakushitsuCount = WriteSlots(kyaku,
            e.Kyakushitsu.Select(x => (Key1: x.Kyakushitsu, Key2: 0, x.Counts)).ToList(), "脚質");
        Span<CourseSlot> wakuKyaku = r.WakubanKyakushitsu.AsSpan();
        // Here Key1 holds the number parsed from x.Umaban and Key2 holds the running-style value,
        // so both keys must fit in a byte.
        r.WakubanKyakushitsuCount = WriteSlots(wakuKyaku,
            e.WakubanKyakushitsu.Select(x => (Key1: Digits(x.Umaban), Key2: x.Kyakushitsu, x.Counts)).ToList(), "枠番＋脚質");

        r.CornerPositionRaceCount = e.CornerPositionRaceCount;
        // Corner i occupies five consecutive ushorts in the order Total, Chaku1, Chaku2, Chaku3,
        // Chakugai; for example, corner 2 fills c[10] through c[14]. The entity's corner array
        // must therefore fit in a fifth of the span.
        Span<ushort> c = r.CornerPosition.AsSpan();
        for (var i = 0; i < e.CornerPosition.Length; i++)
        {
            ChakuCount x = e.CornerPosition[i];
            c[i * 5] = U(x.Total);
            c[i * 5 + 1] = U(x.Chaku1);
            c[i * 5 + 2] = U(x.Chaku2);
            c[i * 5 + 3] = U(x.Chaku3);
            c[i * 5 + 4] = U(x.Chakugai);
        }
        return r;
    }

    /// <summary>
    /// Copies the items in order into the leading slots and returns how many were used; for
    /// example, three items fill slots 0–2 and return 3. Slots past that count are left as the
    /// record created them. A list longer than the span throws, with the list's name in the
    /// message, and a key above 255 fails the checked cast.
    /// </summary>
    private static byte WriteSlots(Span<CourseSlot> slots, List<(int Key1, int Key2, ChakuCount Count)> items, string what)
    {
        if (items.Count > slots.Length)
        {
            throw new InvalidOperationException($"コース別統計の{what}が多すぎます: {items.Count}");
        }
        for (var i = 0; i < items.Count; i++)
        {
            (int key1, int key2, ChakuCount count) = items[i];
            slots[i] = new CourseSlot
            {
                Key1 = checked((byte)key1),
                Key2 = checked((byte)key2),
                Total = U(count.Total),
                Chaku1 = U(count.Chaku1),
                Chaku2 = U(count.Chaku2),
                Chaku3 = U(count.Chaku3),
                Chakugai = U(count.Chakugai),
            };
        }
        return (byte)items.Count;
    }

    /// <summary>
    /// Rebuilds a ChakuCount from one slot, which reverses the per-slot conversion done in
    /// WriteSlots.
    /// </summary>
    private static ChakuCount CountOf(CourseSlot s) =>
        new(s.Total, s.Chaku1, s.Chaku2, s.Chaku3, s.Chakugai);

    // 桁保持コードは必ず数字（符号や空白は許さない）なので数値化する
    private static int Digits(string code) =>
        int.Parse(code, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Narrows a count to ushort and throws for negative values or values above 65535 rather than
    /// wrapping them; for example, 65535 passes and 70000 throws.
    /// </summary>
    private static ushort U(int v) =>
        v is < 0 or > ushort.MaxValue
            ? throw new OverflowException($"統計の数が範囲外です: {v}")
            : (ushort)v;
}
