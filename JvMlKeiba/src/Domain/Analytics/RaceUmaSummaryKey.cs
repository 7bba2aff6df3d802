/*
 * Defines the fixed, ordered catalogue of keys that a race-entry summary can group by, built once
 * into `All`. Each key turns an entry, and optionally its pedigree data or previous-race entry,
 * into a display label paired with a sortable order value. A key holds exactly one of three
 * extractor kinds: single-label, previous-race or multi-label. `Of`, `Labels` and `Matches` route
 * every call to whichever extractor is set. Private band helpers bucket numeric values into labels
 * ordered from best to worst. `FixedLabels` rebuilds the complete bucket list for keys whose
 * buckets are known in advance.
 */
using E = JvMlKeiba.Domain.Entities.RaceUma;

namespace JvMlKeiba.Domain.Analytics;

/// <summary>
/// レース一覧でグループ化の基準に選べるキーの、単一の定義。
/// </summary>
public sealed class RaceUmaSummaryKey
{
    /// <summary>
    /// Single-label extractor. `Of` reaches it only when neither `_ofPrev` nor `_ofMany` is set,
    /// because the other two constructors leave it unassigned.
    /// </summary>
    private readonly Func<E, RaceUmaSummaryKetto, (string Label, IComparable Order)?> _of;

    /// <summary>
    /// 前走の出走馬とあわせて決まるキー。
    /// </summary>
    private readonly Func<E, E, (string Label, IComparable Order)?>? _ofPrev;

    /// <summary>複数のラベルを同時に返すキー用。</summary>
    private readonly Func<RaceUmaSummaryKetto, IEnumerable<(string Label, IComparable Order)>>? _ofMany;

    /// <summary>競馬場（中央・地方・海外）のグループ名。</summary>
    public const string PlaceGroupedName = "競馬場（中央・地方・海外）";

    /// <summary>
    /// Baba codes enumerated by `FixedLabels` for the track-and-baba list. Their order here sets
    /// the order of that list within each track.
    /// </summary>
    private static readonly Baba[] Babas = [new("1"), new("2"), new("3"), new("4")];

    /// <summary>このレース一覧でグループ化の基準に選べるキーの一覧（表示順）。</summary>
    public static readonly IReadOnlyList<RaceUmaSummaryKey> All = Build();

    /// <summary>区分の数が固定なキー（人気・枠番・馬番）に列挙する回数。</summary>
    private const int NinkiMax = 18;
    /// <summary>
    /// Used with `NinkiMax` and `UmabanMax` as the upper bound of `Enumerable.Range(1, n)` in
    /// `FixedLabels`. For example, 8 yields the labels 1枠 through 8枠.
    /// </summary>
    private const int WakubanMax = 8;
    private const int UmabanMax = 18;

    /// <param name="name">キー欄に表示する名前。一覧内で一意。</param>
    /// <param name="group">キーの分類（人/血統/レース/馬/前走）。</param>
    /// <param name="sortByTotal">基準が多すぎるキー（騎手・生産者など）を、合計の多い順に並べる。</param>
    /// <param name="needsKetto">血統を引いて初めて出せるキー。</param>
    public RaceUmaSummaryKey(string group, string name,
        Func<E, RaceUmaSummaryKetto, (string Label, IComparable Order)?> of,
        bool sortByTotal = false, bool needsKetto = false)
    {
        // Public keys can only be single-label. Previous-race and multi-label keys are created
        // solely inside `Build` through the private constructors.
        Group = group;
        Name = name;
        _of = of;
        SortByTotal = sortByTotal;
        NeedsKetto = needsKetto;
    }

    public string Name { get; }
    public string Group { get; }

    /// <summary>基準が多すぎるキー（騎手・生産者など）を、合計の多い順に並べる。</summary>
    public bool SortByTotal { get; }

    /// <summary>血統を引いて初めて出せるキー。</summary>
    public bool NeedsKetto { get; }

    /// <summary>前走の出走馬もあわせて見るキーか。</summary>
    public bool NeedsPrev => _ofPrev != null;

    /// <summary>前走との比較用のキーを作る。</summary>
    private RaceUmaSummaryKey(string name,
        Func<E, E, (string Label, IComparable Order)?> ofPrev)
    {
        // Previous-race keys leave `SortByTotal` and `NeedsKetto` at false and are always filed
        // under the 前走 group.
        Group = "前走";
        Name = name;
        _ofPrev = ofPrev;
    }

