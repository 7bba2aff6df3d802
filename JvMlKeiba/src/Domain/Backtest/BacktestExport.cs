/*
 * Builds the rows for the backtest sheets as object arrays, and leaves writing the XLSX to the
 * caller. DescribeConditions turns the filter, the selection, the model name and the race count
 * into (label, value) pairs. Header then joins each pair into a "label＝value" line after the
 * title. SummaryRows stacks one statistics table per breakdown axis under a short header and
 * records the indices of rows that get a border. PickRows writes one row per picked horse under
 * the full header. Rounding happens here, and a missing value becomes a null cell.
 */
using System.Globalization;
using System.Linq;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Ml;

namespace JvMlKeiba.Domain.Backtest;

/// <summary>
/// 出力：予測の集計の行（XLSX への書き出しは呼び出し側）。
///
/// 方針:
///  - 1着 / 2着 / 3着 は **整数**
///  - 割合・回収率は **小数1桁に丸める**（PyMath.Round）
///  - **値が無いセルは空**（null）
/// </summary>
public static class BacktestExport
{
    /// <summary>
    /// First line of every header block; the condition lines follow it.
    /// </summary>
    private const string Title = "予測の集計";

    /// <summary>抽出条件の日本語ラインを **(ラベル, 値)** 対の列で返す。</summary>
    public static List<object[]> DescribeConditions(
        BacktestRaceFilter filter,
        BacktestSelection selection,
        string modelName,
        int raceCount)
    {
        // Joins the chosen labels in the order of the option list, not the order of the set.
        // Selected labels that are not options are ignored. If every option is chosen, the result
        // is "すべて". For example, with the two tracks, choosing both gives "すべて" and choosing only
        // 芝 gives "芝".
        static string Selected(
            IReadOnlyList<BacktestOption> options,
            HashSet<string> selected)
        {
            var f = options.Select(o => o.Label).Where(selected.Contains).ToList();
            if (f.Count == options.Count) return "すべて";
            return f.Count == 0 ? "（なし）" : string.Join("・", f);
        }

        // Either bound may be missing and that side is left blank. For example, min 1600 with no
        // max gives "1600〜m". Invariant culture keeps digit formatting independent of the
        // machine's locale.
        static string Range(int? min, int? max, string unit)
        {
            if (min == null && max == null) return "指定なし";
            return $"{min?.ToString(CultureInfo.InvariantCulture)}〜{max?.ToString(CultureInfo.InvariantCulture)}{unit}";
        }

        static string Opt(double? h, string suffix) =>
            h == null ? "指定なし" : NumberText.Setting(h.Value) + suffix;

        // Keeps the labels of the exclusion flags that are true, always in this fixed order.
        var exclude = new[]
        {
            (filter.ExcludeHandicap, "ハンデ戦"),
            (filter.ExcludeWakate, "若手騎手競走"),
            (filter.ExcludeChokusen, "直線"),
            (filter.ExcludeFewPastRaces, "過去走の少ないレース"),
        }.Where(x => x.Item1).Select(x => x.Item2).ToList();

        // The race count stays an int rather than text, so its cell is numeric.
        return new List<object[]>
        {
            new object[] { "期間", $"{Date(filter.FromDate)}〜{Date(filter.ToDate)}" },
            new object[] { "モデル", modelName },
            new object[] { "トラック", Selected(BacktestRaceFilter.Tracks, filter.SelectedTracks) },
            new object[] { "競走種別", Selected(BacktestRaceFilter.Shubetsu, filter.SelectedShubetsu) },
            new object[] { "条件", Selected(BacktestRaceFilter.Joken, filter.SelectedJoken) },
            new object[] { "競馬場", Selected(BacktestRaceFilter.Places, filter.SelectedPlaces) },
            new object[] { "距離", Range(filter.MinKyori, filter.MaxKyori, "m") },
            new object[] { "登録頭数", $"{filter.MinTorokuTosu}頭以上" },
            new object[] { "除外", exclude.Count == 0 ? "なし" : string.Join("・", exclude) },
            new object[] { "偏差値の上位", selection.TopN == null ? "全頭" : $"{selection.TopN}頭" },
            new object[] { "偏差値", Opt(selection.MinHensachi, "以上") },
            new object[] { "RPR", Opt(selection.MinRpr, "以上") },
            new object[] { "期待値", Opt(selection.MinExpectedReturn, "以上") },
            new object[] { "単勝", Opt(selection.MaxOdds, "倍以下") },
            new object[] { "対象レース数", raceCount },
        };
    }

    private static List<object[]> Header(
        BacktestRaceFilter filter,
        BacktestSelection selection,
        string modelName,
        int raceCount)
    {
        // The title comes first, then one "label＝value" line per condition pair.
        var lines = new[] { Title }
            .Concat(DescribeConditions(filter, selection, modelName, raceCount)
                .Select(r => $"{r[0]}＝{r[1]}"));
        // Each header row is converted to object[] so it can sit in the same list as the data
        // rows.
        return ExportHeader.Rows(lines.ToList(), null)
            .Select(r => r.Cast<object>().ToArray()).ToList();
    }

