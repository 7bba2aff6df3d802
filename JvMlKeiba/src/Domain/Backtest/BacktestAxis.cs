/*
 * Maps each backtest pick to a bucket on a named axis, pairing a numeric key with a display label.
 * Numeric axes go through Band, whose key is the index of the range the value falls in.
 * Categorical axes take their key from a code table, a parsed code or a date. Picks lacking a
 * value get a fixed key such as double.MaxValue or 99 with the label なし.
 */
using System.Globalization;

namespace JvMlKeiba.Domain.Backtest;

/// <summary>絞り軸の1区間。</summary>
public readonly record struct BacktestBucket(double Key, string Label);

/// <summary>絞り軸。ヘッドレスのバックテストも GUI のバックテストタブも、2軸の行列計算を同じ軸で行う。</summary>
public sealed record BacktestAxis(string Name, Func<BacktestPick, BacktestBucket> Bucket)
{
    /// <summary>値の属する区間。下端を含み、上端は次の下端で終わる。</summary>
    public static BacktestBucket Band(double value, IReadOnlyList<double> bounds, string unit, bool integer = false)
    {
        static string S(double v) => NumberText.Setting(v);
        // With ascending bounds, i ends as the number of bounds that value reaches; for 62 against
        // [50, 55, 60, 65, ...] the loop stops at 65, so i is 3.
        var i = 0;
        while (i < bounds.Count && value >= bounds[i]) i++;
        // Below the first bound, so bounds needs at least one element; integer mode shows bound
        // minus one, so distance 1000 against [1201, ...] gives 〜1200m.
        if (i == 0)
            return new BacktestBucket(0, integer ? "〜" + S(bounds[0] - 1) + unit : S(bounds[0]) + unit + "未満");
        // At or above the last bound the band is open-ended, so 16 runners against [11, 15] gives
        // key 2 and 15頭〜.
        if (i == bounds.Count)
            return new BacktestBucket(i, S(bounds[^1]) + unit + "〜");
        // Integer mode shows an inclusive end of bounds[i] - 1 (1400 gives 1201〜1400m); otherwise
        // the end is exclusive (62 gives 60〜65未満).
        return new BacktestBucket(i, integer
            ? S(bounds[i - 1]) + "〜" + S(bounds[i] - 1) + unit
            : $"{S(bounds[i - 1])}〜{S(bounds[i])}{unit}未満");
    }

    /// <summary>条件を厳しさの順に並べる KEY（新馬→未勝利→1勝→2勝→3勝→オープン）。</summary>
    static int JokenOrder(string code) => code switch
    {
        "701" => 0, "702" => 1, "703" => 2, "005" => 3, "010" => 4, "016" => 5, "999" => 6,
        _ => 9,
    };

    /// <summary>競走種別コードは "11"〜"24"。下2桁で 2歳・3歳・3歳以上・4歳以上にそろえる。</summary>
    static int ShubetsuOrder(string code) => code.Length == 2 ? code[1] - '0' : 9;
    /// <summary>
    /// Unknown codes get an empty label, though ShubetsuOrder still keys two-character codes by
    /// their last digit.
    /// </summary>
    static string ShubetsuName(string code) => code switch
    {
        "11" or "21" => "2歳",
        "12" or "22" => "3歳",
        "13" or "23" => "3歳以上",
        "14" or "24" => "4歳以上",
        _ => "",
    };

    /// <summary>バックテストで使う絞り軸の一覧。</summary>
    public static readonly IReadOnlyList<BacktestAxis> All =
    [
        new("偏差値の順位", p => new BacktestBucket(p.Rank, $"{p.Rank}位")),
        new("偏差値", p => Band(p.Prediction.Hensachi, [50, 55, 60, 65, 70, 75, 80], "")),
        new("1位と2位の偏差値差", p => p.TopGap is { } v ? Band(v, [2, 4, 6, 8, 10, 15], "") : new BacktestBucket(double.MaxValue, "なし")),
        new("RPR", p => Band(p.Prediction.Raw, [0.1, 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8], "")),
        new("期待値", p => p.Prediction.ExpectedReturn is { } er
            ? Band(er, [0.5, 1.0, 1.5, 1.75, 2.0, 3.0, 4.0], "")
            : new BacktestBucket(double.MaxValue, "なし")),
        new("人気", p => p.Uma.Ninki.HasValue
            ? new BacktestBucket(p.Uma.Ninki.ToI, $"{p.Uma.Ninki.ToI}番人気")
            : new BacktestBucket(99, "なし")),
        new("単勝オッズ", p => p.Uma.Odds.HasValue
            ? Band(p.Uma.Odds.ToF, [2, 3, 5, 10, 20, 30, 50], "倍")
            : new BacktestBucket(double.MaxValue, "なし")),
        new("条件", p => new BacktestBucket(JokenOrder(p.Uma.Race.JokenCode), p.Uma.Race.JokenName)),
        new("競馬場", p => new BacktestBucket(int.Parse(p.Uma.Race.PlaceCode, CultureInfo.InvariantCulture), p.Uma.Race.PlaceName)),
        new("トラック", p => p.Uma.Race.IsShiba ? new BacktestBucket(0, "芝") : new BacktestBucket(1, "ダート")),
        new("トラック×距離", p => new BacktestBucket((p.Uma.Race.IsShiba ? 0 : 10000) + p.Uma.Race.Kyori, p.Uma.Race.Course)),
        new("距離", p => Band(p.Uma.Race.Kyori, [1201, 1401, 1601, 1801, 2001, 2401], "m", true)),
        new("競走種別", p => new BacktestBucket(ShubetsuOrder(p.Uma.Race.ShubetsuCode), ShubetsuName(p.Uma.Race.ShubetsuCode))),
        new("出走頭数", p => Band(p.Uma.Race.Umas.Count, [11, 15], "頭", true)),
        new("年", p => new BacktestBucket(int.Parse(p.Uma.Race.RaceDate[..4], CultureInfo.InvariantCulture), p.Uma.Race.RaceDate[..4] + "年")),
        new("月", p => new BacktestBucket(int.Parse(p.Uma.Race.RaceDate[..6], CultureInfo.InvariantCulture),
            p.Uma.Race.RaceDate[..4] + "/" + p.Uma.Race.RaceDate[4..6])),
    ];
}

/// <summary>バックテストシートの行と、太字にする行の番号。</summary>
public sealed record BacktestSheetRows(List<object[]> Rows, HashSet<int> BoldRows);