    /// <summary>複数ラベルを返せるキー（クロスした先祖など）用。</summary>
    private RaceUmaSummaryKey(string group, string name,
        Func<RaceUmaSummaryKetto, IEnumerable<(string Label, IComparable Order)>> ofMany)
    {
        Group = group;
        Name = name;
        _ofMany = ofMany;
        // Multi-label keys always sort by total and always require pedigree data, because
        // `_ofMany` reads only the ketto.
        SortByTotal = true;
        NeedsKetto = true;
    }

    /// <summary>複数ラベルを返すキーかどうか。</summary>
    public bool IsMulti => _ofMany != null;

    /// <summary>
    /// 出走馬からキーのラベルと順序を1つ取得する。
    /// </summary>
    public (string Label, IComparable Order)? Of(E h, RaceUmaSummaryKetto? ketto, E? prev = null)
    {
        // 複数ラベルキーから1つだけ取る
        if (_ofMany != null)
            return Labels(h, ketto, prev).Cast<(string, IComparable)?>().FirstOrDefault();
        // A previous-race key gives no label when there is no previous entry, so entries without a
        // previous race drop out of the grouping.
        if (_ofPrev != null)
            return prev != null ? _ofPrev(h, prev) : null;
        return _of(h, ketto);
    }

    /// <summary>キーから値を複数ラベルで取得する</summary>
    public IEnumerable<(string Label, IComparable Order)> Labels(E h, RaceUmaSummaryKetto? ketto, E? prev = null)
    {
        // A multi-label key without pedigree data yields no labels at all. Through `Of`, that same
        // case becomes null via `FirstOrDefault`.
        if (_ofMany != null)
            return ketto != null ? _ofMany(ketto) : [];
        // Single-label and previous-race keys are wrapped into a sequence of zero or one item, so
        // callers can treat every key as multi-label.
        var one = Of(h, ketto, prev);
        return one == null ? [] : [(one.Value.Label, one.Value.Order)];
    }

    /// <summary>指定ラベルを含むか</summary>
    public bool Matches(E h, RaceUmaSummaryKetto? ketto, E? prev, string label)
        => Labels(h, ketto, prev).Any(e => e.Label == label);

    /// <summary>
    /// These label helpers are shared between the `Build` lambdas and `FixedLabels`. This keeps the
    /// fixed lists identical to what the keys produce; a label that differs by one character would
    /// no longer match in `Matches`.
    /// </summary>
    private static string NinkiLabel(int n) => $"{n}番人気";
    private static string WakubanLabel(int n) => $"{n}枠";
    private static string UmabanLabel(int n) => $"{n}番";
    private static string TrackBabaLabel(string trackShort, Baba baba) => $"{trackShort}・{baba.ToS()}";
    /// <summary>
    /// The order is a string, not a number. For example, track type 1 with baba code "2" gives
    /// "12", and these strings sort lexically.
    /// </summary>
    private static string TrackBabaOrder(int trackType, Baba baba) => $"{trackType}{baba.Code}";

    /// <summary>競馬場（中央・地方・海外）のグループ名とその順序。</summary>
    private static (string Label, IComparable Order)? PlaceGroup(Place place)
    {
        // An empty place code yields no group at all.
        if (place.Code == "") return null;
        // JRA places keep their own name and code. Non-JRA places collapse into two buckets with
        // the string orders "90" and "99", which are compared as strings against the JRA codes.
        var (name, order) = place.IsJra ? (place.ToS(), place.Code)
             : place.IsChihou ? ("地方", "90")
             : ("海外", "99");
        return (name, (IComparable)order);
    }

