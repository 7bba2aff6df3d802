/*
 * Describes every past-run column and turns one run into a cell's text, while color, bold and
 * underline go into the CellStyle passed by ref. Callers get column definitions from Of and narrow
 * a column set with Visible against the enum names the user hid. They then call Text for each
 * cell, or JogaiText for an exclusion row, which reuses Text for the race-side columns. Date and
 * UmaName can never be hidden: Visible keeps them and Choices never offers them. Passing a current
 * race turns on extra marks that compare each run with it.
 */
using System.Globalization;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;

namespace JvMlKeiba.App;

/// <summary>
/// 過去走（戦績）の表の列。見出し・幅・寄せ、セルの文字と色、列の出し分けを返す。
/// 馬詳細・レース馬検索・次走成績などの一覧が共通に使う。
/// </summary>
internal static class RaceHistoryColumns
{
    /// <summary>
    /// Short aliases used only inside the Definitions table.
    /// </summary>
    private const HorizontalAlignment AlignLeft = HorizontalAlignment.Left;
    private const HorizontalAlignment AlignCenter = HorizontalAlignment.Center;
    private const HorizontalAlignment AlignRight = HorizontalAlignment.Right;

    /// <summary>常に表示する列（列の選択に出さない）。</summary>
    private static readonly RaceHistoryCol[] AlwaysShown = [RaceHistoryCol.Date, RaceHistoryCol.UmaName];

    /// <summary>馬詳細の戦績に出せる列（馬名は馬が決まっているので出さない）。</summary>
    public static readonly RaceHistoryCol[] UmaHistory = Enum.GetValues<RaceHistoryCol>()
        .Where(c => c != RaceHistoryCol.UmaName).ToArray();

    /// <summary>レース馬検索の表に出せる列（すべて）。</summary>
    public static readonly RaceHistoryCol[] Search = Enum.GetValues<RaceHistoryCol>();