    /// <summary>「統計」シートの全行（着度数も連対率も複回収率も **入れる**）。</summary>
    public static BacktestSheetRows SummaryRows(
        IReadOnlyList<BacktestRace> races,
        BacktestRaceFilter filter,
        BacktestSelection selection,
        string modelName)
    {
        // Only the first two header rows are kept here, while PickRows keeps the whole header.
        var rows = Header(filter, selection, modelName, races.Count).Take(2).ToList();
        // The indices of bordered rows; 0 is the first header row.
        var border = new HashSet<int> { 0 };

        // 内訳軸ごとの表を **1枚に積み上げる**。
        foreach (var axis in BacktestAxis.All)
        {
            var report = BacktestReport.Build(races, selection, axis);
            // rows.Count is read just before each Add, so it equals the index of the row being
            // added. With two header rows, the blank row lands at 2, the axis title at 3 and the
            // column header at 4, so 3 and 4 are recorded.
            rows.Add(Array.Empty<object>());
            border.Add(rows.Count);
            rows.Add(new object[] { $"内訳: {axis.Name}" });
            border.Add(rows.Count);
            rows.Add(StatsHeader);
            // The total row comes first, then the breakdown rows, then the baseline rows.
            rows.Add(StatsRow("合計", report.Total));
            rows.AddRange(report.Breakdown.Select(b => StatsRow(b.Label, b.Stats)));
            rows.AddRange(report.Baselines.Select(b => StatsRow(b.Label, b.Stats)));
        }

        return new BacktestSheetRows(rows, border);
    }

    /// <summary>
    /// The column order must match the cell order built in StatsRow.
    /// </summary>
    private static readonly object[] StatsHeader =
    {
        "区分", "出走", "1着", "2着", "3着", "勝率",
        "単回収", "連対率", "複勝率", "複回収", "1着の平均単勝",
    };

    private static object[] StatsRow(string label, BacktestStats s)
    {
        // Rounds to one decimal; a null stays null and leaves the cell empty.
        static object? P(double? v) => v is { } d ? PyMath.Round(d, 1) : null;

        // For expected-value stats the three finish counts are left empty, while the ratios are
        // still shown.
        return new object[]
        {
            label,
            s.Count,
            s.IsExpected ? null : s.Chaku1,
            s.IsExpected ? null : s.Chaku2,
            s.IsExpected ? null : s.Chaku3,
            P(s.WinRatio),
            P(s.TanshoReturn),
            P(s.RentaiRatio),
            P(s.FukushoRatio),
            P(s.FukushoReturn),
            s.AverageWinOdds is { } a ? PyMath.Round(a, 1) : null,
        };
    }

    /// <summary>「指定した印」シートの全行。1馬1行。</summary>
    public static BacktestSheetRows PickRows(
        BacktestReport report,
        BacktestRaceFilter filter,
        BacktestSelection selection,
        string modelName,
        int raceCount)
    {
        // The full header is kept, with the column header row placed directly after it.
        var rows = Header(filter, selection, modelName, raceCount);
        rows.Add(PickHeader);

        // Rows follow the order of report.Picks.
        foreach (var pick in report.Picks)
        {
            var uma = pick.Uma;
            var race = uma.Race;
            // An Umaban of 0 or below, a missing odds or popularity value, and a place payout of 0
            // all give empty cells. For the finish, an abnormal result shows IjoLong, otherwise a
            // positive position is shown and anything else stays empty. The (object) casts let
            // each conditional combine a number with null.
            rows.Add(new object[]
            {
                Date(race.RaceDate), race.RaceCode.Value, race.PlaceName, race.RaceNumber,
                race.Course, race.JokenName, race.Umas.Count,
                pick.Rank, uma.Umaban > 0 ? uma.Umaban : null, uma.UmaCode, uma.UmaName,
                PyMath.Round(pick.Prediction.Hensachi, 2),
                PyMath.Round(pick.Prediction.Raw, 3),
                pick.Prediction.ExpectedReturn is { } e ? PyMath.Round(e, 2) : null,
                uma.Odds.HasValue ? (object)uma.Odds.ToF : null,
                uma.Ninki.HasValue ? (object)uma.Ninki.ToI : null,
                uma.Chakujun.HasIjo ? uma.Chakujun.IjoLong : (uma.Chakujun.ToI > 0 ? uma.Chakujun.ToI : null),
                uma.FukushoPay > 0 ? (object)uma.FukushoPay : null,
            });
        }

        return new BacktestSheetRows(rows, new HashSet<int> { 0, 3 });
    }

    /// <summary>
    /// There are 18 columns, in the same order as the cells added in PickRows.
    /// </summary>
    private static readonly object[] PickHeader =
    {
        "日付", "レースコード", "場", "R", "距離", "条件", "頭",
        "順", "番", "馬コード", "馬名", "偏差値", "RPR", "期待値",
        "単", "人", "着", "複勝",
    };

    /// <summary>
    /// An 8-character date such as "20240105" becomes "2024/01/05"; a string of any other length is
    /// returned unchanged.
    /// </summary>
    private static string Date(string d) =>
        d.Length == 8 ? $"{d.Substring(0, 4)}/{d.Substring(4, 2)}/{d.Substring(6)}" : d;
}