    /// <summary>固定リストのキーの名前から基準のリストを引く。不明なら空。</summary>
    public static IReadOnlyList<(string Label, IComparable Order)> FixedLabels(string keyName)
        => keyName switch
        {
            "人気" => Enumerable.Range(1, NinkiMax).Select(n => ((string)NinkiLabel(n), (IComparable)n)).ToList(),
            "間隔" => Enumerable.Range(0, IntervalLabels.Length).Select(Interval).ToList(),
            "枠番" => Enumerable.Range(1, WakubanMax).Select(n => ((string)WakubanLabel(n), (IComparable)n)).ToList(),
            "馬番" => Enumerable.Range(1, UmabanMax).Select(n => ((string)UmabanLabel(n), (IComparable)n)).ToList(),
            "トラック・馬場状態" => new[] { ("芝", 0), ("ダ", 1) }
                .SelectMany(t => Babas.Select(b => (TrackBabaLabel(t.Item1, b), (IComparable)TrackBabaOrder(t.Item2, b)))).ToList(),
            PlaceGroupedName => Place.JraCodes
                .Select(c => (new Place(c).ToS(), (IComparable)c))
                .Concat([("地方", (IComparable)"90"), ("海外", (IComparable)"99")])
                .ToList(),
            _ => [],
        };

    /// <summary>トラック・距離の行の順序からトラックの種別を取り出す。取り出せないならnull</summary>
    public static int? TrackTypeOfTrackKyori(RaceUmaSummaryRow row)
        => row.Order is int order ? order / 100000 : null;

    /// <summary>ラベルが空なら基準にならないのでnull。ラベル自体を順序にする</summary>
    private static (string Label, IComparable Order)? Named(string? name)
        => string.IsNullOrEmpty(name) ? null : (name, name);

    /// <summary>
    /// Converts a band's int order to `IComparable`, passing null through unchanged.
    /// </summary>
    private static (string Label, IComparable Order)? Banded((string Label, int Order)? band)
        => band == null ? null : (band.Value.Label, (IComparable)band.Value.Order);

    /// <summary>
    /// Buckets a value by integer division. For example, 478 with step 20 gives "460〜479kg" with
    /// order 23.
    /// </summary>
    private static (string Label, IComparable Order)? Range(int value, int step, string unit = "")
        => ($"{value / step * step}〜{value / step * step + step - 1}{unit}", value / step);