    /// <summary>
    /// Of, and Label through its default case, read this table with the indexer, so an enum member
    /// missing here throws KeyNotFoundException; UmaHistory and Search are built from all enum
    /// values and can hand out any member. Widths are given as full-width character counts (Full),
    /// a sample string (Text) or a plain cast of a number.
    /// </summary>
    private static readonly Dictionary<RaceHistoryCol, GridColumn> Definitions = new()
    {
        [RaceHistoryCol.Date] = new("日付", ColWidth.DateLen, AlignCenter),
        [RaceHistoryCol.Place] = new("場", ColWidth.Full(2), AlignCenter),
        [RaceHistoryCol.RaceNumber] = new("R", (ColWidth)2, AlignRight),
        [RaceHistoryCol.UmaName] = new("馬名", ColWidth.Full(9), AlignLeft),
        [RaceHistoryCol.RaceName] = new("レース名", ColWidth.Full(10), AlignLeft),
        [RaceHistoryCol.Shubetsu] = new("種別", ColWidth.Full(3), AlignCenter),
        [RaceHistoryCol.Jouken] = new("条件", ColWidth.Full(5), AlignLeft),
        [RaceHistoryCol.GradeJoukenChanged] = new("昇降", ColWidth.Full(2), AlignCenter),
        [RaceHistoryCol.Kigo] = new("記号", ColWidth.Full(5), AlignLeft),
        [RaceHistoryCol.Juryo] = new("重量", ColWidth.Full(3), AlignCenter),
        [RaceHistoryCol.Course] = new("コース", ColWidth.Text("芝0000"), AlignCenter),
        [RaceHistoryCol.CourseKubun] = new("コ", ColWidth.Full(1), AlignCenter),
        [RaceHistoryCol.KyoriDiff] = new("距離差", ColWidth.Text("+0000"), AlignRight),
        [RaceHistoryCol.Tenko] = new("天候", ColWidth.Full(2), AlignCenter),
        [RaceHistoryCol.Baba] = new("馬場", ColWidth.Full(2), AlignCenter),
        [RaceHistoryCol.Tousu] = new("頭", (ColWidth)2, AlignRight),
        [RaceHistoryCol.Waku] = new("枠", (ColWidth)2, AlignCenter),
        [RaceHistoryCol.Umaban] = new("番", (ColWidth)2, AlignCenter),
        [RaceHistoryCol.Mark] = new("印", ColWidth.Full(1), AlignCenter),
        [RaceHistoryCol.Odds] = new("単", (ColWidth)5, AlignRight),
        [RaceHistoryCol.Ninki] = new("人", (ColWidth)2, AlignCenter),
        [RaceHistoryCol.Chakujun] = new("着", (ColWidth)2, AlignCenter),
        [RaceHistoryCol.Kinryo] = new("斤量", (ColWidth)4, AlignRight),
        [RaceHistoryCol.Minarai] = new("習", ColWidth.Full(1), AlignCenter),
        [RaceHistoryCol.Kishu] = new("騎手", ColWidth.Full(4), AlignLeft),
        [RaceHistoryCol.KishuRank] = new("R", (ColWidth)1, AlignCenter),
        [RaceHistoryCol.KishuChanged] = new("替", ColWidth.Full(1), AlignCenter),
        [RaceHistoryCol.Chokyoshi] = new("調教師", ColWidth.Full(4), AlignLeft),
        [RaceHistoryCol.ChokyoshiRank] = new("R", (ColWidth)1, AlignCenter),
        [RaceHistoryCol.Blinker] = new("B", (ColWidth)1, AlignCenter),
        [RaceHistoryCol.Bataiju] = new("体重", (ColWidth)4, AlignCenter),
        [RaceHistoryCol.Zougen] = new("増減", (ColWidth)4, AlignCenter),
        [RaceHistoryCol.DaysSinceLastRace] = new("間隔", (ColWidth)4, AlignRight),
        [RaceHistoryCol.RotationCategory] = new("ロ", (ColWidth)2, AlignCenter),
        [RaceHistoryCol.Time] = new("タイム", (ColWidth)6, AlignCenter),
        [RaceHistoryCol.TimeDiff] = new("差", (ColWidth)4, AlignRight),
        [RaceHistoryCol.Corner1] = new("1C", (ColWidth)2, AlignCenter),
        [RaceHistoryCol.Corner2] = new("2C", (ColWidth)2, AlignCenter),
        [RaceHistoryCol.Corner3] = new("3C", (ColWidth)2, AlignCenter),
        [RaceHistoryCol.Corner4] = new("4C", (ColWidth)2, AlignCenter),
        [RaceHistoryCol.Agari] = new("上り", (ColWidth)4, AlignCenter),
        [RaceHistoryCol.Pci] = new("PCI", (ColWidth)5, AlignRight),
        [RaceHistoryCol.Pci3] = new("PCI3", (ColWidth)5, AlignRight),
        [RaceHistoryCol.Rpci] = new("RPCI", (ColWidth)5, AlignRight),
        [RaceHistoryCol.PciPace] = new("ペ", ColWidth.Full(1), AlignCenter),
        [RaceHistoryCol.Kyakushitsu] = new("脚", ColWidth.Full(1), AlignCenter),
        [RaceHistoryCol.Corner4InnerOrder] = new("4C内", (ColWidth)4, AlignRight),
        [RaceHistoryCol.Ri] = new("RI", (ColWidth)4, AlignRight),
        [RaceHistoryCol.Fi] = new("FI", (ColWidth)4, AlignRight),
        [RaceHistoryCol.Li] = new("LI", (ColWidth)4, AlignRight),
        [RaceHistoryCol.LevelMember] = new("ELV", (ColWidth)5, AlignRight),
        [RaceHistoryCol.LevelResult] = new("RLV", (ColWidth)5, AlignRight),
        [RaceHistoryCol.AiteUmaName] = new("相手", ColWidth.Full(9), AlignLeft),
        [RaceHistoryCol.Shoukin] = new("賞金", (ColWidth)6, AlignRight),
    };

    public static GridColumn Of(RaceHistoryCol col) => Definitions[col];

