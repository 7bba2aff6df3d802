/*
 * Saves per-race, per-horse derived features into the computed store's RaceUmaDerived table and
 * reads them back as entities. Save runs each entity through ToRecord before Put, and each Find
 * method runs each scanned record through ToEntity, so the two converters must stay
 * field-for-field mirrors. Nullable numbers are encoded with sentinels by the paired I, F and D
 * overloads, and strings go into fixed-width ASCII fields. On read, a HasPrev byte decides whether
 * most previous-race strings are kept.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Repository;

/// <summary>
/// レース馬派生特徴量ストア (キー: RaceCode+UmaCode) のリポジトリ。
/// 不在フィールドはストア上で int.MinValue / -1 / NaN として格納し、読み出し時に null へ戻す。
/// </summary>
public sealed class RaceUmaDerivedRepository
{
    /// <summary>
    /// Holder of the computed tables; this repository touches only its RaceUmaDerived table.
    /// </summary>
    readonly ComputedStore _computed;

    public RaceUmaDerivedRepository(ComputedStore computed)
    {
        _computed = computed;
    }

    /// <summary>
    /// Select is lazy, so ToRecord runs as Put enumerates the sequence, and Put's count comes back
    /// unchanged.
    /// </summary>
    public int Save(IEnumerable<RaceUmaDerived> list) =>
        _computed.RaceUmaDerived.Put(list.Select(ToRecord));

    /// <summary>
    /// Scan matches by key prefix, so the full race code returns every horse of that race, each
    /// rebuilt with ToEntity.
    /// </summary>
    public List<RaceUmaDerived> FindByRaceCode(RaceCode raceCode) =>
        _computed.RaceUmaDerived.Scan(raceCode.Value).Select(ToEntity).ToList();

    /// <summary>レースコード前方一致で走査する。</summary>
    public List<RaceUmaDerived> FindByRaceCodePrefix(string prefix) =>
        _computed.RaceUmaDerived.Scan(prefix).Select(ToEntity).ToList();

    /// <summary>馬コードで走査 (ByUma インデックス経由)。</summary>
    public List<RaceUmaDerived> FindByUmaCode(string umaCode) =>
        _computed.RaceUmaDerived.ScanBy("ByUma", umaCode).Select(ToEntity).ToList();

    /// <summary>
    /// Takes no key, unlike the Find methods.
    /// </summary>
    public long Count() => _computed.RaceUmaDerived.Count();

    /// <summary>そのレース日のレコードが1件でも存在するか。</summary>
    public bool AnyOnRaceDate(string raceDate) => _computed.RaceUmaDerived.Any(raceDate);

    /// <summary>
    /// The handle comes straight from the table's KeepOpen; the caller owns it and must dispose it.
    /// </summary>
    public IDisposable KeepOpen() => _computed.RaceUmaDerived.KeepOpen();

    // ---- フィールド変換 ----
    // null (値不在) は int なら int.MinValue、フラグ (sbyte) なら -1、double なら NaN で表す。

    static int I(int? v) => v ?? int.MinValue;
    /// <summary>
    /// Reverse of the overload above: int.MinValue is reserved for absent and reads back as null.
    /// Example: null becomes int.MinValue and then null again, while 320 stays 320 both ways.
    /// </summary>
    static int? I(int v) => v == int.MinValue ? null : v;
    /// <summary>
    /// Flags and small codes are narrowed to sbyte, so a value must fit -128..127 and must not be
    /// -1, which is reserved for absent. Example: 3 stores as 3, and null stores as -1.
    /// </summary>
    static sbyte F(int? v) => v.HasValue ? (sbyte)v.Value : (sbyte)-1;
    /// <summary>
    /// Any stored -1 becomes null; every other byte widens back to int unchanged.
    /// </summary>
    static int? F(sbyte v) => v == -1 ? null : v;
    /// <summary>
    /// NaN marks an absent double.
    /// </summary>
    static double D(double? v) => v ?? double.NaN;
    /// <summary>
    /// Any NaN reads back as null, whatever produced it.
    /// </summary>
    static double? D(double v) => double.IsNaN(v) ? null : v;

    /// <summary>
    /// Builds a store record field by field, passing each nullable field through the sentinel
    /// overload that matches its storage width. Every field added here needs its mirror in
    /// ToEntity, or it silently comes back as its default.
    /// </summary>
    static RaceUmaDerivedRecord ToRecord(RaceUmaDerived e)
    {
        // HasPrev is set from PrevChakujun alone. When PrevChakujun is null, HasPrev is 0 and
        // ToEntity returns null for every previous-race string it gates, even if PrevNinki or the
        // others held text. The Total* counts are copied with no sentinel, so storage has no
        // absent state for them.
        var rec = new RaceUmaDerivedRecord
        {
            DaysSinceLastRace = I(e.DaysSinceLastRace),
            Yasumiake = F(e.Yasumiake),
            YasumiakeLong = F(e.YasumiakeLong),
            YasumiakeVeryLong = F(e.YasumiakeVeryLong),
            RotationCategory = F(e.RotationCategory),
            KishuChanged = F(e.KishuChanged),
            ChokyoshiChanged = F(e.ChokyoshiChanged),
            TrackChanged = F(e.TrackChanged),
            KyoriDiff = I(e.KyoriDiff),
            GradeJoukenChanged = F(e.GradeJoukenChanged),
            BlinkerChanged = F(e.BlinkerChanged),
            SexChanged = F(e.SexChanged),
            HinbaOnlyToMixed = F(e.HinbaOnlyToMixed),
            MixedToHinbaOnly = F(e.MixedToHinbaOnly),
            TokubetsuToHiraba = F(e.TokubetsuToHiraba),
            HirabaToTokubetsu = F(e.HirabaToTokubetsu),
            Pci = D(e.Pci),
            Pci3 = D(e.Pci3),
            Rpci = D(e.Rpci),
            HasPrev = (byte)(e.PrevChakujun is not null ? 1 : 0),
            PrevKyakushitsu = F(e.PrevKyakushitsu),
            TotalRaceCount = e.TotalRaceCount,
            TotalWinCount = e.TotalWinCount,
            TotalRentaiCount = e.TotalRentaiCount,
            TotalFukushoCount = e.TotalFukushoCount,
            SameKyoriRangeCount = I(e.SameKyoriRangeCount),
            SameKyoriRangeWinCount = I(e.SameKyoriRangeWinCount),
            SameKyoriRangeFukushoCount = I(e.SameKyoriRangeFukushoCount),
            SameJoukenCount = I(e.SameJoukenCount),
            SameJoukenFukushoCount = I(e.SameJoukenFukushoCount),
            SameJouken3NinkiCount = I(e.SameJouken3NinkiCount),
            KishuTotalRaceCount = I(e.KishuTotalRaceCount),
            KishuConsecutiveRaceCount = I(e.KishuConsecutiveRaceCount),
            TanshukuShocker = F(e.TanshukuShocker),
            IsFirstTrack = F(e.IsFirstTrack),
            IsFirstPlace = F(e.IsFirstPlace),
            IsFirstPlaceOnTrack = F(e.IsFirstPlaceOnTrack),
            IsFirstKyoriOnTrack = F(e.IsFirstKyoriOnTrack),
            IsFirstDirectionOnTrack = F(e.IsFirstDirectionOnTrack),
            IsLongestKyoriOnTrack = F(e.IsLongestKyoriOnTrack),
            IsShortestKyoriOnTrack = F(e.IsShortestKyoriOnTrack),
            Kyakushitsu = F(e.Kyakushitsu),
            HighPaceSenko = F(e.HighPaceSenko),
            SlowPaceOikomi = F(e.SlowPaceOikomi),
            HighPaceDisadvantage = F(e.HighPaceDisadvantage),
            SlowPaceDisadvantage = F(e.SlowPaceDisadvantage),
            PaceLevel = F(e.PaceLevel),
            KishuSamePlaceTrackKyoriTotal = I(e.KishuSamePlaceTrackKyoriTotal),
            KishuSamePlaceTrackKyoriChaku1 = I(e.KishuSamePlaceTrackKyoriChaku1),
            KishuSamePlaceTrackKyoriChaku2 = I(e.KishuSamePlaceTrackKyoriChaku2),
            KishuSamePlaceTrackKyoriChaku3 = I(e.KishuSamePlaceTrackKyoriChaku3),
            KishuSamePlaceTrackKyoriChakugai = I(e.KishuSamePlaceTrackKyoriChakugai),
            Corner1InnerOrder = F(e.Corner1InnerOrder),
            Corner2InnerOrder = F(e.Corner2InnerOrder),
            Corner3InnerOrder = F(e.Corner3InnerOrder),
            Corner4InnerOrder = F(e.Corner4InnerOrder),
            Corner1AbreastCount = F(e.Corner1AbreastCount),
            Corner2AbreastCount = F(e.Corner2AbreastCount),
            Corner3AbreastCount = F(e.Corner3AbreastCount),
            Corner4AbreastCount = F(e.Corner4AbreastCount),
            KinryoAvg = D(e.KinryoAvg),
            KinryoAvgDiff = D(e.KinryoAvgDiff)
        };
        // Codes and dates are written after the initializer, each through a span over its
        // fixed-width byte field in rec.
        FixedAscii.Write(rec.RaceCode.AsSpan(), e.RaceCode.Value);
        FixedAscii.Write(rec.UmaCode.AsSpan(), e.UmaCode);
        FixedAscii.Write(rec.RaceDate.AsSpan(), e.RaceDate);
        // Previous-race strings are written whether or not HasPrev is set; on read, HasPrev
        // decides whether they are used.
        FixedAscii.Write(rec.PrevChakujun.AsSpan(), e.PrevChakujun);
        FixedAscii.Write(rec.PrevNinki.AsSpan(), e.PrevNinki);
        FixedAscii.Write(rec.PrevOdds.AsSpan(), e.PrevOdds);
        FixedAscii.Write(rec.PrevTime.AsSpan(), e.PrevTime);
        FixedAscii.Write(rec.PrevAgari.AsSpan(), e.PrevAgari);
        FixedAscii.Write(rec.PrevTimeDiff.AsSpan(), e.PrevTimeDiff);
        FixedAscii.Write(rec.PrevCorner3.AsSpan(), e.PrevCorner3);
        FixedAscii.Write(rec.PrevCorner4.AsSpan(), e.PrevCorner4);
        FixedAscii.Write(rec.PrevJoukenCode.AsSpan(), e.PrevJoukenCode);
        FixedAscii.Write(rec.PrevGradeCode.AsSpan(), e.PrevGradeCode);
        // PrevRaceCode is written like the others, but ToEntity reads it back without the HasPrev
        // gate.
        FixedAscii.Write(rec.PrevRaceCode.AsSpan(), e.PrevRaceCode);
        return rec;
    }

    /// <summary>
    /// Inverse of ToRecord: each sentinel becomes null again through the matching overload, and
    /// fixed-width fields are read back as strings.
    /// </summary>
    static RaceUmaDerived ToEntity(RaceUmaDerivedRecord r)
    {
        // HasPrev is compared to 1 exactly, so any other stored byte counts as no previous race.
        var hasPrev = r.HasPrev == 1;
        // Gate for previous-race strings: it returns s only when the record had a previous race,
        // else null. Example: HasPrev 0 with stored PrevOdds text gives PrevOdds null.
        string? P(string s) => hasPrev ? s : null;
        // RaceCode and UmaCode come from the record's string accessors rather than
        // FixedAscii.Read. PrevKyakushitsu goes through F instead of P, and PrevRaceCode skips P,
        // so both can be non-null when HasPrev is 0.
        return new RaceUmaDerived
        {
            RaceCode = new RaceCode(r.RaceCodeS),
            UmaCode = r.UmaCodeS,
            RaceDate = FixedAscii.Read(r.RaceDate.AsSpan()),
            DaysSinceLastRace = I(r.DaysSinceLastRace),
            Yasumiake = F(r.Yasumiake),
            YasumiakeLong = F(r.YasumiakeLong),
            YasumiakeVeryLong = F(r.YasumiakeVeryLong),
            RotationCategory = F(r.RotationCategory),
            KishuChanged = F(r.KishuChanged),
            ChokyoshiChanged = F(r.ChokyoshiChanged),
            TrackChanged = F(r.TrackChanged),
            KyoriDiff = I(r.KyoriDiff),
            GradeJoukenChanged = F(r.GradeJoukenChanged),
            BlinkerChanged = F(r.BlinkerChanged),
            SexChanged = F(r.SexChanged),
            HinbaOnlyToMixed = F(r.HinbaOnlyToMixed),
            MixedToHinbaOnly = F(r.MixedToHinbaOnly),
            TokubetsuToHiraba = F(r.TokubetsuToHiraba),
            HirabaToTokubetsu = F(r.HirabaToTokubetsu),
            Pci = D(r.Pci),
            Pci3 = D(r.Pci3),
            Rpci = D(r.Rpci),
            PrevChakujun = P(FixedAscii.Read(r.PrevChakujun.AsSpan())),
            PrevNinki = P(FixedAscii.Read(r.PrevNinki.AsSpan())),
            PrevOdds = P(FixedAscii.Read(r.PrevOdds.AsSpan())),
            PrevTime = P(FixedAscii.Read(r.PrevTime.AsSpan())),
            PrevAgari = P(FixedAscii.Read(r.PrevAgari.AsSpan())),
            PrevTimeDiff = P(FixedAscii.Read(r.PrevTimeDiff.AsSpan())),
            PrevCorner3 = P(FixedAscii.Read(r.PrevCorner3.AsSpan())),
            PrevCorner4 = P(FixedAscii.Read(r.PrevCorner4.AsSpan())),
            PrevKyakushitsu = F(r.PrevKyakushitsu),
            PrevJoukenCode = P(FixedAscii.Read(r.PrevJoukenCode.AsSpan())),
            PrevGradeCode = P(FixedAscii.Read(r.PrevGradeCode.AsSpan())),
            TotalRaceCount = r.TotalRaceCount,
            TotalWinCount = r.TotalWinCount,
            TotalRentaiCount = r.TotalRentaiCount,
            TotalFukushoCount = r.TotalFukushoCount,
            SameKyoriRangeCount = I(r.SameKyoriRangeCount),
            SameKyoriRangeWinCount = I(r.SameKyoriRangeWinCount),
            SameKyoriRangeFukushoCount = I(r.SameKyoriRangeFukushoCount),
            SameJoukenCount = I(r.SameJoukenCount),
            SameJoukenFukushoCount = I(r.SameJoukenFukushoCount),
            SameJouken3NinkiCount = I(r.SameJouken3NinkiCount),
            KishuTotalRaceCount = I(r.KishuTotalRaceCount),
            KishuConsecutiveRaceCount = I(r.KishuConsecutiveRaceCount),
            TanshukuShocker = F(r.TanshukuShocker),
            IsFirstTrack = F(r.IsFirstTrack),
            IsFirstPlace = F(r.IsFirstPlace),
            IsFirstPlaceOnTrack = F(r.IsFirstPlaceOnTrack),
            IsFirstKyoriOnTrack = F(r.IsFirstKyoriOnTrack),
            IsFirstDirectionOnTrack = F(r.IsFirstDirectionOnTrack),
            IsLongestKyoriOnTrack = F(r.IsLongestKyoriOnTrack),
            IsShortestKyoriOnTrack = F(r.IsShortestKyoriOnTrack),
            Kyakushitsu = F(r.Kyakushitsu),
            HighPaceSenko = F(r.HighPaceSenko),
            SlowPaceOikomi = F(r.SlowPaceOikomi),
            HighPaceDisadvantage = F(r.HighPaceDisadvantage),
            SlowPaceDisadvantage = F(r.SlowPaceDisadvantage),
            PaceLevel = F(r.PaceLevel),
            KishuSamePlaceTrackKyoriTotal = I(r.KishuSamePlaceTrackKyoriTotal),
            KishuSamePlaceTrackKyoriChaku1 = I(r.KishuSamePlaceTrackKyoriChaku1),
            KishuSamePlaceTrackKyoriChaku2 = I(r.KishuSamePlaceTrackKyoriChaku2),
            KishuSamePlaceTrackKyoriChaku3 = I(r.KishuSamePlaceTrackKyoriChaku3),
            KishuSamePlaceTrackKyoriChakugai = I(r.KishuSamePlaceTrackKyoriChakugai),
            PrevRaceCode = FixedAscii.Read(r.PrevRaceCode.AsSpan()),
            Corner1InnerOrder = F(r.Corner1InnerOrder),
            Corner2InnerOrder = F(r.Corner2InnerOrder),
            Corner3InnerOrder = F(r.Corner3InnerOrder),
            Corner4InnerOrder = F(r.Corner4InnerOrder),
            Corner1AbreastCount = F(r.Corner1AbreastCount),
            Corner2AbreastCount = F(r.Corner2AbreastCount),
            Corner3AbreastCount = F(r.Corner3AbreastCount),
            Corner4AbreastCount = F(r.Corner4AbreastCount),
            KinryoAvg = D(r.KinryoAvg),
            KinryoAvgDiff = D(r.KinryoAvgDiff)
        };
    }
}