    /// <summary>
    /// Runs once while `All` is being initialized. It only builds lambdas, so fields they read
    /// (such as `IntervalLabels`) may still be unset at this point.
    /// </summary>
    private static IReadOnlyList<RaceUmaSummaryKey> Build()
    {
        var keys = new List<RaceUmaSummaryKey>();

        // Wraps an entry-only extractor so that it ignores the ketto argument.
        void Add(string group, string name, Func<E, (string Label, IComparable Order)?> of,
                 bool byTotal = false)
            => keys.Add(new RaceUmaSummaryKey(group, name, (h, _) => of(h), byTotal));

        // Pedigree keys return null when the ketto is absent, and always sort by total.
        void AddKetto(string name, Func<RaceUmaSummaryKetto, (string Label, IComparable Order)?> of)
            => keys.Add(new RaceUmaSummaryKey("血統", name,
                (_, k) => k == null ? null : of(k), sortByTotal: true, needsKetto: true));

        // Previous-race keys go through the private constructor, which fixes the group to 前走.
        void AddPrev(string name, Func<E, E, (string Label, IComparable Order)?> of)
            => keys.Add(new RaceUmaSummaryKey(name, of));

        // ----- 人 -----
        Add("人", "騎手", h => Named(h.Kishu), byTotal: true);
        Add("人", "調教師", h => Named(h.Chokyoshi), byTotal: true);
        // Both names must be non-empty here. The joined string would never be empty, so `Named`
        // alone would not filter out a missing side.
        Add("人", "騎手×調教師",
            h => h.Kishu != "" && h.Chokyoshi != "" ? Named($"{h.Kishu} × {h.Chokyoshi}") : null, byTotal: true);
        Add("人", "馬主", h => Named(h.BanushiName), byTotal: true);
        // Built directly rather than through `AddKetto`, so it can stay in the 人 group while still
        // reading the ketto.
        keys.Add(new RaceUmaSummaryKey("人", "生産者",
            (_, k) => Named(k?.BreederName), sortByTotal: true, needsKetto: true));
        Add("人", "競走馬", h => Named(h.UmaName), byTotal: true);
        Add("人", "東西", h => Named(h.Touzai.ToS()));

        // The sire and dam-sire lines that follow use only the ketto; any missing name or lineage
        // gives null through `Named`.
        AddKetto("種牡馬", k => Named(k.FName));
        AddKetto("母父", k => Named(k.MfName));
        AddKetto("父系統（大）", k => Named(k.FKeitoMajor?.DisplayName));
        AddKetto("父系統（中）", k => Named(k.FKeitoMiddle?.DisplayName));
        AddKetto("父系統", k => Named(k.FKeito?.DisplayName));
        AddKetto("母父系統（大）", k => Named(k.MfKeitoMajor?.DisplayName));
        AddKetto("母父系統（中）", k => Named(k.MfKeitoMiddle?.DisplayName));
        AddKetto("母父系統", k => Named(k.MfKeito?.DisplayName));

        // ----- 血統 -----
        keys.Add(new RaceUmaSummaryKey("血統", "クロス（血量）",
            (_, k) => k?.Inbreeds == null ? null : Banded(Inbreed.BloodBand(k.Inbreeds)),
            needsKetto: true));
        // A null `Inbreeds` means no labels. An empty list gives a single なし label with order "",
        // which sorts ahead of ancestor names. Otherwise there is one label per inbred ancestor,
        // so one horse can appear under several labels.
        keys.Add(new RaceUmaSummaryKey("血統", "クロスした先祖",
            k => k.Inbreeds == null ? [] : k.Inbreeds.Count == 0
                ? [("なし", (IComparable)"")]
                : k.Inbreeds.Select(e => (e.Name, (IComparable)e.Name))));
        // `Banded` turns a missing record band into null as well as a missing ketto.
        keys.Add(new RaceUmaSummaryKey("血統", "母の成績", (_, k) => Banded(k?.MRecord?.Band()), needsKetto: true));

        // ----- レース -----
        Add("レース", "年", h => (h.RaceCode.RaceDate[..4] + "年", (IComparable)h.RaceCode.RaceDate[..4]));
        // The label drops the leading zero through `int.Parse`, but the order keeps the two-digit
        // slice. For example, "20240305" gives the label 3月 with order "03", so October sorts
        // after September.
        Add("レース", "月", h => (int.Parse(h.RaceCode.RaceDate[4..6], System.Globalization.CultureInfo.InvariantCulture) + "月", (IComparable)h.RaceCode.RaceDate[4..6]));
        Add("レース", "年月", h => (h.RaceCode.RaceDate[..4] + "/" + h.RaceCode.RaceDate[4..6], (IComparable)h.RaceCode.RaceDate[..6]));
        // The label is checked for being empty rather than the code, unlike `PlaceGroup`.
        Add("レース", "競馬場", h => h.RaceCode.Place.ToS() == "" ? null : (h.RaceCode.Place.ToS(), (IComparable)h.RaceCode.Place.Code));
        Add("レース", PlaceGroupedName, h => PlaceGroup(h.RaceCode.Place));
        Add("レース", "トラック", h => h.Race == null ? null : (h.Race.Track.TypeShort, (IComparable)h.Race.Track.TypeCode));
        Add("レース", "距離", h => h.Race is { Kyori.HasValue: true } r ? (r.Kyori.ToI.ToString(System.Globalization.CultureInfo.InvariantCulture), (IComparable)r.Kyori.ToI) : null);
        // Packs the track type above the distance. For example, type 1 with 1600m gives 101600,
        // and `TrackTypeOfTrackKyori` recovers 1 by dividing by 100000.
        Add("レース", "トラック・距離", h => h.Race is { Kyori.HasValue: true } r ? (r.Course, (IComparable)(r.Track.TypeCode * 100000 + r.Kyori.ToI)) : null);
        // The order is the place code followed by the same packed number padded to seven digits
        // (e.g. "0101600"). Sorting as strings therefore groups by place, then track, then
        // distance.
        Add("レース", "コース（競馬場・トラック・距離）", h => h.Race is { Kyori.HasValue: true } r ? (r.RaceCode.Place.ToS() + r.Course, (IComparable)(r.RaceCode.Place.Code + (r.Track.TypeCode * 100000 + r.Kyori.ToI).ToString("D7", System.Globalization.CultureInfo.InvariantCulture))) : null);
        Add("レース", "使用コース", h => h.Race is { CourseKubun.HasValue: true } r ? (r.CourseKubun.ToS(), (IComparable)r.CourseKubun.Code) : null);
        // Dirt tracks read the dirt baba and all other tracks read the turf baba; an unset baba
        // gives null.
        Add("レース", "馬場状態", h => h.Race == null ? null : (h.Race.Track.IsDirt ? h.Race.DirtBaba : h.Race.ShibaBaba) is { HasValue: true } baba ? (baba.ToS(), (IComparable)baba.Code) : null);
        Add("レース", "トラック・馬場状態",
            h => h.Race == null ? null : (h.Race.Track.IsDirt ? h.Race.DirtBaba : h.Race.ShibaBaba) is { HasValue: true } baba
                ? (TrackBabaLabel(h.Race.Track.TypeShort, baba), (IComparable)TrackBabaOrder(h.Race.Track.TypeCode, baba)) : null);
        // The class rank is negated, so higher classes sort first.
        Add("レース", "条件", h => h.Race is { } r && r.Joken.ToS() != "" ? (r.Joken.ToS(), (IComparable)(-r.Joken.ClassRank)) : null);
        // A runner count of zero or less means no label.
        Add("レース", "頭数", h => h.Race is { ShussoTosu: > 0 } r ? ($"{r.ShussoTosu}頭", (IComparable)r.ShussoTosu) : null);
        // Race number zero means no label.
        Add("レース", "レース番号", h => h.RaceCode.RaceNumber > 0 ? ($"{h.RaceCode.RaceNumber}R", (IComparable)h.RaceCode.RaceNumber) : null);

        // ----- 馬 -----
        Add("馬", "性別", h => h.Sex.ToS() == "" ? null : (h.Sex.ToS(), (IComparable)h.Sex.Code));
        Add("馬", "年齢", h => h.Barei.HasValue ? ($"{h.Barei.ToI}歳", (IComparable)h.Barei.ToI) : null);
        Add("馬", "枠番", h => h.Wakuban.HasValue ? (WakubanLabel(h.Wakuban.ToI), (IComparable)h.Wakuban.ToI) : null);
        Add("馬", "馬番", h => h.Umaban.HasValue ? (UmabanLabel(h.Umaban.ToI), (IComparable)h.Umaban.ToI) : null);
        Add("馬", "斤量", h => h.Kinryo.HasValue ? (h.Kinryo.ToS(), (IComparable)h.Kinryo.ToF) : null);
        // Only a positive weight is banded, into 20kg buckets.
        Add("馬", "馬体重", h => h.Bataiju.ToFeature().Item1 is > 0 and var w ? Range(w, 20, "kg") : null);
        Add("馬", "馬体重の増減", h => h.Bataiju.ZougenToI is { } z ? ZougenBand(z) : null);
        Add("馬", "人気", h => h.Ninki.HasValue ? (NinkiLabel(h.Ninki.ToI), (IComparable)h.Ninki.ToI) : null);
        Add("馬", "単勝オッズ", h => h.Odds.HasValue ? OddsBand(h.Odds.ToF) : null);
        // The order is the category's position in the fixed string. A category not in the string
        // gets -1 and sorts first.
        Add("馬", "脚質", h => h.Kyakushitsu is { } kks ? (kks.CategoryShort, (IComparable)"逃先差追ま自".IndexOf(kks.CategoryShort, StringComparison.Ordinal)) : null);
        // Index 3 is the fourth corner; a position of zero or less gives no label.
        Add("馬", "4角の通過順", h => h.Corner.Positions[3] is > 0 and var p ? PositionBand(p) : null);
        // This key never returns null: every entry is labelled, with あり ordered before なし.
        Add("馬", "ブリンカー", h => (h.Blinker.IsBlinker ? "あり" : "なし", (IComparable)(h.Blinker.IsBlinker ? 0 : 1)));
        Add("馬", "間隔", h => h.Derived?.DaysSinceLastRace is { } d ? IntervalBand(d) : null);
        // A value of 1 is labelled as a jockey change; any other non-null value is labelled as the
        // same jockey.
        Add("馬", "騎手の乗り替わり", h => h.Derived?.KishuChanged is { } c ? (c == 1 ? "乗り替わり" : "同じ騎手", (IComparable)c) : null);

        // ----- 前走 -----
        AddPrev("前走の着順", (h, p) => ChakujunBand(p.Chakujun.ToI));
        // Only applied when the previous popularity has a value.
        AddPrev("前走の人気", (h, p) => p.Ninki.HasValue ? NinkiBand(p.Ninki.ToI) : null);
        AddPrev("前走のタイム差", (h, p) => p.TimeDiff.ToF is { } d ? TimeDiffBand(d) : null);
        AddPrev("前走の脚質", (h, p) => p.Kyakushitsu is { } kks ? (kks.CategoryShort, (IComparable)"逃先差追ま自".IndexOf(kks.CategoryShort, StringComparison.Ordinal)) : null);
        AddPrev("前走の4角の通過順", (h, p) => p.Corner.Positions[3] is > 0 and var pos ? PositionBand(pos) : null);
        // The difference is current minus previous, so a positive value means a longer race this
        // time.
        AddPrev("前走からの距離", (h, p) => h.Race is { Kyori.HasValue: true } cur && p.Race is { Kyori.HasValue: true } pr
            ? KyoriDiffBand(cur.Kyori.ToI - pr.Kyori.ToI) : null);
        AddPrev("前走の距離", (h, p) => p.Race is { Kyori.HasValue: true } pr ? (pr.Kyori.ToI.ToString(System.Globalization.CultureInfo.InvariantCulture), (IComparable)pr.Kyori.ToI) : null);
        // The order encodes previous then current track type. For example, codes 1 then 2 give 12.
        AddPrev("前走からのトラック", (h, p) => h.Race != null && p.Race != null
            ? (p.Race.Track.TypeShort + "→" + h.Race.Track.TypeShort, (IComparable)(p.Race.Track.TypeCode * 10 + h.Race.Track.TypeCode)) : null);
        // The current rank is passed first; `ClassMove` calls a higher current rank a promotion.
        AddPrev("前走からの条件", (h, p) => h.Race != null && p.Race != null
            ? ClassMove(h.Race.Joken.ClassRank, p.Race.Joken.ClassRank) : null);
        AddPrev("前走の条件", (h, p) => p.Race is { } r && r.Joken.ToS() != "" ? (r.Joken.ToS(), (IComparable)(-r.Joken.ClassRank)) : null);
        AddPrev("前走の競馬場", (h, p) => p.RaceCode.Place.ToS() == "" ? null : (p.RaceCode.Place.ToS(), (IComparable)p.RaceCode.Place.Code));
        // Never null: the place codes are compared directly, even when a code is empty.
        AddPrev("前走からの競馬場", (h, p) => (p.RaceCode.Place.Code == h.RaceCode.Place.Code ? "同じ競馬場" : "別の競馬場", (IComparable)(p.RaceCode.Place.Code == h.RaceCode.Place.Code ? 0 : 1)));
        AddPrev("前走の馬場状態", (h, p) => p.Race == null ? null : (p.Race.Track.IsDirt ? p.Race.DirtBaba : p.Race.ShibaBaba) is { HasValue: true } baba ? (baba.ToS(), (IComparable)baba.Code) : null);
        AddPrev("前走の頭数", (h, p) => p.Race is { ShussoTosu: > 0 } r ? ($"{r.ShussoTosu}頭", (IComparable)r.ShussoTosu) : null);

        // The list order becomes the display order of `All`.
        return keys;
    }