    /// <summary>
    /// Keeps the order and any repeats of cols; calling it with no arguments gives an empty array.
    /// </summary>
    public static GridColumn[] Of(params RaceHistoryCol[] cols) => cols.Select(c => Definitions[c]).ToArray();

    /// <summary>列を選ぶ窓に出す名前。見出しが短い列は意味を添える。</summary>
    public static string Label(RaceHistoryCol col) => col switch
    {
        RaceHistoryCol.Place => "場（競馬場）",
        RaceHistoryCol.RaceNumber => "R（レース番号）",
        RaceHistoryCol.GradeJoukenChanged => "昇降（△昇級・▽降級）",
        RaceHistoryCol.CourseKubun => "コ（コース区分）",
        RaceHistoryCol.KyoriDiff => "距離差（前走から）",
        RaceHistoryCol.Tousu => "頭（頭数）",
        RaceHistoryCol.Waku => "枠（枠番）",
        RaceHistoryCol.Umaban => "番（馬番）",
        RaceHistoryCol.Mark => "印（予想印）",
        RaceHistoryCol.Odds => "単（単勝オッズ）",
        RaceHistoryCol.Ninki => "人（人気）",
        RaceHistoryCol.Chakujun => "着（着順）",
        RaceHistoryCol.Minarai => "習（見習い）",
        RaceHistoryCol.KishuRank => "R（騎手のランク）",
        RaceHistoryCol.KishuChanged => "替（前走から騎手が替わった）",
        RaceHistoryCol.ChokyoshiRank => "R（調教師のランク）",
        RaceHistoryCol.Blinker => "B（ブリンカー）",
        RaceHistoryCol.DaysSinceLastRace => "間隔（前走からの日数）",
        RaceHistoryCol.RotationCategory => "ロ（ローテーションの区分）",
        RaceHistoryCol.TimeDiff => "差（タイム差）",
        RaceHistoryCol.Corner1 => "1C（1コーナーの順位）",
        RaceHistoryCol.Corner2 => "2C（2コーナーの順位）",
        RaceHistoryCol.Corner3 => "3C（3コーナーの順位）",
        RaceHistoryCol.Corner4 => "4C（4コーナーの順位）",
        RaceHistoryCol.PciPace => "ペ（ペース）",
        RaceHistoryCol.Kyakushitsu => "脚（脚質）",
        RaceHistoryCol.Corner4InnerOrder => "4C内（4コーナーで内から何頭目）",
        RaceHistoryCol.LevelMember => "ELV（出走馬のレベル）",
        RaceHistoryCol.LevelResult => "RLV（結果のレベル）",
        RaceHistoryCol.AiteUmaName => "相手（1着馬・2着馬）",
        _ => Of(col).Caption,
    };

    /// <summary>yyyyMMdd を yyyy/MM/dd にする。日付でなければ空。</summary>
    public static string FormatDate(string? date8) => MasterDates.Slash(date8);

    /// <summary>隠す列（列名 = 列挙子の名前）を除いた列。常に表示する列は残す。</summary>
    public static RaceHistoryCol[] Visible(IEnumerable<RaceHistoryCol> cols, IReadOnlyCollection<string> hidden) =>
        cols.Where(c => AlwaysShown.Contains(c) || !hidden.Contains(c.ToString())).ToArray();

    /// <summary>列を選ぶ窓の項目（常に表示する列は出さない）。</summary>
    public static IEnumerable<(string Name, string Label)> Choices(IEnumerable<RaceHistoryCol> cols) =>
        cols.Where(c => !AlwaysShown.Contains(c)).Select(c => (c.ToString(), Label(c)));

    /// <summary>「日付・馬名は常に表示します。」のような注記。常に表示する列が無ければ null。</summary>
    public static string? AlwaysShownNote(IEnumerable<RaceHistoryCol> cols)
    {
        // The result follows AlwaysShown order, not the order of cols. For UmaHistory only Date is
        // present, giving 日付は常に表示します。; for Search both captions are joined as 日付・馬名は常に表示します。.
        var names = AlwaysShown.Where(cols.Contains).Select(c => Of(c).Caption).ToArray();
        return names.Length == 0 ? null : string.Join("・", names) + "は常に表示します。";
    }

