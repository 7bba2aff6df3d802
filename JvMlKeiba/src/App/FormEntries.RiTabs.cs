/*
 * Builds the entry-grid tabs for each RI kind, for past-race levels and for the summary. Each tab
 * gets an EntriesTab with its column groups and three callbacks: one gives a cell's text and style
 * from (horse, group, item), one gives a sort key, and one gives the past run behind a column.
 * Group and item indexes must match the order of the arrays built by the *ColumnGroups methods.
 * RI-tab values come from _riViews, looked up per kind and per horse code; past-run cells read
 * PastRaces directly.
 */
using System.Globalization;

using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Controls;


namespace JvMlKeiba.App;

public partial class FormEntries : Form, IPreparedChild, IUmaMarkEditor, IUmaMenuHost
{

    /// <summary>
    /// Items 0–2 pick a kind by position in RiKinds.All and show the horse's own value for that
    /// kind. Any higher item marks "新" when the current RI beats every RI among the first PastCount
    /// past runs.
    /// </summary>
    static string OwnIndexText(RaceUma h, int item, ref CellStyle style)
    {
        if (item < 3)
        {
            RiKind kind = RiKinds.All[item];
            RaceUmaRi? own = h.RiOf(kind);
            if (own is null) return "";
            return BoldIndex(own.Ri, v => IndexColor.Ri(kind, v), ref style);
        }
        // Casting to double? makes Max return null instead of throwing when no past run has an RI;
        // a null PastRaces is treated as an empty list.
        double? max = (h.PastRaces ?? new List<RaceUma>()).Take(PastCount).Where(p => p.Ri is not null).Select(p => (double?)p.Ri!.Ri).Max();
        RaceUmaRi? current = h.Ri;
        // Shown only on a strict new high: past 60 and 62 with current 63 gives "新", but current
        // 62 gives "". No past RI also gives blank.
        if (current is null || max is not { } m || current.Ri <= m) return "";
        style.Bold = true;
        style.Text = IndexColor.Emphasis;
        return "新";
    }

    /// <summary>その指数での過去走の結果（太字の指数＋本走とトラック種別違いを下線）。該当の指数が無い走りは空欄。</summary>
    static string PastRiResultText(RaceUma h, RiKind kind, int item, ref CellStyle style)
    {
        // The item is the zero-based past-run index, so a horse with fewer runs leaves the later
        // columns blank.
        List<RaceUma>? prior = h.PastRaces;
        if (prior is null || item >= prior.Count) return "";
        RaceUmaRi? r = prior[item].RiOf(kind);
        if (r is null) return "";
        // The underline is set only when both races are known and their track type codes differ;
        // otherwise the style is left as it came in.
        if (h.Race is not null && prior[item].Race is not null
            && prior[item].Race!.Track.TypeCode != h.Race.Track.TypeCode)
            style.Underline = true;
        return BoldIndex(r.Ri, x => IndexColor.Ri(kind, x), ref style);
    }

    /// <summary>
    /// Formats with zero decimals and colours the cell from the given colour function.
    /// </summary>
    static string BoldIndex(double raw, Func<double, Color> color, ref CellStyle style) =>
        CellColors.IndexText(ref style, raw, 0, color);

    /// <summary>
    /// Stable tab identifiers per kind; any kind other than Ri and Fi shares the last one.
    /// </summary>
    internal static string RiTabId(RiKind kind) => kind switch
    {
        RiKind.Ri => "h0x9wjhp",
        RiKind.Fi => "qdnwwmrw",
        _ => "dzo8v1cb",
    };