    // ----- 成績が良い順になるように並べたラベル -----

    private static (string Label, IComparable Order)? ChakujunBand(int c)
        => c switch { <= 0 => null, 1 => ("1着", 1), 2 => ("2着", 2), 3 => ("3着", 3), <= 5 => ("4〜5着", 4), <= 9 => ("6〜9着", 5), _ => ("10着以下", 6), };

    /// <summary>
    /// Bands are ordered from best to worst, with 1番人気 first.
    /// </summary>
    private static (string Label, IComparable Order)? NinkiBand(int n)
        => n switch { 1 => ("1番人気", 1), 2 => ("2番人気", 2), 3 => ("3番人気", 3), <= 5 => ("4〜5番人気", 4), <= 9 => ("6〜9番人気", 5), _ => ("10番人気以下", 6), };

    /// <summary>
    /// Zero or negative means the winner. For example, 0.35 falls into 0.3〜0.5秒差 with order 2.
    /// </summary>
    private static (string Label, IComparable Order)? TimeDiffBand(double d)
        => d <= 0 ? ("勝ち", 0) : d <= 0.2 ? ("0.1〜0.2秒差", 1) : d <= 0.5 ? ("0.3〜0.5秒差", 2) : d <= 0.9 ? ("0.6〜0.9秒差", 3) : d <= 1.9 ? ("1.0〜1.9秒差", 4) : ("2.0秒差以上", 5);