    /// <summary>表に出す列を選ばせる。OK で保管したら true。</summary>
    public static bool ChooseVisible(IWin32Window owner, string key, RaceHistoryCol[] cols, string? title) =>
        ColumnVisibility.Choose(owner, key, Choices(cols).ToList(), AlwaysShownNote(cols), title);

    /// <summary>レースの水準（ELV・RLV）。符号付き小数 1 桁、高い・低いで色を付ける。</summary>
    public static string LevelText(double? level, ref CellStyle style)
    {
        // A null level gives an empty cell and leaves style as it was; otherwise the color is set
        // from the value before it is formatted.
        if (level is not { } v) return "";
        CellColors.PaintRaceLevel(ref style, v);
        return PyMath.FormatSigned(v, 1);
    }

    /// <summary>除外の行で、この列から右を 1 つのセルにして除外の理由を出す。</summary>
    public static bool IsJogaiTextCol(RaceHistoryCol col) => col >= RaceHistoryCol.Waku;

    /// <summary>除外の行のセル。レースの列はレースから、それより右は除外の理由。行は淡色。</summary>
    public static string JogaiText(RaceHistoryCol col, Jogai jogai, ref CellStyle style, Race? current)
    {
        // Dimming comes first, so every cell of the row starts from the dim look before any
        // column-specific color is applied, and that includes the reason cells.
        CellColors.PaintDim(ref style);
        // IsJogaiTextCol compares enum values, so Waku and every member declared after it show the
        // reason; reordering the enum changes which columns merge.
        if (IsJogaiTextCol(col)) return jogai.Label;
        // These two columns stay blank here instead of being read from the RaceUma built below.
        if (col is RaceHistoryCol.GradeJoukenChanged or RaceHistoryCol.KyoriDiff) return "";
        // A temporary RaceUma carrying only the race code, horse code and race lets Text fill the
        // race-side columns such as date, place, race name and course. Race can still be null
        // here, and those Text branches test race for null.
        var run = new RaceUma { RaceCode = jogai.RaceCode, UmaCode = jogai.UmaCode, Race = jogai.Race! };
        var own = style;
        var text = Text(col, run, ref own, current);
        return col == RaceHistoryCol.RaceName && jogai.Race == null ? "" : text;
    }