    /// <summary>
    /// Builds seven groups in a fixed order: 0 pre-race ability, 1 corrected, 2 aptitude, 3 last
    /// run, 4 last-three average, 5 last-three best, 6 past runs. RiCellText, RiSortKey and
    /// AddRiTab's pastRun callback all rely on these indexes.
    /// </summary>
    internal static EntriesColumnGroup[] RiColumnGroups(RiKind kind)
    {
        string name = RiKinds.Name(kind);
        // Groups 3–5 share these column ids, so their average/diff/rank columns are identified
        // alike across the three groups.
        string[] riSub = EntriesColumnGroup.Ids(
            "kahc4t4j",
            "j57p54hs",
            "gj3il4zz");
        // One 4-wide column per past run, labelled "1走" up to PastCount.
        var pastRun = new GridColumn[PastCount];
        for (int i = 0; i < PastCount; i++) pastRun[i] = new GridColumn($"{i + 1}走", (ColWidth)4, HorizontalAlignment.Right);
        // A local function, so each of the three groups gets its own new column array.
        GridColumn[] AvgDiffRank() =>
        [
            new("平均", (ColWidth)5, HorizontalAlignment.Right),
            new("差", (ColWidth)6, HorizontalAlignment.Right),
            new("順位", (ColWidth)4, HorizontalAlignment.Right),
        ];
        return
        [
            new("レース前の力",
                [
                    new("力", (ColWidth)5, HorizontalAlignment.Right),
                    new("±", (ColWidth)4, HorizontalAlignment.Right),
                    new("順", (ColWidth)2, HorizontalAlignment.Center),
                ], null, Id: "s4qeq92r",
                ColumnIds: EntriesColumnGroup.Ids("jegi9323", "ugfafttv", "gj3il4zz")),
            new("補正" + name,
                [
                    new(name, (ColWidth)5, HorizontalAlignment.Right),
                    new("補正", (ColWidth)5, HorizontalAlignment.Right),
                    new("順", (ColWidth)2, HorizontalAlignment.Center),
                ], null, Id: "ztv0q440",
                ColumnIds: EntriesColumnGroup.Ids("jegi9323", "oucm3ju7", "gj3il4zz")),
            new("適性" + name,
                [
                    new("適性", (ColWidth)5, HorizontalAlignment.Right),
                    new(name, (ColWidth)5, HorizontalAlignment.Right),
                    new("順", (ColWidth)2, HorizontalAlignment.Center),
                ], "適性", Id: "awotyju1",
                ColumnIds: EntriesColumnGroup.Ids("jegi9323", "i7fqujd9", "gj3il4zz")),
            new("前走平均/差", AvgDiffRank(), "前走", "ebwoibvb", riSub),
            new("前3走平均/前走差", AvgDiffRank(), "前3走", "vkj3ogdo", riSub),
            new("前3走最高" + name, AvgDiffRank(), "最高", "n6suc7wi", riSub),
            new("過去走",
                pastRun, null, Id: "zkg9v9cv",
                ColumnIds: EntriesColumnGroup.PastRunColumnIds),
        ];
    }

    /// <summary>
    /// The cell callback captures the kind, so each RI tab reads its own views. Only group 6 maps
    /// columns to a past run; item n is the n-th past race.
    /// </summary>
    private EntriesTab AddRiTab(RiKind kind)
    {
        return new(AddPage(RiKinds.Name(kind)), RiColumnGroups(kind),
            (RaceUma h, int group, int item, ref CellStyle style) => RiCellText(kind, h, group, item, ref style),
            OpenUma, EntriesLeft.Basic,
            sortKey: (group, item) => RiSortKey(kind, group, item), pastRun: (h, group, item) => group == 6 ? PastRun(h, item) : null)
        {
            TabId = RiTabId(kind),
        };
    }

    /// <summary>
    /// Two-level lookup, first by kind and then by horse code. A missing kind or a missing horse
    /// both give null, which the callers show as a blank cell.
    /// </summary>
    RiRaceView? RiViewOf(RiKind kind, RaceUma h)
        => _riViews.TryGetValue(kind, out Dictionary<string, RiRaceView>? map) && map.TryGetValue(h.UmaCode, out var v) ? v : null;