    /// <summary>
    /// For example, -200 gives 短縮（400m未満） with order 1, and exactly -400 gives 400m以上の短縮 with order
    /// 0.
    /// </summary>
    private static (string Label, IComparable Order)? KyoriDiffBand(int diff)
    {
        const int big = 400;
        return diff <= -big ? ($"{big}m以上の短縮", 0)
            : diff < 0 ? ($"短縮（{big}m未満）", 1)
            : diff == 0 ? ("同じ距離", 2)
            : diff < big ? ($"延長（{big}m未満）", 3)
            : ($"{big}m以上の延長", 4);
    }

    /// <summary>
    /// Ordered as promotion, same class, then demotion.
    /// </summary>
    private static (string Label, IComparable Order)? ClassMove(int now, int prev)
    {
        var (label, order) = now > prev ? ("昇級", 0) : now == prev ? ("同条件", 1) : ("降級", 2);
        return (label, (IComparable)order);
    }

    /// <summary>
    /// For example, -5 gives -9〜-4kg with order 2, and +3 gives -3〜+3kg with order 3.
    /// </summary>
    private static (string Label, IComparable Order)? ZougenBand(int z)
    {
        var (label, order) = z switch
        {
            <= -20 => ("-20kg 以下", 0),
            <= -10 => ("-19〜-10kg", 1),
            <= -4 => ("-9〜-4kg", 2),
            < 4 => ("-3〜+3kg", 3),
            < 10 => ("+4〜+9kg", 4),
            < 20 => ("+10〜+19kg", 5),
            _ => ("+20kg 以上", 6),
        };
        return (label, (IComparable)order);
    }

