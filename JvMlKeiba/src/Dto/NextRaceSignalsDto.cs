/*
 * Display data for race lists: pairs of a horse's previous and next race entries, race rows with
 * their matched horses and hit details, and a per-race view of odds, payouts and runners.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;

namespace JvMlKeiba.Dto;

/// <summary>前走と翌日のレースの組 1行。
/// 翌日の結果がまだ無いときは <see cref="IsPlanned"/>。</summary>
public sealed class NextRaceRow
{
    /// <summary>
    /// RiDiff example: Current RI 101.4 and Next RI 99.6 round to 101 and 100, giving -1.
    /// </summary>
    public RaceUma? Current;
    /// <summary>
    /// A non-null Next without a result marks the row as planned; a null Next is not planned but
    /// still gives a null RiDiff.
    /// </summary>
    public RaceUma? Next;

    /// <summary>翌日のレースに結果がまだ登録されていない。</summary>
    public bool IsPlanned => Next is { HasResult: false };

    /// <summary>RI差 (翌日 − 前走)。それぞれ PyMath.Round(x, 0) で丸めてから引く。どちらかが無いか予定レースなら null。</summary>
    public double? RiDiff => Current?.Ri?.Ri is { } from && Next?.Ri?.Ri is { } to && !IsPlanned
        ? PyMath.Round(to, 0) - PyMath.Round(from, 0)
        : null;
}

/// <summary>一覧のレース行 (親)。Umas はそのレースの馬の行。</summary>
public sealed record NextRaceWatchRace(
    Race Race,
    RaceLevel Level,
    bool HasDerived,
    IReadOnlyList<NextRaceWatchUma> Umas);

/// <summary>一覧の馬の行 (子) と、その馬で一致した種別。</summary>
public sealed record NextRaceWatchUma(RaceUma RaceUma, IReadOnlyList<NextRaceWatchHit> Hits);

/// <summary>一致した種別 + 詳細の文字列。</summary>
public sealed record NextRaceWatchHit(NextRaceSignal Signal, string Detail);

/// <summary>1レース分のオッズ・払い戻しと出走馬の表示用データ。
/// 払い戻しが無いレースでは Haraimodoshi = null。</summary>
public sealed class OddsView
{
    public RaceCode RaceCode;
    public Race Race;
    public HaraimodoshiData? Haraimodoshi;
    public List<RaceUma> RaceUmaList = [];
    public O1Snapshot? TanpukuWakuren;
    public O2Snapshot? Umaren;
    public O3Snapshot? Wide;
    public O4Snapshot? Umatan;
    public SanrenSnapshot? Sanrenpuku, Sanrentan;

    /// <summary>
    /// Returns the first runner whose horse number equals umaban, or null if none does.
    /// </summary>
    public RaceUma? FindByUmaban(int umaban) => RaceUmaList.Find(h => h.Umaban.ToI == umaban);
}