    /// <summary>
    /// Group 6 is read from PastRaces and works without a view; all other groups need the horse's
    /// RiRaceView and are blank without one.
    /// </summary>
    string RiCellText(RiKind kind, RaceUma h, int group, int item, ref CellStyle style)
    {
        if (group == 6) return PastRiText(kind, h, item, ref style);
        RiRaceView? v = RiViewOf(kind, h);
        if (v is null) return "";
        // The aptitude column of group 2 is plain text with one decimal and no colouring.
        if (group == 2 && item == 0) return PyMath.FormatFloat(v.Aptitude, 1);
        // 左の3欄（力・補正・適性）は値/差/順の順
        if (group <= 2)
        {
            // Group 2 falls to the default arm, so it uses the aptitude-adjusted ability and its
            // rank.
            double? level = group switch { 0 => v.Ability, 1 => v.Expected, _ => v.AbilityApt };
            int? rank = group switch { 0 => v.AbilityRank, 1 => v.ExpectedRank, _ => v.AbilityAptRank };
            // Remaps group 2's layout onto the value/diff/rank cases: item 1 (the value) goes to
            // case 0 and item 2 (the rank) goes to case 2. Item 0 has already returned above.
            if (group == 2) item = item == 1 ? 0 : 2; // 適性欄は適性/値/順の並び
            switch (item)
            {
                case 0: return CellColors.IndexText(ref style, level, 1, x => IndexColor.Ri(kind, x));
                case 1: return PyMath.FormatFloat(group == 0 ? v.AbilitySd : v.ExpectedOffset, 1);
                default:
                    if (rank is not { } r) return "";
                    CellColors.PaintRank(ref style, r);
                    return r.ToString(CultureInfo.InvariantCulture);
            }
        }
        // 右の3欄（前走/3走平均/最高）は平均/差/順の順
        RiDiff d = group switch { 3 => v.Last1, 4 => v.Last3Avg, _ => v.Last3Max };
        switch (item)
        {
            case 0: return PyMath.FormatFloat(d.Average, 2);
            case 1:
                // The diff cell is coloured by a rank derived from the diff itself. A null diff
                // keeps the style and formats as whatever FormatFloat gives for null.
                if (d.Diff is { } diff) CellColors.PaintRank(ref style, Rank.OfIndexDiff(diff));
                return PyMath.FormatFloat(d.Diff, 2);
            default: return PyMath.FormatFloat(d.RankRatio, 2);
        }
    }

    /// <summary>
    /// Returns null for a negative index, an index past the end or missing history, so callers can
    /// pass any column index.
    /// </summary>
    static RaceUma? PastRun(RaceUma h, int n)
    {
        List<RaceUma>? prior = h.PastRaces;
        return prior is not null && n >= 0 && n < prior.Count ? prior[n] : null;
    }

    /// <summary>過去走の指数。本走と場違い（芝/ダート替わり）なら下線。</summary>
    static string PastRiText(RiKind kind, RaceUma h, int n, ref CellStyle style)
    {
        // The same blank-cell rule as PastRun: no history, or no n-th race.
        if (h.PastRaces is null || n >= h.PastRaces.Count) return "";
        RaceUma past = h.PastRaces[n];
        RaceUmaRi? r = past.RiOf(kind);
        if (r is null) return "";
        string text = CellColors.IndexText(ref style, r.Ri, 0, x => IndexColor.Ri(kind, x));
        // Underline also turns on when either race is unknown, because the comparison is by track
        // type name.
        style.Underline = h.Race is null || past.Race is null || h.Race.Track.TypeName != past.Race.Track.TypeName;
        return text;
    }

    /// <summary>指数タブの並び替え。</summary>
    EntriesSortKey? RiSortKey(RiKind kind, int group, int item) => (group, item) switch
    {
        (0, 0) or (0, 2) => EntriesSortKey.Desc(h => RiViewOf(kind, h)?.Ability),
        (0, 1) => EntriesSortKey.Asc(h => RiViewOf(kind, h)?.AbilitySd),
        (1, 0) or (1, 2) => EntriesSortKey.Desc(h => RiViewOf(kind, h)?.Expected),
        (1, 1) => EntriesSortKey.Desc(h => RiViewOf(kind, h)?.ExpectedOffset),
        (2, 0) => EntriesSortKey.Desc(h => RiViewOf(kind, h)?.Aptitude),
        (2, _) => EntriesSortKey.Desc(h => RiViewOf(kind, h)?.AbilityApt),
        (3, 1) => EntriesSortKey.Desc(h => RiViewOf(kind, h)?.Last1.Diff),
        (4, 1) => EntriesSortKey.Desc(h => RiViewOf(kind, h)?.Last3Avg.Diff),
        (5, 1) => EntriesSortKey.Desc(h => RiViewOf(kind, h)?.Last3Max.Diff),
        (6, _) => EntriesSortKey.Desc(h => h.PastRaces is { } p && item < p.Count ? p[item].RiOf(kind)?.Ri : null),
        _ => null,
    };

    /// <summary>
    /// One group per past run, each with member level (ELV) and result level (RLV); the group index
    /// is the past-run index.
    /// </summary>
    internal static EntriesColumnGroup[] RiLevelColumnGroups() =>
        [.. Enumerable.Range(0, PastCount).Select(i => new EntriesColumnGroup(
            $"{i + 1}走前",
            [
                new("ELV", (ColWidth)5, HorizontalAlignment.Right),
                new("RLV", (ColWidth)5, HorizontalAlignment.Right),
            ],
            null, Id: "zkg9v9cv",
            ColumnIds: EntriesColumnGroup.Ids(
                "k44wlfje",
                "fw0lc5bd")))];