    /// <summary>
    /// For example, odds of 4.8 give 3.0〜4.9 with order 2.
    /// </summary>
    private static (string Label, IComparable Order)? OddsBand(double odds)
    {
        var (label, order) = odds switch
        {
            < 2 => ("1.0〜1.9", 0),
            < 3 => ("2.0〜2.9", 1),
            < 5 => ("3.0〜4.9", 2),
            < 10 => ("5.0〜9.9", 3),
            < 20 => ("10.0〜19.9", 4),
            < 50 => ("20.0〜49.9", 5),
            < 100 => ("50.0〜99.9", 6),
            _ => ("100.0 以上", 7),
        };
        return (label, (IComparable)order);
    }

    /// <summary>
    /// For example, position 5 gives 4〜6番手 with order 2.
    /// </summary>
    private static (string Label, IComparable Order)? PositionBand(int position)
    {
        var (label, order) = position switch
        {
            1 => ("1番手", 0),
            <= 3 => ("2〜3番手", 1),
            <= 6 => ("4〜6番手", 2),
            <= 9 => ("7〜9番手", 3),
            <= 12 => ("10〜12番手", 4),
            _ => ("13番手以下", 5),
        };
        return (label, (IComparable)order);
    }

    /// <summary>
    /// Day counts map to indices into `IntervalLabels`. For example, 14 days gives 中1週 with order
    /// 1, and anything from 180 days up gives 半年以上.
    /// </summary>
    private static (string Label, IComparable Order)? IntervalBand(int days)
    {
        if (days <= 0) return null;
        if (days <= 10) return Interval(0);    // 連闘
        if (days <= 16) return Interval(1);    // 中1週
        if (days <= 22) return Interval(2);    // 中2週
        if (days <= 29) return Interval(3);    // 中3週
        if (days <= 43) return Interval(4);    // 中4〜5週
        if (days <= 64) return Interval(5);    // 中6〜8週
        if (days <= 99) return Interval(6);    // 中9〜13週
        if (days < 180) return Interval(7);    // 14週〜半年
        return Interval(8);                    // 半年以上
    }

    /// <summary>
    /// Static initializers run in textual order, so this array is assigned after `All`. It is read
    /// only later, when a key's lambda or `FixedLabels` runs.
    /// </summary>
    private static readonly string[] IntervalLabels = ["連闘", "中1週", "中2週", "中3週", "中4〜5週", "中6〜8週", "中9〜13週", "14週〜半年", "半年以上"];

    /// <summary>
    /// Valid only for 0 through 8. `FixedLabels` enumerates exactly that range, so the fixed 間隔
    /// list matches `IntervalBand`.
    /// </summary>
    private static (string Label, IComparable Order) Interval(int order) => (IntervalLabels[order], order);
}
