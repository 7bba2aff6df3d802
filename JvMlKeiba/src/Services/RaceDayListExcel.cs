/*
 * Builds the sheets for the day's jockey and trainer lists. Each public method sets up a Builder
 * with the condition text, basic column titles and race column groups, then writes one row per
 * list row: name, rank, race count, race cells and three stats groups. Builder records merges,
 * fills, formats and centred columns as cells are added. Every row must add exactly one value per
 * heading column, or cells shift under the wrong headings.
 */
using System.Drawing;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Dto;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

/// <summary>
/// 騎手一覧／調教師一覧の Excel 出力。
/// 画面に出した行と同じ行を、着順・印・統計をそのまま持たせて書き出す。
/// </summary>
public static class RaceDayListExport
{
    /// <summary>表の見出しの行数（グループの行と列の行）</summary>
    private const int HeaderRows = 2;

    /// <summary>1 日 12 レース。</summary>
    private const int RaceNumbers = 12;

    /// <summary>本日の騎手。</summary>
    public static ExcelBook.Sheet KishuSheet(IReadOnlyList<KishuListRow> rows, IReadOnlyList<string> condition)
    {
        // The first basic title heads the name column, so a jockey row is 4 + 12 + 21 = 37 cells.
        var b = new Builder(condition, ["騎手", "R", "頭", "場"], [("レース", RaceNumbers)]);
        foreach (var row in rows)
        {
            b.BeginRow(row.KishuName);
            b.AddRank(row.KishuRank.ToS(), Rank.OfLetterRank(row.KishuRank.Value));
            b.Add(row.RaceCount);
            b.Add(row.MainPlace is { } p ? new Place(p).ToS() : "");
            // One cell per race number even when there is no ride, so the race columns stay
            // aligned.
            for (var rn = 1; rn <= RaceNumbers; rn++)
            {
                var entry = row.FindEntry(rn);
                if (entry == null) { b.Add(null); continue; }
                // A finishing position above zero is written as a number and coloured like a rank;
                // otherwise the entry's mark is written.
                if (entry.ChakujunValue > 0) { b.AddRank(entry.ChakujunValue, entry.ChakujunValue); continue; }
                b.Add(entry.Mark);
            }
            b.AddStats(row.Stats);
        }
        return b.Build("本日の騎手");
    }

    /// <summary>本日の調教師。開催場ごとに 1〜12R の出走頭数を載せる。</summary>
    public static ExcelBook.Sheet ChokyoshiSheet(IReadOnlyList<ChokyoshiListRow> rows, IReadOnlyList<string> places, IReadOnlyList<string> condition)
    {
        // One 12-column group per place, in the same order as the loop below; with two places a
        // row is 3 + 24 + 21 = 48 cells.
        var b = new Builder(condition, ["調教師", "R", "頭"],
            places.Select(p => (new Place(p).ToS(), RaceNumbers)).ToArray());
        foreach (var row in rows)
        {
            b.BeginRow(row.ChokyoshiName);
            b.AddRank(row.ChokyoshiRank.ToS(), Rank.OfLetterRank(row.ChokyoshiRank.Value));
            b.Add(row.RaceCount);
            foreach (var place in places)
            {
                for (var rn = 1; rn <= RaceNumbers; rn++)
                {
                    b.Add(row.FindEntry(place, rn)?.UmaCount);
                }
            }
            b.AddStats(row.Stats);
        }
        return b.Build("本日の調教師");
    }

    /// <summary>統計の列グループ</summary>
    private static readonly string[] StatsGroups = ["総合（過去1年）", "芝（過去1年）", "ダート（過去1年）"];

    /// <summary>統計の列</summary>
    private static readonly string[] StatsColumns = ["出走", "1着", "2着", "3着", "外", "勝率", "連率"];

    /// <summary>シートの行を積んでいく。1 行に「基本」「レース」「統計」の各グループの列を並べる。</summary>
    private sealed class Builder
    {
        /// <summary>いま積んでいる行。最初の列（名前）を含む。</summary>
        private List<object?>? _row;

        /// <summary>積んだ行（ヘッダーの行を含む）。</summary>
        private readonly List<IReadOnlyList<object?>> _rows = new();

        /// <summary>背景色（（行, 列） → 色）。ライトテーマの色で塗る。</summary>
        private readonly Dictionary<(int Row, int Col), Color> _fills = new();

        /// <summary>結合するセル（行, 列, 列数）。</summary>
        private readonly List<(int Row, int FirstColumn, int ColumnCount)> _merges = new();

        /// <summary>書式（列 → 書式）。</summary>
        private readonly Dictionary<int, string> _formats = new();

        /// <summary>中央ぞろえの列（0 始まり）。</summary>
        private readonly HashSet<int> _center = new();

