/*
 * Predicts an early-pace difference with a linear formula over field size, class step, mean known
 * pre-race FI and the number of horses that ran near the front last time. It then buckets the
 * result into five pace levels, shown as a colored chip. Predict gathers these inputs from race
 * data, Of applies the coefficients, and LevelOf picks the bucket that the text and color
 * properties read.
 */
using System.Drawing;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Speed;

namespace JvMlKeiba.Domain.Ri;

/// <summary>前半3Fのペース予想。差とペースの区分</summary>
public readonly record struct Zenhan3fPrediction(double Diff, PaceLevel Level)
{
    /// <summary>予想に必要な指数のある馬の数</summary>
    private const int MinUmas = 5;

    /// <summary>
    /// These are the coefficients of the formula in Of. Every term except the intercept lowers the
    /// difference as its input grows.
    /// </summary>
    private const double Intercept = 1.08;
    private const double PerTousu = -0.06;
    private const double PerClass = -0.1;
    private const double PerFi = -0.01;
    private const double PerFrontUma = -0.04;

    /// <summary>前走4角がこの割合以内なら前に行った馬</summary>
    private const double FrontShare = 0.25;

    /// <summary>
    /// LevelOf checks these thresholds: -0.6 or below is VeryHigh, -0.34 or below is High, 0.55 or
    /// above is VerySlow, 0.4 or above is Slow, and anything between is Middle.
    /// </summary>
    private const double VeryFastLine = -0.6;
    private const double FastLine = -0.34;
    private const double SlowLine = 0.4;
    private const double VerySlowLine = 0.55;

    /// <summary>出走する馬から予想する。レースが無いか、指数のある馬が足りなければ null</summary>
    public static Zenhan3fPrediction? Predict(Race? race, IEnumerable<RaceUma> rows)
    {
        // Scratched horses are left out of the field size and the front-runner count, but the FI
        // mean uses only runners that have a known value.
        var runners = rows.Where(static h => !h.IsScratched).ToList();
        var fis = runners
            .Select(static h => RiState.KnownAbility(h.PreRaceFi))
            .Where(static v => v.HasValue)
            .Select(static v => v!.Value)
            .ToList();
        // At least five known FI values are needed; the race itself supplies only its condition
        // code.
        if (race is null || fis.Count < MinUmas) return null;
        return Of(runners.Count, ClassStepOf(race.Joken.JokenCode), fis.Average(), runners.Count(IsLastRaceFront));
    }

    /// <summary>頭数・クラス・指数の平均・前に行く馬の数から差を出す</summary>
    public static Zenhan3fPrediction Of(int tousu, int classStep, double fiMean, int frontUmas)
    {
        // Example: 16 runners, class step 2, FI mean 50 and 4 front horses give 1.08 - 0.96 - 0.2
        // - 0.5 - 0.16 = -0.74, which is VeryHigh.
        var diff = Intercept + PerTousu * tousu + PerClass * classStep + PerFi * fiMean + PerFrontUma * frontUmas;
        return new Zenhan3fPrediction(diff, LevelOf(diff));
    }

    /// <summary>差からペースの区分を決める</summary>
    public static PaceLevel LevelOf(double d) => d switch
    {
        <= VeryFastLine => PaceLevel.VeryHigh,
        <= FastLine => PaceLevel.High,
        >= VerySlowLine => PaceLevel.VerySlow,
        >= SlowLine => PaceLevel.Slow,
        _ => PaceLevel.Middle,
    };

    /// <summary>条件コードからクラスの段（新馬・未勝利は 0、オープンは 4）</summary>
    public static int ClassStepOf(string? jokenCode) => jokenCode?.Trim() switch
    {
        "005" => 1,
        "010" => 2,
        "016" => 3,
        "999" => 4,
        _ => 0,
    };

    /// <summary>直近の中央芝・ダートの走りで4角を前の方で回ったか</summary>
    public static bool IsLastRaceFront(RaceUma h)
    {
        // Takes the first past race that is a JRA turf or dirt race with a positive fourth-corner
        // position, so the order of PastRaces decides which race counts.
        var last = h.PastRaces?.FirstOrDefault(static p => p.Race is { IsJraShibaDirt: true } && p.Corner.Positions[3] > 0);
        if (last is null) return false;
        var tousu = last.Race!.ShussoTosu;
        // The position is scaled to 0..1 across the field: 4th of 13 gives 3/12 = 0.25, which
        // still counts as front. A field of one gives 0.
        var share = tousu > 1 ? (double)(last.Corner.Positions[3] - 1) / (tousu - 1) : 0.0;
        return share <= FrontShare;
    }

    /// <summary>表示用のペース名</summary>
    public string LevelText => Level switch
    {
        PaceLevel.VeryHigh => "ハイペース",
        PaceLevel.High => "ややハイペース",
        PaceLevel.Slow => "ややスローペース",
        PaceLevel.VerySlow => "スローペース",
        _ => "ミドルペース",
    };

    /// <summary>チップの背景色</summary>
    public Color ChipBackColor => Level switch
    {
        PaceLevel.VeryHigh => Color.FromArgb(198, 40, 40),
        PaceLevel.High => Theme.Pick(Color.FromArgb(248, 201, 201), Color.FromArgb(106, 42, 42)),
        PaceLevel.Slow => Theme.Pick(Color.FromArgb(201, 221, 248), Color.FromArgb(36, 62, 102)),
        PaceLevel.VerySlow => Color.FromArgb(31, 95, 180),
        _ => ChipColors.Neutral,
    };

    /// <summary>チップの文字色</summary>
    public Color ChipTextColor
        => Level is PaceLevel.VeryHigh or PaceLevel.VerySlow ? Color.White : SystemColors.WindowText;
}
