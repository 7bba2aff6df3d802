/*
 * Describes every column of the training list grid: its header, width and alignment, its display
 * group, the text and colours of each cell, and its sort key. GroupOf, HaronOf and LapOf work from
 * the numeric order of ChokyoListCol values, so the enum must keep its groups contiguous and in
 * order. A row is either a training item or a race row (item.IsRace). Race rows fill only a few
 * columns, through RaceRowText. Sort keys are numeric where a column has a number behind it;
 * otherwise they fall back to the cell text produced by Text.
 */
using System.Globalization;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Chokyo;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;

namespace JvMlKeiba.App;

/// <summary>
/// 調教一覧グリッドの列定義。見出し・幅・寄せ・グループ、セルの文字と色、並べ替えキーを返す。
/// </summary>
internal static class ChokyoListColumns
{
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;

    /// <summary>
    /// Race rows use these columns. RaceRowText writes the race text in Time and ends the range at
    /// Lap1. It puts popularity in the 4F deviation column and finishing position in the 1F
    /// deviation column.
    /// </summary>
    public const ChokyoListCol RaceTextFrom = ChokyoListCol.Time;
    public const ChokyoListCol RaceTextTo = ChokyoListCol.Lap1;
    public const ChokyoListCol RaceNinkiCol = ChokyoListCol.Hensachi4;
    public const ChokyoListCol RaceChakujunCol = ChokyoListCol.Hensachi1;

    /// <summary>日付・曜日を除いた列。</summary>
    public static readonly ChokyoListCol[] Day = Enum.GetValues<ChokyoListCol>()
        .Where(c => c is not (ChokyoListCol.Date or ChokyoListCol.Youbi))
        .ToArray();

    /// <summary>調教師を除いた列。</summary>
    public static readonly ChokyoListCol[] Chokyoshi = Enum.GetValues<ChokyoListCol>()
        .Where(c => c != ChokyoListCol.Chokyoshi)
        .ToArray();

    /// <summary>馬・次走グループを除いた列。</summary>
    public static readonly ChokyoListCol[] Uma = Enum.GetValues<ChokyoListCol>()
        .Where(c => GroupOf(c) is not ("馬" or "次走"))
        .ToArray();

    /// <summary>既定で隠す列（7F 以上のハロン、5F 以上のラップ）。</summary>
    public static readonly ChokyoListCol[] DefaultHidden = Enum.GetValues<ChokyoListCol>()
        .Where(c => HaronOf(c) >= 7 || LapOf(c) >= 5)
        .ToArray();

    /// <summary>
    /// Holds only the columns that are neither haron nor lap, because Of builds those two kinds on
    /// the fly. The next-race columns reuse the race history grid definitions, so both grids look
    /// the same. An enum value missing from here that is also not a haron or lap column makes Of
    /// throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<ChokyoListCol, GridColumn> Definitions = new()
    {
        [ChokyoListCol.Date] = new GridColumn("調教日", 10, AlignCenter),
        [ChokyoListCol.Youbi] = new GridColumn("曜", ColWidth.Full(1), AlignCenter),
        [ChokyoListCol.Time] = new GridColumn("時刻", 5, AlignCenter),
        [ChokyoListCol.Place] = new GridColumn("場所", ColWidth.Full(2), AlignCenter),
        [ChokyoListCol.Course] = new GridColumn("コース", ColWidth.Full(3), AlignCenter),
        [ChokyoListCol.WoodCourse] = new GridColumn("コ", ColWidth.Full(1), AlignCenter),
        [ChokyoListCol.Mawari] = new GridColumn("回", ColWidth.Full(1), AlignCenter),
        [ChokyoListCol.UmaName] = new GridColumn("馬名", ColWidth.Full(9), AlignLeft),
        [ChokyoListCol.SexAge] = new GridColumn("性齢", ColWidth.Full(2), AlignCenter),
        [ChokyoListCol.Chokyoshi] = new GridColumn("調教師", ColWidth.Full(4), AlignLeft),
        [ChokyoListCol.Hensachi4] = new GridColumn("4F", 6, AlignCenter),
        [ChokyoListCol.Hensachi1] = new GridColumn("1F", 6, AlignCenter),
        [ChokyoListCol.NextDate] = new GridColumn("日付", 10, AlignCenter),
        [ChokyoListCol.NextPlace] = RaceHistoryColumns.Of(RaceHistoryCol.Place),
        [ChokyoListCol.NextRaceNumber] = RaceHistoryColumns.Of(RaceHistoryCol.RaceNumber),
        [ChokyoListCol.NextRaceName] = RaceHistoryColumns.Of(RaceHistoryCol.RaceName),
        [ChokyoListCol.NextNinki] = RaceHistoryColumns.Of(RaceHistoryCol.Ninki),
        [ChokyoListCol.NextChakujun] = RaceHistoryColumns.Of(RaceHistoryCol.Chakujun),
    };

