/*
 * Flags, for each horse in a finished race, whether its fourth-corner position and finish fit a
 * high-pace front-runner or slow-pace closer pattern, given the race's pace level. Judge needs all
 * entries at once because the third-of-field cutoff, the front-collapse test and the fastest Agari
 * all depend on the whole field. At high pace only the front third can be flagged, and at slow
 * pace only the back third.
 */
namespace JvMlKeiba.Domain.Speed;

/// <summary>
/// ペース別の買い目候補判定。
///
/// 前提: 全馬の Corner4（4角の通過順）が >0 で、頭数が MinTosu 以上のレースのみ。
/// それ以外（ペース不明を含む）は null を返し、判定しない。
/// </summary>
public static class PacePick
{
    public readonly record struct Entry(string UmaCode, int Chakujun, int? Corner4, double? TimeDiff, double? Agari);

    public readonly record struct Result(
        bool HighPaceSenko,           // ハイ想定: 4角前1/3 & 前崩れ & TimeDiff≦0.5
        bool SlowPaceOikomi,          // スロー想定: 4角後方1/3 & 最速上がり
        bool HighPaceDisadvantage,    // ハイ想定で4角前1/3
        bool SlowPaceDisadvantage);   // スロー想定で4角後方1/3

    public const int MinTosu = 10;
    public const int MaxFrontTop3 = 1;     // 4角前1/3の馬のうち3着内が何頭以下なら前崩れとみなすか
    public const double MaxTimeDiff = 0.5; // タイム差がこれ以下の馬のみ対象

    public static Dictionary<string, Result> Judge(IReadOnlyList<Entry> entries, PaceLevel? pace)
    {
        int n = entries.Count;
        // The pattern "is not > 0" also rejects a null Corner4.
        if (pace is null || n < MinTosu || entries.Any(e => e.Corner4 is not > 0))
            return null;

        // Third of the field, rounded up: 10 runners give 4, so front is Corner4 1–4 and back
        // (Corner4 > 6) is 7–10.
        int third = (int)Math.Ceiling(n / 3.0);
        bool hiPace = pace is PaceLevel.High or PaceLevel.VeryHigh;
        bool slPace = pace is PaceLevel.Slow or PaceLevel.VerySlow;
        // True when at most one front-third horse finished in the top three. It is computed for
        // every pace but only matters at high pace.
        bool frontFavored = entries.Count(e => e.Corner4 <= third && e.Chakujun <= 3) <= MaxFrontTop3;
        // Fastest non-null Agari; it is null when no horse has one, and then no horse gets
        // SlowPaceOikomi.
        double? slowAgari = entries.Where(e => e.Agari is not null).Min(e => e.Agari);

        var dict = new Dictionary<string, Result>(StringComparer.Ordinal);
        // A duplicate UmaCode overwrites the earlier entry's result.
        foreach (var e in entries)
        {
            bool frontPos = hiPace && e.Corner4 <= third;
            bool backPos = slPace && e.Corner4 > n - third;
            // A null TimeDiff compares false, so that horse never gets HighPaceSenko. Every horse
            // tied on the fastest Agari qualifies.
            dict[e.UmaCode] = new Result(
                HighPaceSenko: frontPos && frontFavored && e.TimeDiff <= MaxTimeDiff,
                SlowPaceOikomi: backPos && e.Agari is not null && e.Agari == slowAgari,
                HighPaceDisadvantage: frontPos,
                SlowPaceDisadvantage: backPos);
        }
        return dict;
    }
}
