/*
 * Sorts race-history rows by one clicked column and keeps the click state that drives the sort.
 * Click and Reset set Col and _reversed, and Apply and PaintHeader read them. Each column's Rule
 * in the static table gives three things: a key extractor, a default direction and a tie-breaker.
 * Many keys come from the cell text that RaceHistoryColumns.Text produces, read as a number, as a
 * position in a fixed list, or as a plain string. Rows whose key is null are moved to the end and
 * keep their input order.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.App;

/// <summary>レース履歴テーブルの行を、見出しのクリックで並べ替える。</summary>
/// <remarks>
/// 見出しをクリックするたびに「列ごとの既定の向き→逆向き→並べ替えなし」と巡る。
/// 値を引けない行は、並べ替えた行の後ろへ元の順のまま残す。
/// </remarks>
sealed class RaceHistorySort
{
    /// <summary>
    /// Set to true by the second click on the same column, which flips the rule's default
    /// direction. It only has meaning while Col is set, and Reset clears it.
    /// </summary>
    bool _reversed;

    /// <summary>列ごとの並べ替え方。ここに無い列は並べ替えない。</summary>
    static readonly Dictionary<RaceHistoryCol, Rule> Rules = new()
    {
        [RaceHistoryCol.Date] = new(h => h.RaceCode.RaceDate, Ascending: false, Then: Then.None),
        [RaceHistoryCol.Place] = new(h => h.RaceCode.Place.Code, Ascending: true),
        [RaceHistoryCol.RaceNumber] = new(h => h.RaceCode.Value, Ascending: false, Then: Then.None),

        // 数値で引く
        [RaceHistoryCol.Umaban] = new(Number(RaceHistoryCol.Umaban), Ascending: true, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Waku] = new(h => h.Wakuban.HasValue ? (IComparable)h.Wakuban.ToI : null, true, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Odds] = new(h => h.Odds.HasValue ? (IComparable)h.Odds.ToF : null, true, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Ninki] = new(h => h.Ninki.HasValue ? (IComparable)h.Ninki.ToI : null, true, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Chakujun] = new(h => (IComparable?)h.Chakujun.OrderOrNull, true, Then: Then.RaceCodeDescending),
        // 走破タイムは秒で引く。
        [RaceHistoryCol.Time] = new(h => h.Time.HasValue ? (IComparable)h.Time.ToSec : null, true, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.TimeDiff] = new(Number(RaceHistoryCol.TimeDiff), true, Then: Then.RaceCodeDescending),

        // 持っている値の並びに従う
        [RaceHistoryCol.UmaName] = new(h => h.UmaName, true),
        [RaceHistoryCol.Jouken] = new(h => h.Race == null ? null : JoukenRank(h.Race.Joken), false),
        [RaceHistoryCol.Course] = new(h => h.Race == null ? null : h.Race.Track.TypeCode * 100000 + h.Race.Kyori.ToI, true),
        [RaceHistoryCol.CourseKubun] = new(h => h.Race is { CourseKubun.HasValue: true } r ? r.CourseKubun.Code : null, true),
        [RaceHistoryCol.Baba] = new(h => BabaRank(h.Race), true),
        [RaceHistoryCol.Tousu] = new(h => Tousu(h.Race), false, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.RaceName] = Name(RaceHistoryCol.RaceName),
        [RaceHistoryCol.Kishu] = new(h => NullIfEmpty(h.Kishu), true),
        [RaceHistoryCol.Chokyoshi] = Name(RaceHistoryCol.Chokyoshi),
        [RaceHistoryCol.AiteUmaName] = Name(RaceHistoryCol.AiteUmaName),
        [RaceHistoryCol.Mark] = InOrder(RaceHistoryCol.Mark, YosouMark.UmaMarks),
        [RaceHistoryCol.Shubetsu] = InOrder(RaceHistoryCol.Shubetsu, new[] { "2歳", "3歳", "3歳上", "4歳上" }),
        // 上から「ハンデ」「別定」「馬齢」「定量」の順。
        [RaceHistoryCol.Juryo] = InOrder(RaceHistoryCol.Juryo, new[] { "ハンデ", "別定", "馬齢", "定量" }),
        [RaceHistoryCol.Kigo] = Name(RaceHistoryCol.Kigo),
        [RaceHistoryCol.KishuRank] = Name(RaceHistoryCol.KishuRank),
        [RaceHistoryCol.ChokyoshiRank] = Name(RaceHistoryCol.ChokyoshiRank),
        [RaceHistoryCol.KishuChanged] = Name(RaceHistoryCol.KishuChanged),

        [RaceHistoryCol.Blinker] = Name(RaceHistoryCol.Blinker),
        [RaceHistoryCol.Minarai] = Name(RaceHistoryCol.Minarai),
        [RaceHistoryCol.Tenko] = InOrder(RaceHistoryCol.Tenko, new[] { "晴", "曇", "雨", "小雨", "雪", "小雪" }),

        [RaceHistoryCol.GradeJoukenChanged] = InOrder(RaceHistoryCol.GradeJoukenChanged, new[] { "△", "▽" }),

        [RaceHistoryCol.PciPace] = new(h => h.Derived?.PaceLevel is { } lv ? (IComparable)lv : null, true),
        [RaceHistoryCol.Kyakushitsu] = InOrder(RaceHistoryCol.Kyakushitsu, new[] { "逃", "先", "差", "追", "ま", "自" }),

        [RaceHistoryCol.RotationCategory] = new(Number(RaceHistoryCol.RotationCategory), true),

        [RaceHistoryCol.Pci] = new(Number(RaceHistoryCol.Pci), false, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Pci3] = new(Number(RaceHistoryCol.Pci3), false, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Rpci] = new(Number(RaceHistoryCol.Rpci), false, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Ri] = new(h => (IComparable?)h.Ri?.Ri, false, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.LevelMember] = new(h => (IComparable?)h.Race?.Level?.MemberLevel, false, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.LevelResult] = new(h => (IComparable?)h.Race?.Level?.ResultLevel, false, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Fi] = new(h => (IComparable?)h.Fi?.Ri, false, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Li] = new(h => (IComparable?)h.Li?.Ri, false, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Shoukin] = new(h => h.Honshoukin.ToI > 0 ? (IComparable)h.Honshoukin.ToI : null, false, Then: Then.RaceCodeDescending),

        [RaceHistoryCol.KyoriDiff] = new(Number(RaceHistoryCol.KyoriDiff), false, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Kinryo] = new(Number(RaceHistoryCol.Kinryo), false, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Bataiju] = new(Number(RaceHistoryCol.Bataiju), false, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Corner1] = new(Number(RaceHistoryCol.Corner1), true, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Corner2] = new(Number(RaceHistoryCol.Corner2), true, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Corner3] = new(Number(RaceHistoryCol.Corner3), true, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Corner4] = new(Number(RaceHistoryCol.Corner4), true, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Agari] = new(Number(RaceHistoryCol.Agari), true, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.Corner4InnerOrder] = new(Number(RaceHistoryCol.Corner4InnerOrder), false, Then: Then.RaceCodeDescending),
        [RaceHistoryCol.DaysSinceLastRace] = new(Number(RaceHistoryCol.DaysSinceLastRace), true, Then: Then.RaceCodeDescending),

        [RaceHistoryCol.Zougen] = new(Number(RaceHistoryCol.Zougen), false, Then: Then.RaceCodeDescending),
    };

    /// <summary>列の値の引き方、既定の向き、同じ値の行の並べ方。</summary>
    sealed record Rule(Func<RaceUma, IComparable?> Key, bool Ascending,
        Then Then = Then.DateDescending);

    /// <summary>同じ値の行をさらに並べる鍵。</summary>
    enum Then
    {
        /// <summary>
        /// Ties keep the order OrderBy leaves them in, and OrderBy is stable, so tied rows stay in
        /// input order.
        /// </summary>
        None,
        /// <summary>
        /// This is the Rule default, so any rule that leaves out Then breaks ties by
        /// RaceCode.RaceDate, newest first, compared as ordinal strings.
        /// </summary>
        DateDescending,
        /// <summary>
        /// Breaks ties by the full RaceCode.Value, compared as ordinal strings in descending order.
        /// </summary>
        RaceCodeDescending,
    }

    /// <summary>表示している文字列を引く。</summary>
    static string TextOf(RaceHistoryCol col, RaceUma h)
    {
        // The text call needs a variable to pass by ref; the style it writes is thrown away
        // because sorting only uses the text.
        CellStyle style = default;
        // Using the same text the grid displays makes the sort order match what the user sees in
        // the column.
        return RaceHistoryColumns.Text(col, h, ref style, null);
    }

    /// <summary>
    /// Blank cells become null so they go to the end, instead of sorting first as empty strings do
    /// under ordinal order.
    /// </summary>
    static IComparable? NullIfEmpty(string text) => string.IsNullOrEmpty(text) ? null : text;

    /// <summary>表示している文字列で引く。空欄は値なしとする。</summary>
    static Rule Name(RaceHistoryCol col) =>
        new(h => NullIfEmpty(TextOf(col, h)), true);

    /// <summary>表示している文字列を数値として引く。数値にならないものは値なしとする。</summary>
    static Func<RaceUma, IComparable?> Number(RaceHistoryCol col) => h => double.TryParse(
        TextOf(col, h), System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>表示している文字列を、与えた並びの中の位置で引く。並びに無いものは値なしとする。</summary>
    static Rule InOrder(RaceHistoryCol col, IReadOnlyList<string> order) =>
        new(h =>
        {
            // The key is the text's index in the given list. For example, under Juryo "別定" gives 1
            // and sorts after "ハンデ", which gives 0.
            var text = TextOf(col, h);
            for (var i = 0; i < order.Count; i++)
            {
                // The first match wins, so a value that appears twice in the list takes its
                // earlier index.
                if (order[i] == text) return i;
            }
            // Text that is not in the list, blanks included, gives null and goes to the end.
            return null;
        }, true);

    /// <summary>
    /// The Jouken rule sorts descending by default, so the highest ClassRank comes first.
    /// </summary>
    internal static int JoukenRank(Joken joken) => joken.ClassRank;

    /// <summary>走ったコースの馬場状態を 1 から 4 の数で引く。それ以外は値なしとする。</summary>
    static IComparable? BabaRank(Race? race)
    {
        // A row with no race has no going value.
        if (race == null) return null;
        // Reads the dirt going code when Track.IsDirt is true and the turf going code otherwise.
        var code = (race.Track.IsDirt ? race.DirtBaba : race.ShibaBaba).Code;
        // Only the single-character codes "1" to "4" are accepted; any other code, including an
        // empty one, gives null.
        if (code is not ("1" or "2" or "3" or "4")) return null;
        // Character arithmetic: "3" becomes '3' - '0' = 3, boxed as an int.
        return code[0] - '0';
    }

    static IComparable? Tousu(Race? race)
    {
        // A missing race is treated as a count of 0, so it ends up null like any other
        // non-positive count.
        var tosu = race == null ? 0 : race.ShussoOrTorokuTosu;
        if (tosu <= 0) return null;
        return tosu;
    }

    /// <summary>
    /// 選んでいる列の並べ替え方で並べる。同じ値の行は列ごとに決めた鍵でさらに並べる。
    /// 値を持たない行は元の順のまま末尾へ送る。
    /// </summary>
    public List<RaceUma> Apply(IReadOnlyList<RaceUma> list)
    {
        // With no active column the rows come back in input order, always as a new list.
        if (Col is not { } col) return list.ToList();
        // Col is only set by Click after CanSort passes, so the lookup finds a rule.
        var rule = Rules[col];

        // Each row's key is computed once and stored, so extractors that format cell text run once
        // per row rather than once per comparison.
        var keyed = list.Select(h => (Row: h, Key: rule.Key(h))).ToList();
        var indexed = keyed.Where(e => e.Key is not null);
        // The direction comes from Ascending, which already includes _reversed; the tie-breaker
        // below is descending no matter which direction is in use.
        var sorted = (Ascending ? indexed.OrderBy(e => e.Key!, KeyComparer.Instance)
                                : indexed.OrderByDescending(e => e.Key!, KeyComparer.Instance))
            // 同じ値の行は、列ごとに決めた鍵でさらに並べる。
            ;
        // For example, in an Umaban sort two rows with 5 are ordered by RaceCode.Value, later code
        // first. Date and RaceNumber use None, so their ties keep input order.
        sorted = rule.Then switch
        {
            Then.DateDescending => sorted.ThenByDescending(e => e.Row.RaceCode.RaceDate, StringComparer.Ordinal),
            Then.RaceCodeDescending => sorted.ThenByDescending(e => e.Row.RaceCode.Value, StringComparer.Ordinal),
            _ => sorted,
        };
        // Where keeps order, so rows without a key follow the sorted rows in the order they
        // arrived.
        return sorted.Concat(keyed.Where(e => e.Key is null))
            .Select(e => e.Row).ToList();
    }

    /// <summary>型をまたいだ比較は型名の辞書順ではなく、数として比べる。</summary>
    sealed class KeyComparer : IComparer<IComparable>
    {
        public static readonly KeyComparer Instance = new();
        public int Compare(IComparable? x, IComparable? y)
        {
            // Two strings are compared ordinally, so the result does not depend on culture.
            if (x is string a && y is string b) return string.CompareOrdinal(a, b);
            // Two keys of the same type use that type's own CompareTo. Mixed types are both
            // converted to double, so an int 3 against a double 2.5 compares as 3.0 > 2.5.
            return x!.GetType() == y!.GetType()
                ? x.CompareTo(y)
                : Convert.ToDouble(x, System.Globalization.CultureInfo.InvariantCulture)
                    .CompareTo(Convert.ToDouble(y, System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>並べ替えている列。並べ替えていなければ null。</summary>
    public RaceHistoryCol? Col { get; private set; }
    /// <summary>
    /// This is the rule's default direction flipped when _reversed is set. Date defaults to
    /// descending, so after the second click it reads true. It is false when no column is active.
    /// </summary>
    public bool Ascending => Col is { } col && Rules[col].Ascending != _reversed;

    /// <summary>並べ替え方を決めてある列か。</summary>
    public static bool CanSort(RaceHistoryCol col) => Rules.ContainsKey(col);

    /// <summary>
    /// Clicks cycle through three states: first the default direction, then reversed, then
    /// unsorted.
    /// </summary>
    public void Click(RaceHistoryCol col)
    {
        // Clicking a column with no rule changes nothing, and any current sort stays in place.
        if (!CanSort(col)) return;
        // Moving to a different column always starts again at its default direction.
        if (Col != col) { Col = col; _reversed = false; return; }
        if (!_reversed) { _reversed = true; return; }
        // The third click on the same column turns sorting off.
        Reset();
    }

    public void Reset()
    {
        // Clearing Col makes Apply return rows in input order and stops PaintHeader from coloring
        // any header.
        Col = null;
        _reversed = false;
    }

    /// <summary>並べ替えている列の見出しに、向きを示す色を付ける。</summary>
    public void PaintHeader(RaceHistoryCol col, ref CellStyle style)
    {
        // Only the active column's header is painted; other headers keep the style they were
        // given.
        if (Col == col) GridSortColors.Paint(ref style, Ascending);
    }
}