    /// <summary>
    /// Static initializers run in textual order, so DefaultHidden must stay above this line. These
    /// columns are all haron or lap, so NameOf never reaches Definitions for them.
    /// </summary>
    public static readonly IReadOnlyCollection<string> DefaultHiddenNames = DefaultHidden.Select(NameOf).ToArray();

    /// <summary>
    /// Haron headers are 5 wide and lap headers 4 wide, with the distance as caption. For example,
    /// Haron10 gives "10F".
    /// </summary>
    public static GridColumn Of(ChokyoListCol col)
    {
        if (HaronOf(col) is int haron)
            return new GridColumn($"{haron}F", 5, AlignCenter);
        if (LapOf(col) is int lap)
            return new GridColumn($"{lap}F", 4, AlignCenter);
        return Definitions[col];
    }

    /// <summary>
    /// Each check is an upper bound on the enum order, tested top-down. Every value after Mawari up
    /// to Chokyoshi falls in 馬, and anything past Hensachi1 is 次走.
    /// </summary>
    public static string GroupOf(ChokyoListCol col)
    {
        if (col <= ChokyoListCol.Mawari) return "調教";
        if (col <= ChokyoListCol.Chokyoshi) return "馬";
        if (col <= ChokyoListCol.Haron2) return "ハロン";
        if (col <= ChokyoListCol.Lap1) return "ラップ";
        if (col <= ChokyoListCol.Hensachi1) return "偏差値";
        return "次走";
    }

    /// <summary>
    /// The three one-character headers get a spelled-out name, and haron and lap columns get a
    /// group prefix so their identical "nF" captions can be told apart. Otherwise the name is a
    /// fixed label or the header caption.
    /// </summary>
    public static string NameOf(ChokyoListCol col)
    {
        switch (col)
        {
            case ChokyoListCol.Youbi:
                return "曜（曜日）";
            case ChokyoListCol.WoodCourse:
                return "コ（ウッドのコース）";
            case ChokyoListCol.Mawari:
                return "回（回り）";
        }
        if (HaronOf(col).HasValue) return "ハロン " + Of(col).Caption;
        if (LapOf(col).HasValue) return "ラップ " + Of(col).Caption;
        return col switch
        {
            ChokyoListCol.Hensachi4 => "偏差値 4F",
            ChokyoListCol.Hensachi1 => "偏差値 1F",
            ChokyoListCol.NextDate => "次走の日付",
            ChokyoListCol.NextPlace => "次走の場",
            ChokyoListCol.NextRaceNumber => "次走の R",
            ChokyoListCol.NextRaceName => "次走のレース名",
            ChokyoListCol.NextNinki => "次走の人気",
            ChokyoListCol.NextChakujun => "次走の着",
            _ => Of(col).Caption,
        };
    }

    /// <summary>ハロン列なら距離（10F〜2F）、それ以外は null。</summary>
    private static int? HaronOf(ChokyoListCol col) =>
        col >= ChokyoListCol.Haron10 && col <= ChokyoListCol.Haron2
            ? 10 - (col - ChokyoListCol.Haron10)
            : null;

    /// <summary>ラップ列なら距離（10F〜1F）、それ以外は null。</summary>
    private static int? LapOf(ChokyoListCol col) =>
        col >= ChokyoListCol.Lap10 && col <= ChokyoListCol.Lap1
            ? 10 - (col - ChokyoListCol.Lap10)
            : null;