    private EntriesTab AddRiLevelTab()
    {
        // The past run is chosen by group, not by item, because each group is one past run;
        // PastRunNumber turns zero-based group 0 into run number 1.
        return new(AddPage(RiLevelTab), RiLevelColumnGroups(), RiLevelCellText, OpenUma, EntriesLeft.Basic,
            pastRun: (h, group, _) => PastRun(h, group))
        {
            PastRunNumber = group => group + 1,
            TabId = RiLevelTabId,
        };
    }

    /// <summary>
    /// Item 0 is the member level and any other item is the result level. A race without Level
    /// passes null to LevelText.
    /// </summary>
    static string RiLevelCellText(RaceUma h, int group, int item, ref CellStyle style)
    {
        if (h.PastRaces is null || group >= h.PastRaces.Count) return "";
        RaceLevel? level = h.PastRaces[group].Race?.Level;
        return RaceHistoryColumns.LevelText(item == 0 ? level?.MemberLevel : level?.ResultLevel, ref style);
    }

    /// <summary>
    /// Groups 0–5 are the six model groups that SummarySortKey sorts through SummaryModels[group].
    /// The later groups follow in the order written, so the SummaryGroup cases used for sorting
    /// must match these positions.
    /// </summary>
    internal static EntriesColumnGroup[] SummaryColumnGroups()
    {
        // Each model group shows two columns, with "偏" first; SummarySortKey passes item == 0 to
        // pick between them.
        static GridColumn[] Model() =>
        [
            new("偏", (ColWidth)5, HorizontalAlignment.Right),
            new("RPR", (ColWidth)5, HorizontalAlignment.Right),
        ];
        return
        [
            new("1着モデル", Model(), "1着", "h07axa3m", ModelIds),
            new("1-2着モデル", Model(), "1-2着", "jazfxwqb", ModelIds),
            new("1-3着モデル", Model(), "1-3着", "let8wdhv", ModelIds),
            new("ランキング", Model(), "ランク", "ivg8y27o", ModelIds),
            new("逃げモデル", Model(), "逃げ", "dgziisrf", ModelIds),
            new("先行モデル", Model(), "先行", "nuh3vek2", ModelIds),
            new("騎手",
                [
                    new("連", (ColWidth)2, HorizontalAlignment.Right),
                    new("計", (ColWidth)3, HorizontalAlignment.Right),
                ], null, Id: KishuTabId,
                ColumnIds: EntriesColumnGroup.Ids(
                    "qkkxwba8",
                    "u6op2e0m")),
            new("レース",
                [
                    new("条", ColWidth.Full(1), HorizontalAlignment.Center),
                    new("計", (ColWidth)2, HorizontalAlignment.Right),
                    new("間", (ColWidth)3, HorizontalAlignment.Right),
                    new("叩", ColWidth.Full(1), HorizontalAlignment.Center),
                ], null, Id: "jg3et2jn",
                ColumnIds: EntriesColumnGroup.Ids(
                    "tatf8mef",
                    "egdesjm4",
                    "eh72mzu1",
                    "is57c363")),
            new("トラック",
                [
                    new("場", ColWidth.Full(1), HorizontalAlignment.Center),
                    new("回", ColWidth.Full(1), HorizontalAlignment.Center),
                    new("ト", ColWidth.Full(1), HorizontalAlignment.Center),
                    new("変", ColWidth.Full(1), HorizontalAlignment.Center),
                    new("距", (ColWidth)5, HorizontalAlignment.Right),
                ], null, Id: "b8b1fwom",
                ColumnIds: EntriesColumnGroup.Ids(
                    "eymdmtwi",
                    "pwh79exv",
                    "ol0fc3na",
                    "gl6liotw",
                    "efxj7sqq")),
            new("同条件",
                [
                    new("回", (ColWidth)2, HorizontalAlignment.Right),
                    new("人", (ColWidth)2, HorizontalAlignment.Right),
                    new("着", (ColWidth)2, HorizontalAlignment.Right),
                ], null, Id: "e876q56s",
                ColumnIds: EntriesColumnGroup.Ids(
                    "uad7szph",
                    "vv6owu2t",
                    "pgmhbaui")),
            new("位置平均",
                [
                    new("3C", (ColWidth)4, HorizontalAlignment.Right),
                    new("4C", (ColWidth)4, HorizontalAlignment.Right),
                ], null, Id: "hoi7uz75",
                ColumnIds: EntriesColumnGroup.Ids(
                    "eejf5mt8",
                    "fqw29740")),
            new("出遅",
                [new("率", (ColWidth)4, HorizontalAlignment.Center)], null, Id: "rbw2y942",
                ColumnIds: EntriesColumnGroup.Ids("pq1sm10g")),
            new("脚質",
                [
                    new("1", ColWidth.Full(1), HorizontalAlignment.Center),
                    new("2", ColWidth.Full(1), HorizontalAlignment.Center),
                    new("3", ColWidth.Full(1), HorizontalAlignment.Center),
                    new("4", ColWidth.Full(1), HorizontalAlignment.Center),
                    new("5", ColWidth.Full(1), HorizontalAlignment.Center),
                ], null, Id: "dinadz5w",
                ColumnIds: EntriesColumnGroup.Ids(
                    "a5a1sba9",
                    "viae7u6z",
                    "vcaw7p9m",
                    "qby788s9",
                    "hl2arna8")),
            new("RI",
                [
                    new("力", (ColWidth)5, HorizontalAlignment.Right),
                    new("順", (ColWidth)2, HorizontalAlignment.Center),
                    new("補正", (ColWidth)5, HorizontalAlignment.Right),
                    new("順", (ColWidth)2, HorizontalAlignment.Center),
                ], null, Id: "h0x9wjhp",
                ColumnIds: EntriesColumnGroup.Ids(
                    "s4qeq92r",
                    "f0bzpbs7",
                    "ztv0q440",
                    "albr5cyt")),
            new("前走Lv",
                [
                    new("ELV", (ColWidth)5, HorizontalAlignment.Right),
                    new("RLV", (ColWidth)5, HorizontalAlignment.Right),
                    new("ΔELV", (ColWidth)5, HorizontalAlignment.Right),
                ], null, Id: "we0snypx",
                ColumnIds: EntriesColumnGroup.Ids(
                    "k44wlfje",
                    "fw0lc5bd",
                    "vw7f4awc")),
        ];
    }

