/*
 * Builds a statistics tab on top of an EntriesTab, with one column group per block id and seven
 * columns per group: three placing counts, an out-of-place count and three rates. The constructor
 * keeps the caller's hasData and valueOf delegates and passes CellText to EntriesTab as the cell
 * formatter. CellText gets the horse's value for a block from valueOf and formats one item of it.
 * Reload passes entries and block titles straight through. TitleParts separately splits a race
 * code and an optional race into place, track, distance and condition text.
 */
using System.Globalization;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

// 個別成績のセル装飾（統計系タブ共通のレイアウト）
internal sealed class EntriesStatsTab
{
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    private static readonly GridColumn[] StatColumns =
    [
        new("1", ColWidth.Narrow, AlignRight),
        new("2", ColWidth.Narrow, AlignRight),
        new("3", ColWidth.Narrow, AlignRight),
        new("外", ColWidth.Narrow, AlignRight),
        new("勝率", ColWidth.Percent, AlignRight),
        new("連率", ColWidth.Percent, AlignRight),
        new("複率", ColWidth.Percent, AlignRight),
    ];

    /// <summary>
    /// These ids follow the order of StatColumns, so an item index selects both the header and its
    /// id.
    /// </summary>
    private static readonly string[] StatColumnIds = EntriesColumnGroup.Ids(
        "q5nl1f06", "qyfejx2p", "o9d8xmli", "y26vi64r", "ld0mhk8p", "u4xkjy3s", "jau1muaz");

    private readonly Func<RaceUma, bool> _hasData;
    private readonly Func<RaceUma, int, StatsBlockValue> _valueOf;
    private readonly EntriesTab _tab;

    public EntriesStatsTab(OddsGrid grid, string tabId, string[] blockIds,
        Func<RaceUma, bool> hasData, Func<RaceUma, int, StatsBlockValue> valueOf, Action<int> openUma)
    {
        _hasData = hasData;
        _valueOf = valueOf;
        _tab = new EntriesTab(grid, ColumnGroups(blockIds), CellText, openUma,
            left: EntriesLeft.Basic, commonModels: true) { TabId = tabId };
    }

    /// <summary>
    /// Every block id gets a group with an empty title, and all groups share the same columns and
    /// column ids.
    /// </summary>
    internal static EntriesColumnGroup[] ColumnGroups(string[] blockIds) =>
        [.. blockIds.Select(id => new EntriesColumnGroup("", StatColumns, ColumnIds: StatColumnIds) { Id = id })];

    public void Reload(List<RaceUma> entries, string[] blockTitles) => _tab.Reload(entries, blockTitles);

    /// <summary>
    /// A horse for which hasData is false shows "0" in every column, the rate columns included.
    /// </summary>
    private string CellText(RaceUma h, int block, int item, ref CellStyle style) =>
        !_hasData(h) ? "0" : StatText(_valueOf(h, block), item, ref style);

    private static string StatText(StatsBlockValue v, int item, ref CellStyle style)
    {
        if (v.AllDash) return "";
        // Items 0 to 3 are placing counts, and items 4 to 6 read Ratios[item - 4], so item 5 reads
        // Ratios[1].
        if (item < 4)
        {
            if (v.Count is not { } c) return v.CountIfNull;
            int n = item switch { 0 => c.Chaku1, 1 => c.Chaku2, 2 => c.Chaku3, _ => c.Chakugai };
            return n.ToString(CultureInfo.InvariantCulture);
        }
        double? r = v.Ratios?[item - 4];
        // Only the 連率 column is coloured by rank, and only when its ratio is present.
        if (item == 5 && r is { } rate) CellColors.PaintRank(ref style, Rank.OfRentaiRatio(rate));
        return RateText.OfRatio(r);
    }

    // 競馬場・トラック種別・距離・条件
    public static (string, string, string, string) TitleParts(RaceCode raceCode, Race? race)
    {
        string place = raceCode.Place.ToS();
        string track = race?.Track.TypeShort ?? "";
        // Drops surrounding whitespace and leading zeros from the distance code, so "0800" becomes
        // "800".
        string kyori = race?.Kyori.Code.Trim().TrimStart('0') ?? "";
        string joken = race?.Joken.ToS() ?? "";
        return (place, track, kyori, joken);
    }
}
