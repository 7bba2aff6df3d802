/*
 * Builds the betting-suggestion view for one race on top of an OddsView. Race, code and runners
 * are all read through Odds, so Odds must be set before any member is used. OddsOf picks the odds
 * table matching the bet type's name and looks up the combination in c. OddsText formats that
 * value, or a range for place and wide bets.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Baken;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;

namespace JvMlKeiba.Dto;

/// <summary>1レース分の馬券提案ビュー。</summary>
public sealed class BakenRaceView
{
    public OddsView Odds;
    /// <summary>馬番→印。</summary>
    public Dictionary<int, string> MarkByUmaban = new();
    /// <summary>
    /// Both properties read through Odds, so they throw if Odds was never assigned.
    /// </summary>
    public RaceCode RaceCode => Odds.RaceCode;
    public Race Race => Odds.Race;
    /// <summary>馬番が確定していて取消・除外でない出走馬。</summary>
    public List<RaceUma> Runners => Odds.RaceUmaList.Where(h => h.Umaban.HasValue && !h.IsScratched).ToList();

    /// <summary>同じ枠の出走馬数。</summary>
    public int CountInWaku(int waku) => Runners.Count(h => h.Wakuban.ToI == waku);

    /// <summary>馬券とその結果。</summary>
    public List<(Baken Baken, BakenResult Result)> Bakens = new();

    /// <summary>買い目(組)のオッズを返す。取得できなければ null。</summary>
    public double? OddsOf(BetType type, int[] c)
    {
        // Two levels of absence: null means no table or no matching entry, while a non-null value
        // whose HasValue is false means the entry has no usable odds.
        Domain.Odds? odds;
        switch (type.Name)
        {
            // Win odds are found by horse number's index in the table and then read from Tansho at
            // that same index; index -1 gives null.
            case "単勝":
            {
                var w = Odds.TanpukuWakuren;
                int idx = w is null ? -1 : w.IndexOfUmaban(c[0]);
                odds = idx >= 0 ? w!.Tansho[idx].Odds : null;
                break;
            }
            // Place odds use the low end of the entry's range.
            case "複勝":
            {
                var w = Odds.TanpukuWakuren;
                odds = (w is not null && w.FindFukusho(c[0], out var found)) ? found.OddsLow : null;
                break;
            }
            case "枠連":
            {
                var w = Odds.TanpukuWakuren;
                odds = (w is not null && w.FindWakuren(c[0], c[1], out var found)) ? found.Odds : null;
                break;
            }
            case "馬連":
            {
                var u = Odds.Umaren;
                odds = (u is not null && u.FindUmaren(c[0], c[1], out var found)) ? found.Odds : null;
                break;
            }
            // Wide odds, like place odds, return the low end.
            case "ワイド":
            {
                var w = Odds.Wide;
                odds = (w is not null && w.FindWide(c[0], c[1], out var found)) ? found.OddsLow : null;
                break;
            }
            case "馬単":
            {
                var u = Odds.Umatan;
                odds = (u is not null && u.FindUmatan(c[0], c[1], out var found)) ? found.Odds : null;
                break;
            }
            case "三連複":
            {
                var s = Odds.Sanrenpuku;
                odds = (s is not null && s.Find(c[0], c[1], c[2], out var found)) ? found.Odds : null;
                break;
            }
            // Any other type name, not only trifecta, is looked up in the Sanrentan table with
            // three numbers.
            default:
            {
                var s = Odds.Sanrentan;
                odds = (s is not null && s.Find(c[0], c[1], c[2], out var found)) ? found.Odds : null;
                break;
            }
        }
        if (odds.HasValue && odds.Value.HasValue) return odds.Value.ToF;
        return null;
    }

    /// <summary>
    /// Place and wide bets are formatted from their entries; every other type falls back to OddsOf.
    /// </summary>
    public string OddsText(BetType type, int[] c)
    {
        if (type.Name == BetType.Fukusho.Name)
        {
            var w = Odds.TanpukuWakuren;
            if (w is not null && w.FindFukusho(c[0], out FukushoEntry entry)) return entry.ToS();
        }
        if (type.Name == BetType.Wide.Name)
        {
            var w = Odds.Wide;
            // Shows "low-high" only when the high value exists and its Code differs from the low
            // one; otherwise only the low value.
            if (w is not null && w.FindWide(c[0], c[1], out WideEntry entry))
                return entry.OddsHigh.HasValue && (entry.OddsHigh.Code != entry.OddsLow.Code) ? entry.OddsLow.ToS() + "-" + entry.OddsHigh.ToS() : entry.OddsLow.ToS();
        }
        double? f = OddsOf(type, c);
        // One decimal place; an empty string when no odds are found.
        return f.HasValue ? PyMath.FormatFloat(f.Value, 1) : "";
    }

    /// <summary>
    /// Empty string when the win/place/bracket table is absent.
    /// </summary>
    public string OddsTimeText => Odds.TanpukuWakuren?.OddsTimeText ?? "";
}
