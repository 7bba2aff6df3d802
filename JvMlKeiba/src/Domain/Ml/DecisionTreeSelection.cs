/*
 * Parses a comma-separated index spec into a sorted list of distinct integers, and ranks feature
 * positions by descending gain. It also maps a model kind string to the meaning of the tree's
 * positive direction. The members are independent and hold no state.
 */
using System.Globalization;

namespace JvMlKeiba.Domain.Ml;

/// <summary>決定木の解析で使う説明変数の選び方（添字の指定の解釈と、重要度の順）。</summary>
public static class DecisionTreeSelection
{
    /// <summary>`2-4,7,10-9` → `[2,3,4,7,9,10]`（重複を除いて昇順に並べる／`-` の前後が逆ならひっくり返す）。
    /// 数値でないトークンは FormatException。
    /// 上限はここでは置かない。</summary>
    public static List<int> ParseIndices(string text) => [.. new SortedSet<int>(text.Split(',').Select(t => t.Trim()).Where(t => t != "")
        .SelectMany(part =>
        {
            // Any token containing '-' is read as a range split at its first '-'. For example,
            // "10-9" gives a=10 and b=9, which the swap below turns into 9..10.
            var d = part.IndexOf('-');
            if (d >= 0)
            {
                var a = int.Parse(part[..d].Trim(), CultureInfo.InvariantCulture);
                var b = int.Parse(part[(d + 1)..].Trim(), CultureInfo.InvariantCulture);
                if (a > b) (a, b) = (b, a);
                // The count b - a + 1 is inclusive, so "2-4" yields 2, 3, 4.
                return Enumerable.Range(a, b - a + 1);
            }
            // A plain token yields one value. The SortedSet around the whole query removes
            // duplicates, so "3,3,2" becomes [2,3].
            return [int.Parse(part, CultureInfo.InvariantCulture)];
        }))];

    /// <summary>重要度（gains）の高い順に添字を並べる。</summary>
    public static List<int> ByGain(IReadOnlyList<double> gains) =>
        [.. Enumerable.Range(0, gains.Count).OrderByDescending(i => gains[i])];
}

/// <summary>モデルの種別ごとに、木のプラスの向きが何を意味するか。</summary>
public static class DecisionTreeGuide
{
    /// <summary>種別に応じた説明。知らない種別なら空。</summary>
    public static string PositiveOf(string model) => model switch
    {
        "fukusho" => "3着以内（プラス＝3着以内に来る確率が上がる）",
        "tansho" => "1着（プラス＝勝つ確率が上がる）",
        "rentai" => "1-2着（プラス＝連対の確率が上がる）",
        "nige" => "3角・4角ともに1番手（プラス＝逃げる確率が上がる）",
        "senko" => "3角・4角ともに5番手以内（プラス＝先行する確率が上がる）",
        "fukusho_ranking" => "ランキング（確率にしない。プラス＝より上位、マイナス＝より下位）",
        _ => "",
    };
}