    /// <summary>
    /// 過去走のセルの文字。見た目は style で変える。current（いま見ているレース）があれば、
    /// 同じ場・同じコースを太字にし、芝・ダートの違う走の指数に下線を引く。
    /// </summary>
    public static string Text(RaceHistoryCol col, RaceUma h, ref CellStyle style, Race? current = null)
    {
        var race = h.Race;
        // d may be null; each branch that reads it uses ?. and ends with an empty cell when it is
        // missing.
        var d = h.Derived;
        switch (col)
        {
            case RaceHistoryCol.Date:
                // The weekday color is chosen from the raw yyyyMMdd value before the date is
                // reformatted.
                CellColors.PaintYoubi(ref style, h.RaceCode.RaceDate);
                return FormatDate(h.RaceCode.RaceDate);
            case RaceHistoryCol.Place:
                // Bold marks a run at the same place as current, comparing place codes only.
                if (current != null && current.RaceCode.Place.Code == h.RaceCode.Place.Code) style.Bold = true;
                return h.RaceCode.Place.ToS();
            case RaceHistoryCol.RaceNumber:
                // A race number of 0 or below prints nothing.
                return h.RaceCode.RaceNumber > 0 ? h.RaceCode.RaceNumber.ToString(CultureInfo.InvariantCulture) : "";
            case RaceHistoryCol.UmaName:
                return CellColors.PaintUmaName(ref style, h);
            case RaceHistoryCol.RaceName:
                if (race == null) return "";
                CellColors.PaintG1Jouken(ref style, race.Joken);
                // When the race name is empty, the condition text is shown instead.
                return race.RaceName != "" ? race.RaceName : race.Joken.ToS();
            case RaceHistoryCol.Shubetsu:
                // Columns read from race print empty for a run with no race, which includes
                // exclusion rows whose race is null.
                return race?.Shubetsu.ToShort() ?? "";
            case RaceHistoryCol.Jouken:
                if (race == null) return "";
                CellColors.PaintG1Jouken(ref style, race.Joken);
                return race.Joken.ToS();
            case RaceHistoryCol.GradeJoukenChanged:
                // A value of 1 gives △ and 2 gives ▽; any other value, or no derived data, gives
                // an empty cell.
                return d?.GradeJoukenChanged switch { 1 => "△", 2 => "▽", _ => "" };
            case RaceHistoryCol.Kigo:
                return race?.Kigo.ToS() ?? "";
            case RaceHistoryCol.Juryo:
                return race?.Juryo.ToS() ?? "";
            case RaceHistoryCol.Course:
                if (race == null) return "";
                CellColors.PaintTrackType(ref style, race.Track.TypeCode);
                // The course is colored by track type first, then made bold when IsSameCourse
                // holds for current.
                if (current != null && race.IsSameCourse(current)) style.Bold = true;
                return race.Course;
            case RaceHistoryCol.CourseKubun:
                return race?.CourseKubun.ToShort() ?? "";
            case RaceHistoryCol.KyoriDiff:
                // A missing or zero distance difference prints nothing, so only actual changes are
                // shown, with their sign.
                return d?.KyoriDiff is { } kd && kd != 0 ? PyMath.FormatSigned(kd, 0) : "";
            case RaceHistoryCol.Tenko:
                return race?.Tenko.ToS() ?? "";
            case RaceHistoryCol.Baba:
                // The going follows the track: dirt races read DirtBaba, and every other track
                // reads ShibaBaba.
                return race == null ? "" : (race.Track.IsDirt ? race.DirtBaba : race.ShibaBaba).ToS();
            case RaceHistoryCol.Tousu:
                // The pattern checks that the count is above 0 and binds it to tosu in one step;
                // null or 0 prints nothing.
                return race?.ShussoOrTorokuTosu is > 0 and var tosu ? tosu.ToString(CultureInfo.InvariantCulture) : "";
            case RaceHistoryCol.Waku:
                CellColors.PaintWakuban(ref style, h.Wakuban);
                return h.Wakuban.ToS();
            case RaceHistoryCol.Umaban:
                return h.Umaban.ToS();
            case RaceHistoryCol.Mark:
                return h.YosouMark;
            case RaceHistoryCol.Odds:
                return CellColors.PaintOdds(ref style, h);
            case RaceHistoryCol.Ninki:
                return CellColors.PaintNinki(ref style, h);
            case RaceHistoryCol.Chakujun:
                return CellColors.PaintChakujun(ref style, h);
            case RaceHistoryCol.Kinryo:
                return h.Kinryo.ToS();
            case RaceHistoryCol.Minarai:
                return MinaraiKigou.Of(h.MinaraiCode);
            case RaceHistoryCol.Kishu:
                return CellColors.PaintKishu(ref style, h);
            case RaceHistoryCol.KishuRank:
                // With an empty jockey code the cell stays blank and KishuRank is never read, so
                // no rank color is applied; the trainer rank below does the same.
                if (h.KishuCode == "") return "";
                CellColors.PaintRank(ref style, Rank.OfLetterRank(h.KishuRank.Value));
                return h.KishuRank.ToS();
            case RaceHistoryCol.KishuChanged:
                return h.IsKishuChangedFromPrev ? "替" : "";
            case RaceHistoryCol.Chokyoshi:
                return CellColors.PaintChokyoshi(ref style, h);
            case RaceHistoryCol.ChokyoshiRank:
                if (h.ChokyoshiCode == "") return "";
                CellColors.PaintRank(ref style, Rank.OfLetterRank(h.ChokyoshiRank.Value));
                return h.ChokyoshiRank.ToS();
            case RaceHistoryCol.Blinker:
                return CellColors.PaintBlinker(ref style, h);
            case RaceHistoryCol.Bataiju:
                return h.Bataiju.BataijuToS();
            case RaceHistoryCol.Zougen:
                return h.Bataiju.ZougenToS();
            case RaceHistoryCol.DaysSinceLastRace:
                // With no day count the cell is empty; otherwise Warning.OfDaysSinceLastRace
                // decides whether the warning color is set before the number is written.
                if (d?.DaysSinceLastRace is not { } days) return "";
                if (Warning.OfDaysSinceLastRace(days)) CellColors.PaintWarning(ref style);
                return days.ToString(CultureInfo.InvariantCulture);
            case RaceHistoryCol.RotationCategory:
                return d?.RotationCategory?.ToString(CultureInfo.InvariantCulture) ?? "";
            case RaceHistoryCol.Time:
                CellColors.PaintRecordTime(ref style, h);
                return h.Time.ToS();
            case RaceHistoryCol.TimeDiff:
                // The difference is printed only when the run has a time.
                return h.Time.HasValue ? h.TimeDiff.ToS() : "";
            case RaceHistoryCol.Corner1:
            case RaceHistoryCol.Corner2:
            case RaceHistoryCol.Corner3:
            case RaceHistoryCol.Corner4:
                // Enum subtraction gives the corner index (Corner1 gives 0, through Corner4 giving
                // 3), which then indexes Positions. This holds only while the four members stay
                // consecutive and in this order.
                var corner = col - RaceHistoryCol.Corner1;
                var position = h.Corner.Positions[corner];
                CellColors.PaintCornerPosition(ref style, corner, position, h.RaceCode.Place.IsJra);
                // The painter receives the position even when it is 0 or below, but such a value
                // prints as an empty cell.
                return position > 0 ? position.ToString(CultureInfo.InvariantCulture) : "";
            case RaceHistoryCol.Agari:
                return h.Agari.ToS();
            case RaceHistoryCol.Pci:
                return Pci.Text(d?.Pci);
            case RaceHistoryCol.Pci3:
                return Pci.Text(d?.Pci3);
            case RaceHistoryCol.Rpci:
                return Pci.Text(d?.Rpci);
            case RaceHistoryCol.PciPace:
                return d?.PaceShort ?? "";
            case RaceHistoryCol.Kyakushitsu:
                return h.Kyakushitsu?.CategoryShort ?? "";
            case RaceHistoryCol.Corner4InnerOrder:
                return d?.Corner4InnerOrder?.ToString(CultureInfo.InvariantCulture) ?? "";
            case RaceHistoryCol.Ri:
                return RiText(RiKind.Ri, h, ref style, current);
            case RaceHistoryCol.Fi:
                return RiText(RiKind.Fi, h, ref style, current);
            case RaceHistoryCol.Li:
                return RiText(RiKind.Li, h, ref style, current);
            case RaceHistoryCol.LevelMember:
                return LevelText(race?.Level?.MemberLevel, ref style);
            case RaceHistoryCol.LevelResult:
                return LevelText(race?.Level?.ResultLevel, ref style);
            case RaceHistoryCol.AiteUmaName:
                // The check color is looked up only for a run with an opponent code; the name is
                // returned either way.
                if (h.AiteUmaCode != "") CellColors.PaintCheck(ref style, Checks.Find(CheckKind.Uma, h.AiteUmaCode));
                return h.AiteUmaName;
            case RaceHistoryCol.Shoukin:
                return h.Honshoukin.ToS();
            default:
                return "";
        }
    }

    /// <summary>指数。いま見ているレースと芝・ダートが違う走は下線。</summary>
    private static string RiText(RiKind kind, RaceUma h, ref CellStyle style, Race? current)
    {
        // When the run has no value of this kind, the cell is empty and style is left alone.
        if (h.RiOf(kind) is not { } r) return "";
        var text = CellColors.IndexText(ref style, r.Ri, 0, x => IndexColor.Ri(kind, x));
        // Underlining needs both races to be known and their track type names to differ; without a
        // current race nothing is underlined.
        if (current != null && h.Race != null && current.Track.TypeName != h.Race.Track.TypeName) style.Underline = true;
        return text;
    }
}