    /// <summary>
    /// commonModels is off for this tab, and only group 12 maps its items to past runs.
    /// </summary>
    private EntriesTab AddSummaryTab()
    {
        return new(AddPage("サマリー"), SummaryColumnGroups(), SummaryCellText, OpenUma, EntriesLeft.Basic,
            commonModels: false,
            sortKey: SummarySortKey, pastRun: (h, group, item) => group == 12 ? PastRun(h, item) : null)
        {
            TabId = SummaryTabId,
        };
    }

    /// <summary>サマリーの列→並び替え。</summary>
    static EntriesSortKey? SummarySortKey(int group, int item) => (SummaryGroup)group switch
    {
        _ when group <= 5 => EntriesTab.ModelSortKey(SummaryModels[group], item == 0),
        SummaryGroup.Position => EntriesSortKey.Asc(h =>
            h.Features?.Get(item == 0 ? "corner3_avg" : "corner4_avg")),
        SummaryGroup.Ri => item % 2 != 0
            ? EntriesSortKey.Asc(h => h.Features?.Ranked(item < 2 ? "ri_ability" : "ri_expected")?.Rank)
            : EntriesSortKey.Desc(h => h.Features?.Ranked(item < 2 ? "ri_ability" : "ri_expected")?.Value),
        SummaryGroup.Level => item switch
        {
            0 => EntriesSortKey.Desc(h => LastLevel(h)?.MemberLevel),
            1 => EntriesSortKey.Desc(h => LastLevel(h)?.ResultLevel),
            _ => EntriesSortKey.Asc(h => h.Features?.Get("race_ability_vs_last1race_race_ability_diff")),
        },
        _ => null,
    };

    /// <summary>
    /// Uses the first entry of PastRaces as the last run, the same as the "1走" column. An empty or
    /// null list gives null, which sorts like a missing value.
    /// </summary>
    static RaceLevel? LastLevel(RaceUma h) => h.PastRaces is [var last, ..] ? last.Race?.Level : null;

}