    /// <summary>
    /// Age is the plain difference of the four-digit year prefixes, ignoring month and day. Years
    /// four apart give "4" after the sex text. A short or unparsable birth date, or birth year 0,
    /// yields the sex alone. NumberStyles.None rejects signs and spaces.
    /// </summary>
    private static string SexAgeAt(Domain.Entities.Uma? u, string date)
    {
        if (u == null) return "";
        if (u.BirthDate.Length < 4 || date.Length < 4
            || !int.TryParse(u.BirthDate.Substring(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int birthYear)
            || birthYear == 0)
        {
            return u.Sex.ToS();
        }
        int age = int.Parse(date.Substring(0, 4), CultureInfo.InvariantCulture) - birthYear;
        return u.Sex.ToS() + age.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The name comes first from the horse master data, then from the next race entry, and finally
    /// falls back to the raw horse code.
    /// </summary>
    public static string UmaNameOf(ChokyoListItem item)
    {
        string? name = item.Uma?.Name;
        if (!string.IsNullOrEmpty(name)) return name;
        string? nextName = item.NextRace?.UmaName;
        if (!string.IsNullOrEmpty(nextName)) return nextName;
        return item.UmaCode;
    }

    /// <summary>
    /// The race name is preferred, and the race condition text is the fallback. It returns "" only
    /// when the race itself is missing.
    /// </summary>
    private static string RaceText(RaceUma run)
    {
        string? raceName = run.Race?.RaceName;
        if (!string.IsNullOrEmpty(raceName)) return raceName;
        return run.Race?.Joken.ToS() ?? "";
    }

    private static string RaceRowText(ChokyoListCol col, RaceUma race, ref CellStyle style)
    {
        // The background is set before the switch, so even the blank cells of a race row carry the
        // race background.
        style.Back = HanroTimelineRace.Back;
        switch (col)
        {
            case ChokyoListCol.Date:
                return RaceHistoryColumns.FormatDate(race.RaceCode.RaceDate);
            case ChokyoListCol.Youbi:
                return Youbi.Of(race.RaceCode.RaceDate);
            case ChokyoListCol.Time:
                // The race text is left-aligned, unlike the centered Time column it sits in.
                style.Align = AlignLeft;
                return HanroTimelineRace.Text(race);
            case ChokyoListCol.Hensachi4:
                CellColors.PaintNinki(ref style, race.Ninki);
                return HanroTimelineRace.NinkiText(race);
            case ChokyoListCol.Hensachi1:
                CellColors.PaintChakujun(ref style, race.Chakujun);
                return HanroTimelineRace.ChakujunText(race);
            default:
                return "";
        }
    }

    public static string Text(ChokyoListCol col, ChokyoListItem item, ref CellStyle style)
    {
        // Race rows are handled completely here and never reach the training-item columns below.
        if (item.IsRace) return RaceRowText(col, item.Race, ref style);

        // Haron and lap are tested before the switch, because those columns have no case of their
        // own.
        if (HaronOf(col) is int haron) return Wood.TimeToS(item.Haron(haron));
        if (LapOf(col) is int lap) return Wood.TimeToS(item.Lap(lap));

        var next = item.NextRace;
        switch (col)
        {
            case ChokyoListCol.Date:
                return RaceHistoryColumns.FormatDate(item.Date);
            case ChokyoListCol.Youbi:
                return Youbi.Of(item.Date);
            case ChokyoListCol.Time:
                return ChokyoText.Time(item.Time);
            case ChokyoListCol.Place:
                return item.TcKubun.ToS();
            case ChokyoListCol.Course:
                return ChokyoPattern.CourseText(item.Course);
            case ChokyoListCol.WoodCourse:
                return item.Wood?.CourseToS() ?? "";
            case ChokyoListCol.Mawari:
                return item.Wood?.MawariToS() ?? "";
            case ChokyoListCol.UmaName:
                // Only this column and Chokyoshi paint a check colour, looked up by horse code or
                // trainer code.
                style.Bold = true;
                CellColors.PaintCheck(ref style, Checks.Find(CheckKind.Uma, item.UmaCode));
                return UmaNameOf(item);
            case ChokyoListCol.SexAge:
                return SexAgeAt(item.Uma, item.Date);
            case ChokyoListCol.Chokyoshi:
                // Without horse data there is no trainer code, so the cell stays blank and
                // unpainted.
                if (item.Uma == null) return "";
                CellColors.PaintCheck(ref style, Checks.Find(CheckKind.Chokyoshi, item.Uma.ChokyoshiCode));
                return NameText.ListName(item.Uma.ChokyoshiName);
            case ChokyoListCol.Hensachi4:
                return Hensachi(item.Haron4Hensachi, ref style);
            case ChokyoListCol.Hensachi1:
                return Hensachi(item.Lap1Hensachi, ref style);
            case ChokyoListCol.NextDate:
                // Every next-race column is blank when the item has no next race. The race history
                // formatter is reused so the cells match that grid.
                return next != null ? RaceHistoryColumns.FormatDate(next.RaceCode.RaceDate) : "";
            case ChokyoListCol.NextPlace:
                return next != null ? RaceHistoryColumns.Text(RaceHistoryCol.Place, next, ref style, null) : "";
            case ChokyoListCol.NextRaceNumber:
                return next != null ? RaceHistoryColumns.Text(RaceHistoryCol.RaceNumber, next, ref style, null) : "";
            case ChokyoListCol.NextRaceName:
                return next != null ? RaceText(next) : "";
            case ChokyoListCol.NextNinki:
                return next != null ? RaceHistoryColumns.Text(RaceHistoryCol.Ninki, next, ref style, null) : "";
            case ChokyoListCol.NextChakujun:
                return next != null ? RaceHistoryColumns.Text(RaceHistoryCol.Chakujun, next, ref style, null) : "";
            default:
                return "";
        }
    }

    /// <summary>
    /// Colour and text come from the same deviation value, so a null value is both painted and
    /// formatted by the same rules.
    /// </summary>
    private static string Hensachi(double? value, ref CellStyle style)
    {
        CellColors.PaintChokyoHensachi(ref style, value);
        return ChokyoHensachi.ToS(value);
    }

    /// <summary>
    /// The rows are passed only to the text fallback, and the numeric keys ignore them.
    /// </summary>
    public static IGridSortKey<ChokyoListItem> SortKeyOf(ChokyoListCol col, IEnumerable<ChokyoListItem> rows)
    {
        // Haron and lap times sort ascending by seconds, so faster times come first.
        if (HaronOf(col) is int haron)
            return GridSortKey<ChokyoListItem>.Asc(new Func<ChokyoListItem, double?>(i => i.Haron(haron).Seconds));
        if (LapOf(col) is int lap)
            return GridSortKey<ChokyoListItem>.Asc(new Func<ChokyoListItem, double?>(i => i.Lap(lap).Seconds));

        switch (col)
        {
            // Deviation values sort descending, so the highest comes first.
            case ChokyoListCol.Hensachi4:
                return GridSortKey<ChokyoListItem>.Desc(new Func<ChokyoListItem, double?>(i => i.Haron4Hensachi));
            case ChokyoListCol.Hensachi1:
                return GridSortKey<ChokyoListItem>.Desc(new Func<ChokyoListItem, double?>(i => i.Lap1Hensachi));
            case ChokyoListCol.Date:
                // The date and time digits are joined into one number, so items sort newest-first
                // down to the time. Any non-digit character turns the key into null.
                return GridSortKey<ChokyoListItem>.Desc(new Func<ChokyoListItem, double?>(i => Number(i.Date + i.Time)));
            case ChokyoListCol.Time:
                return GridSortKey<ChokyoListItem>.Asc(new Func<ChokyoListItem, double?>(i => Number(i.Time)));
            case ChokyoListCol.NextDate:
                return GridSortKey<ChokyoListItem>.Asc(new Func<ChokyoListItem, double?>(
                    i => i.NextRace != null ? Number(i.NextRace.RaceCode.RaceDate) : null));
            case ChokyoListCol.NextRaceNumber:
                // Values of zero or below become null, so a missing race number, popularity or
                // position is not ranked as the best.
                return GridSortKey<ChokyoListItem>.Asc(new Func<ChokyoListItem, double?>(
                    i => i.NextRace?.RaceCode.RaceNumber is int n && n > 0 ? n : null));
            case ChokyoListCol.NextNinki:
                return GridSortKey<ChokyoListItem>.Asc(new Func<ChokyoListItem, double?>(
                    i => i.NextRace?.Ninki.ToI is int n && n > 0 ? n : null));
            case ChokyoListCol.NextChakujun:
                return GridSortKey<ChokyoListItem>.Asc(new Func<ChokyoListItem, double?>(
                    i => i.NextRace?.Chakujun.ToI is int n && n > 0 ? n : null));
            default:
                // Columns without a numeric key sort by their displayed text. Style changes made
                // by Text go into a throwaway CellStyle and are discarded.
                return GridSortKey<ChokyoListItem>.ByText(rows, new Func<ChokyoListItem, string>(i =>
                {
                    var style = default(CellStyle);
                    return Text(col, i, ref style);
                }));
        }
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so a separator, sign or space gives null instead of a
    /// number.
    /// </summary>
    private static double? Number(string digits) =>
        double.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out double value) ? value : null;
}