        public Builder(IReadOnlyList<string> condition, string[] basic, (string Name, int Count)[] raceGroups)
        {
            foreach (var row in ExportHeader.Rows(condition))
            {
                _rows.Add(row.Cast<object?>().ToList());
            }

            var topRow = new List<object?>();
            var bottomRow = new List<object?>(basic);

            void group(string title, int count)
            {
                // Each group merges count cells from the current width of topRow, e.g. (3,0,4),
                // (3,4,12), (3,16,7), (3,23,7), (3,30,7) on the jockey sheet; the fixed row 3 and
                // the heading rows in Build match only when ExportHeader.Rows yields three rows.
                _merges.Add((3, topRow.Count, count));
                topRow.Add(title);
                for (var i = 1; i < count; i++)
                {
                    topRow.Add(null);
                }
            }

            group("基本", basic.Length);
            foreach (var (name, count) in raceGroups)
            {
                group(name, count);
                for (var rn = 1; rn <= count; rn++)
                {
                    bottomRow.Add(rn);
                }
            }
            foreach (var title in StatsGroups)
            {
                var firstColumn = topRow.Count;
                group(title, StatsColumns.Length);
                bottomRow.AddRange(StatsColumns);
                // Offsets 5 and 6 are the rate columns within StatsColumns, e.g. columns 21, 22,
                // 28, 29, 35 and 36 on the jockey sheet.
                _formats[firstColumn + 5] = "0.0";   // 勝率
                _formats[firstColumn + 6] = "0.0";   // 連率
            }

            for (var col = 1; col < bottomRow.Count; col++)
            {
                _center.Add(col);   // 名前の列以外は数値
            }
            _rows.Add(topRow);
            _rows.Add(bottomRow);
        }

        /// <summary>1 行を始める。最初の列は名前の列。</summary>
        public void BeginRow(string name)
        {
            // The row is appended to _rows at once and filled in place, so _rows.Count - 1 is its
            // index while it is built; Add and AddRank need BeginRow first.
            _row = new List<object?> { name };
            _rows.Add(_row);
        }

        /// <summary>値を積む。</summary>
        public void Add(object? value) => _row!.Add(value);

        /// <summary>値を積み、その段位の背景色を付ける（色のない段位には付けない）。</summary>
        public void AddRank(object? value, int rank)
        {
            if (Rank.HasColor(rank))
            {
                // _row.Count is read before the value is added, so the key is the column the value
                // is about to take.
                _fills[(_rows.Count - 1, _row!.Count)] = Theme.ForLight(() => Rank.BackColor(rank));
            }
            _row!.Add(value);
        }

        /// <summary>統計（総合・芝・ダート）を積む。値のない所は空け、連率は段位の色を付ける。</summary>
        public void AddStats(AnalyticsStatsSet? stats)
        {
            if (stats == null)
            {
                // Without stats, the three groups are padded with 3 × 7 = 21 empty cells.
                for (var i = 0; i < StatsGroups.Length * StatsColumns.Length; i++)
                {
                    _row!.Add(null);
                }
                return;
            }
            foreach (var group in new[] { stats.All, stats.Shiba, stats.Dirt })
            {
                _row!.Add(group.Total);
                _row.Add(group.Chaku1);
                _row.Add(group.Chaku2);
                _row.Add(group.Chaku3);
                _row.Add(group.Chakugai);
                _row.Add(Percent(group.WinRatio));
                if (group.RentaiRatio is { } ratio)
                {
                    // The colour comes from the raw ratio while the cell shows the percentage,
                    // e.g. 0.256 is written as 25.6.
                    AddRank(Percent(ratio), Rank.OfRentaiRatio(ratio));
                }
                else
                {
                    _row.Add(null);
                }
            }
        }

        /// <summary>0〜100 の % は小数第 1 位まで（四捨五入は .NET の丸め誤差を避け PyMath.Round）。</summary>
        private static object? Percent(double? ratio) => ratio is { } r ? PyMath.Round(r * 100.0, 1) : null;

        /// <summary>
        /// Rows 0, 3 and 4 are bold and row 3 is centred; freezing five rows and one column keeps
        /// the headings and names in view while scrolling.
        /// </summary>
        public ExcelBook.Sheet Build(string name) => new(name, _rows)
        {
            BoldRows = new HashSet<int> { 0, 3, 4 },
            CenterRows = new HashSet<int> { 3 },
            NoWidthRows = ExportHeader.NoWidthRows,
            CenterColumns = _center,
            FreezeRows = 5,   // 見出しの行まで
            FreezeColumns = 1,
            ColumnFormats = _formats,
            Fills = _fills,
            Merges = _merges,
        };
    }
}
