/*
 * Holds the criteria for searching past race entries as public mutable fields, where an empty
 * string, a null bound or an empty set switches that criterion off. Matching is split by data
 * source: MatchesRace reads only the race, MatchesRaceUma the entry, MatchesUma breeder and
 * pedigree names, MatchesRi the RI value, MatchesDerived the derived features and InDateRange the
 * race date. ApplyPeriod must run before the date check for a named Period to count, because it
 * writes RaceDateFrom and RaceDateTo. ForPastRaces and ForCourse build common conditions, and
 * DescribeItems renders the active ones as Japanese labels.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// <summary>馬名・着順・人気・枠・調教師などで過去の出走馬を探すための条件</summary>
public sealed class RaceUmaSearchCondition
{
    public string UmaName = "";        // 馬名（部分一致）
    /// <summary>
    /// MatchesRaceUma tests the entry's code against the split list from UmaCodes, so any one
    /// listed code is enough; ForPastRaces fills this field comma-joined.
    /// </summary>
    public string UmaCode = "";        // 馬コード（完全一致）。複数はカンマ・空白区切り
    public string KishuName = "";      // 騎手名（部分一致）
    public string KishuCode = "";      // 騎手コード（完全一致）
    public string ChokyoshiName = "";  // 調教師名（部分一致）
    public string ChokyoshiCode = "";  // 調教師コード（完全一致）
    /// <summary>
    /// Exact match against the entry's BanushiCode in MatchesRaceUma.
    /// </summary>
    public string BanushiCode = "";
    public string BreederCode = "";
    public string SireCode = "";
    public string MCode = "";
    public string BmsCode = "";
    /// <summary>
    /// MatchesRaceUma passes this query through NameText.Normalize before an ordinal,
    /// case-sensitive Contains on the entry's owner name.
    /// </summary>
    public string BanushiName = "";   // 馬主名（部分一致）
    /// <summary>
    /// MatchesUma likewise normalizes this query before searching the horse's BreederName.
    /// </summary>
    public string BreederName = "";   // 生産者名（部分一致）
    /// <summary>
    /// FName, MName and MfName are searched in MatchesUma as typed, with an ordinal Contains and no
    /// normalization.
    /// </summary>
    public string FName = "";         // 父名（部分一致）
    public string MName = "";         // 母名（部分一致）
    public string MfName = "";        // 母父名（部分一致）

    /// <summary>集計行の区分（WithSummary で付ける）</summary>
    public string SummaryKeyName = "";
    /// <summary>
    /// SummaryText joins each key to its label with ＝ and adds the second pair after ・, as in
    /// 騎手＝A・場＝B; it stays empty whenever SummaryKeyName is empty, even if the second pair is set.
    /// </summary>
    public string SummaryLabel = "";
    public string SummaryKeyName2 = "";
    public string SummaryLabel2 = "";
    /// <summary>
    /// Ordinal comparison in InDateRange gives chronological order only because both sides share
    /// the 8-digit yyyyMMdd layout; both bounds are inclusive, and ApplyPeriod overwrites them when
    /// Period is a known name.
    /// </summary>
    public string RaceDateFrom = "";   // yyyyMMdd
    public string RaceDateTo = "";     // yyyyMMdd
    /// <summary>直近4週・今年などの期間の名前。空でなければ ApplyPeriod で基準日から日付を求める</summary>
    public string Period = "";
    /// <summary>
    /// Compared for equality with the entry's RaceCode.Value in MatchesRaceUma.
    /// </summary>
    public string RaceCode = "";       // レースコード（16桁）
    public string RaceName = "";
    /// <summary>レース名を部分一致でなく完全一致にする</summary>
    public bool RaceNameExact;
    /// <summary>牝馬限定のレースに絞る</summary>
    public bool Hinba;

    // 数値以外のフィルタ
    public System.Collections.Generic.HashSet<string> BabaCodes = new();          // '1'..'4' の集合
    public System.Collections.Generic.HashSet<string> SexCodes = new();           // '1'..'3'
    public System.Collections.Generic.HashSet<string> PlaceCodes = new();         // 2桁
    public System.Collections.Generic.HashSet<string> TrackCodes = new();         // 2桁
    /// <summary>
    /// Entries must be JoukenGroups names: MatchesRace only looks those up, so a set holding
    /// nothing but unknown names rejects every race, and DescribeItems omits unknown names.
    /// </summary>
    public System.Collections.Generic.HashSet<string> Joukens = new();            // 条件名（"未勝利" "1勝" ...）の集合。空は無指定

    /// <summary>条件名 → (条件コード, 格付けコード)。格付けを見ない条件は格付けが null</summary>
    public static readonly IReadOnlyList<(string Name, string Joken, string[]? Grade)> JoukenGroups =
    [
        ("新馬", "701", null), ("未出走", "702", null), ("未勝利", "703", null),
        ("1勝", "005", null), ("2勝", "010", null), ("3勝", "016", null),
        ("OP", "999", ["E", "L"]), ("G3", "999", ["C"]), ("G2", "999", ["B"]), ("G1", "999", ["A"]),
    ];
    /// <summary>
    /// DescribeItems labels 11 to 14 by age class and shows any other code as it is.
    /// </summary>
    public System.Collections.Generic.HashSet<string> ShubetsuCodes = new(); // 2桁

    // 数値の範囲（文字列比較するときは桁を揃える）
    public int? KyoriFrom;
    /// <summary>
    /// Integer comparison with race.Kyori.ToI in MatchesRace, both ends inclusive; ForCourse sets
    /// From and To to the same distance for an exact match.
    /// </summary>
    public int? KyoriTo;
    /// <summary>
    /// Chakujun, Ninki, Wakuban and Umaban bounds are compared as zero-padded strings by InRange:
    /// with ChakujunFrom 1 and ChakujunTo 3, a KakuteiCode of "02" passes while "10" fails because
    /// "10" sorts after "03".
    /// </summary>
    public int? ChakujunFrom;
    public int? ChakujunTo;
    public int? NinkiFrom;
    public int? NinkiTo;
    /// <summary>
    /// Frame number bounds are padded to one digit, the other three ranges to two.
    /// </summary>
    public int? WakubanFrom;
    public int? WakubanTo;
    public int? UmabanFrom;
    public int? UmabanTo;

    /// <summary>芝のレース</summary>
    public bool TrackShiba;
    /// <summary>ダートのレース</summary>
    public bool TrackDirt;
    /// <summary>RIの範囲</summary>
    public double? RiFrom;
    /// <summary>
    /// Both RI bounds are inclusive; once either is set, MatchesRi rejects a missing RI, and a NaN
    /// value fails too because the negated comparisons come out true for it.
    /// </summary>
    public double? RiTo;
    /// <summary>短縮ショッカー（派生特徴量）</summary>
    public bool TanshukuShocker;
    /// <summary>転厩（派生特徴量）</summary>
    public bool ChokyoshiChanged;
    /// <summary>条件の変化（派生特徴量。1昇級/2降級/その他同じ）</summary>
    public System.Collections.Generic.HashSet<int> GradeJoukenChanged = new();
    /// <summary>出走間隔（日）</summary>
    public int? IntervalFrom;
    /// <summary>
    /// Inclusive day bounds on DaysSinceLastRace; setting either makes UsesDerived true, so an
    /// entry without a derived row then fails MatchesDerived.
    /// </summary>
    public int? IntervalTo;

    /// <summary>生産者・父・母・母父の名前で絞るか</summary>
    public bool UsesUmaNames => BreederName != "" || FName != "" || MName != "" || MfName != "";

    /// <summary>馬1頭が名前の条件に合うか</summary>
    public bool MatchesUma(JvMlKeiba.Domain.Entities.Uma u) =>
        u != null
        && (BreederName == "" || u.BreederName.Contains(NameText.Normalize(BreederName), System.StringComparison.Ordinal))
        && (FName == "" || u.FName.Contains(FName, System.StringComparison.Ordinal))
        && (MName == "" || u.MName.Contains(MName, System.StringComparison.Ordinal))
        && (MfName == "" || u.MfName.Contains(MfName, System.StringComparison.Ordinal));

    /// <summary>集計の区分の表示</summary>
    public string SummaryText =>
        SummaryKeyName == ""
            ? ""
            : SummaryKeyName + "＝" + SummaryLabel
              + (SummaryKeyName2 == "" ? "" : "・" + SummaryKeyName2 + "＝" + SummaryLabel2);

    /// <summary>集計行の区分を付けた写し（元の条件は絞り込みに使われる）</summary>
    public RaceUmaSearchCondition WithSummary(string keyName, string label,
        string keyName2 = "", string label2 = "")
    {
        // MemberwiseClone is shallow, so the copy shares every HashSet with the original and
        // changing a set on one changes the other, while the summary strings set below belong to
        // the copy alone.
        var copy = (RaceUmaSearchCondition)MemberwiseClone();
        copy.SummaryKeyName = keyName;
        copy.SummaryLabel = label;
        copy.SummaryKeyName2 = keyName2;
        copy.SummaryLabel2 = label2;
        return copy;
    }

    /// <summary>馬コードの欄（カンマ・空白・全角空白・「、」区切り）を重複なしの一覧に直す</summary>
    public System.Collections.Generic.IReadOnlyList<string> UmaCodes =>
        UmaCode.Split([',', ' ', '　', '、'], System.StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s != "")
            .Distinct()
            .ToList();

    /// <summary>指定の馬たちの過去走を探す条件（当日のレースは結果未確定なので除く）</summary>
    public static RaceUmaSearchCondition ForPastRaces(
        System.Collections.Generic.IEnumerable<string> umaCodes, string raceDate) =>
        new()
        {
            UmaCode = string.Join(",", umaCodes.Where(c => !string.IsNullOrWhiteSpace(c))),
            RaceDateTo = Date8.ToDate8(Date8.Parse(raceDate).AddDays(-1)),
        };

    /// <summary>指定のレースと同じ競馬場・コースの過去レース、を探す条件（コース適性の比較用）</summary>
    public static RaceUmaSearchCondition ForCourse(Entities.Race race) => new()
    {
        PlaceCodes = { race.RaceCode.Place.Code },
        TrackCodes = { race.Track.Code },
        TrackShiba = race.Track.IsShiba,
        TrackDirt = race.Track.IsDirt,
        KyoriFrom = race.Kyori.ToI,
        KyoriTo = race.Kyori.ToI,
    };

    /// <summary>期間の名前（直近4週など）を基準日から日付に直して、レース日の範囲に入れる</summary>
    public void ApplyPeriod(DateTime baseDate)
    {
        // Resolve8 returns a range only for a name in SearchPeriod.All, so an empty or unknown
        // Period keeps the explicit dates, while a known one replaces both.
        if (SearchPeriod.Resolve8(Period, baseDate) is { } range) { RaceDateFrom = range.From; RaceDateTo = range.To; }
    }

    /// <summary>何らか条件が入っているか</summary>
    public bool HasAny =>
        new[] { UmaName, UmaCode, KishuName, KishuCode, ChokyoshiName, ChokyoshiCode, BanushiCode, BreederCode, SireCode, MCode, BmsCode, BanushiName, BreederName, FName, MName, MfName, RaceDateFrom, RaceDateTo, RaceCode, RaceName }.Any(s => s != "")
        || Hinba
        || RiFrom is not null || RiTo is not null
        || TrackShiba || TrackDirt || BabaCodes.Count > 0
        || new int?[] { KyoriFrom, KyoriTo, ChakujunFrom, ChakujunTo, NinkiFrom, NinkiTo, WakubanFrom, WakubanTo, UmabanFrom, UmabanTo, IntervalFrom, IntervalTo }.Any(v => v is not null)
        || SexCodes.Count > 0 || PlaceCodes.Count > 0 || TrackCodes.Count > 0 || Joukens.Count > 0
        || ShubetsuCodes.Count > 0 || TanshukuShocker || ChokyoshiChanged || GradeJoukenChanged.Count > 0;

    /// <summary>入っている条件だけを日本語の項目に並べる</summary>
    public System.Collections.Generic.IReadOnlyList<string> DescribeItems()
    {
        var items = new System.Collections.Generic.List<string>();
        // 期間（名前の期間は日付も添える）
        static string Date(string d) =>
            d.Length == 8 ? $"{d[..4]}/{d.Substring(4, 2)}/{d.Substring(6, 2)}" : d;
        // A known Period is shown by name, with its dates once ApplyPeriod has filled them;
        // otherwise explicit dates appear under レース日. Date reformats only 8-character values, so
        // an unset end prints nothing beside 〜.
        if (SearchPeriod.IsKnown(Period))
            items.Add(RaceDateFrom == "" && RaceDateTo == ""
                ? "期間＝" + Period
                : $"期間＝{Period}（{Date(RaceDateFrom)}〜{Date(RaceDateTo)}）");
        else if (RaceDateFrom != "" || RaceDateTo != "") items.Add("レース日＝" + Date(RaceDateFrom) + "〜" + Date(RaceDateTo));
        // 文字列
        void S(string name, string value) { if (!string.IsNullOrEmpty(value)) items.Add(name + "＝" + value); }
        S("馬名", UmaName);
        // UmaCodes strips separators and duplicates, so a field holding only separators adds no
        // item.
        S("馬コード", string.Join(" ", UmaCodes));
        S("騎手", KishuName); S("騎手コード", KishuCode);
        S("調教師", ChokyoshiName); S("調教師コード", ChokyoshiCode);
        S("馬主名", BanushiName); S("馬主コード", BanushiCode);
        S("生産者名", BreederName); S("生産者コード", BreederCode);
        S("父名", FName); S("父コード", SireCode);
        S("母名", MName); S("母コード", MCode);
        S("母父名", MfName); S("母父コード", BmsCode);
        S("レースコード", RaceCode);
        if (RaceName != "") items.Add("レース名＝" + RaceName + (RaceNameExact ? "（完全一致）" : ""));
        if (Hinba) items.Add("牝馬限定");
        // コード集合
        void C(string name, System.Collections.Generic.IEnumerable<string> codes, System.Func<string, string> label)
        {
            // Codes are sorted ordinally before labelling, so the text doesn't follow HashSet
            // order; an empty set adds no item.
            var l = codes.OrderBy(c => c, System.StringComparer.Ordinal).Select(label).ToList();
            if (l.Count > 0) items.Add(name + "＝" + string.Join("・", l));
        }
        C("競馬場", PlaceCodes, c => new Place(c).ToS());
        // With both flags set this gives トラック＝芝・ダート.
        if (TrackShiba || TrackDirt)
            items.Add("トラック＝" + string.Join("・", new[] { TrackShiba ? "芝" : null, TrackDirt ? "ダート" : null }
                .Where(t => t != null)));
        C("トラックコード", TrackCodes, c => new Track(c).ToS());
        // Going codes outside 1 to 4 are shown raw.
        C("馬場", BabaCodes, c => c switch { "1" => "良", "2" => "稍重", "3" => "重", "4" => "不良", _ => c });
        // 数値の範囲
        void N<T>(string name, T? from, T? to) where T : struct
        {
            // An unset end prints empty, so ChakujunFrom 1 alone gives 着順＝1〜.
            if (from is not null || to is not null) items.Add($"{name}＝{from}〜{to}");
        }
        N("距離", KyoriFrom, KyoriTo);
        C("種別", ShubetsuCodes, c => c switch { "11" => "2歳", "12" => "3歳", "13" => "3歳以上", "14" => "4歳以上", _ => c });
        // Names appear in JoukenGroups order, not selection order, and names absent from that
        // table are dropped.
        if (Joukens.Count > 0)
            items.Add("条件＝" + string.Join("・",
                JoukenGroups.Select(g => g.Name).Where(Joukens.Contains)));
        C("性別", SexCodes, c => c switch { "1" => "牡", "2" => "牝", "3" => "セン", _ => c });
        N("着順", ChakujunFrom, ChakujunTo);
        N("人気", NinkiFrom, NinkiTo);
        N("枠番", WakubanFrom, WakubanTo);
        N("馬番", UmabanFrom, UmabanTo);
        N("RI", RiFrom, RiTo);
        N("出走間隔", IntervalFrom, IntervalTo);
        if (TanshukuShocker) items.Add("短縮ショッカー");
        if (ChokyoshiChanged) items.Add("転厩");
        // Values sort ascending, and 1 shows 昇級, 2 shows 降級 and any other value shows 同じ, so {2,
        // 1} gives 昇級・降級.
        if (GradeJoukenChanged.Count > 0)
            items.Add("条件変更＝" + string.Join("・", GradeJoukenChanged
                .OrderBy(v => v).Select(v => v == 1 ? "昇級" : v == 2 ? "降級" : "同じ")));
        // Added last, and skipped when SummaryText is empty.
        S("集計の区分", SummaryText);
        return items;
    }

    /// <summary>
    /// MatchesRi returns true at once when this is false, and MatchesDerived does the same with
    /// UsesDerived, so that data is only needed when a criterion is set.
    /// </summary>
    public bool UsesRi => RiFrom is not null || RiTo is not null;
    public bool UsesDerived => TanshukuShocker || ChokyoshiChanged
        || GradeJoukenChanged.Count > 0 || IntervalFrom is not null || IntervalTo is not null;

    /// <summary>yyyyMMdd のレース日が期間内か（空は指定なし。境界を含む）</summary>
    public bool InDateRange(string raceDate) =>
        (RaceDateFrom == "" || string.CompareOrdinal(raceDate, RaceDateFrom) >= 0)
        && (RaceDateTo == "" || string.CompareOrdinal(raceDate, RaceDateTo) <= 0);

    /// <summary>レース情報だけで絞る条件（着順や人気では絞らない）</summary>
    public bool MatchesRace(JvMlKeiba.Domain.Entities.Race race)
    {
        if (race == null) return false;
        // Name matching, including the exact-match switch, is handed to
        // RaceSearchCondition.NameMatches.
        if (!RaceSearchCondition.NameMatches(race, RaceName, RaceNameExact)) return false;
        if (Hinba && !race.Kigo.IsHinba) return false;
        // With one flag set the race must be on that surface; with both set, either surface
        // passes.
        if ((TrackShiba || TrackDirt) && !(TrackShiba && race.Track.IsShiba || TrackDirt && race.Track.IsDirt)) return false;
        // The going filter applies only when exactly one surface flag is set, since that flag
        // decides whether ShibaBaba or DirtBaba is read; with neither or both set, BabaCodes is
        // ignored here.
        if (BabaCodes.Count > 0 && TrackShiba != TrackDirt)
        {
            var baba = TrackShiba ? race.ShibaBaba : race.DirtBaba;
            if (!BabaCodes.Contains(baba.Code)) return false;
        }

        if (KyoriFrom is int kf && race.Kyori.ToI < kf) return false;
        if (KyoriTo is int kt && race.Kyori.ToI > kt) return false;
        if (PlaceCodes.Count > 0 && !PlaceCodes.Contains(race.RaceCode.Place.Code)) return false;
        if (TrackCodes.Count > 0 && !TrackCodes.Contains(race.Track.Code)) return false;
        // 騎手・調教師は中央所属だから、地方のレースとは端から合わない
        if ((KishuCode != "" || ChokyoshiCode != "") && race.RaceCode.Place.IsChihou) return false;
        // A race passes if some selected group has its JokenCode and, where the group lists
        // grades, one of them: OP accepts 999 with grade E or L, G1 needs grade A, and 新馬 checks
        // only 701.
        if (Joukens.Count > 0 && !JoukenGroups.Any(g =>
                Joukens.Contains(g.Name) && race.Joken.JokenCode == g.Joken
                && (g.Grade is null || g.Grade.Contains(race.Joken.GradeCode)))) return false;
        if (ShubetsuCodes.Count > 0 && !ShubetsuCodes.Contains(race.Shubetsu.Code)) return false;
        return true;
    }

    /// <summary>出走情報だけで絞る条件</summary>
    public bool MatchesRaceUma(JvMlKeiba.Domain.Entities.RaceUma h)
    {
        if (UmaName != "" && !h.UmaName.Contains(UmaName, System.StringComparison.Ordinal)) return false;
        // UmaCodes is rebuilt from the text on each call; a field of only separators yields an
        // empty list and so rejects every entry.
        if (UmaCode != "" && !UmaCodes.Contains(h.UmaCode)) return false;
        if (KishuName != "" && !h.Kishu.Contains(KishuName, System.StringComparison.Ordinal)) return false;
        if (KishuCode != "" && h.KishuCode != KishuCode) return false;
        if (ChokyoshiName != "" && !h.Chokyoshi.Contains(ChokyoshiName, System.StringComparison.Ordinal)) return false;
        if (ChokyoshiCode != "" && h.ChokyoshiCode != ChokyoshiCode) return false;
        if (BanushiCode != "" && h.BanushiCode != BanushiCode) return false;
        if (BanushiName != "" && !h.BanushiName.Contains(
            Domain.NameText.Normalize(BanushiName), System.StringComparison.Ordinal)) return false;
        if (RaceCode != "" && h.RaceCode.Value != RaceCode) return false;
        // Each range check skips a null bound and is inclusive at both ends.
        if (!InRange(h.Chakujun.KakuteiCode, ChakujunFrom, ChakujunTo, 2)) return false;
        if (!InRange(h.Ninki.Code, NinkiFrom, NinkiTo, 2)) return false;
        if (!InRange(h.Wakuban.Code, WakubanFrom, WakubanTo, 1)) return false;
        if (!InRange(h.Umaban.Code, UmabanFrom, UmabanTo, 2)) return false;
        if (SexCodes.Count > 0 && !SexCodes.Contains(h.Sex.Code)) return false;
        return true;
    }

    /// <summary>RIの範囲だけで絞る</summary>
    public bool MatchesRi(double? ri)
    {
        if (!UsesRi) return true;
        if (ri is not double v) return false;
        if (RiFrom is double rf && !(v >= rf)) return false;
        if (RiTo is double rt && !(v <= rt)) return false;
        return true;
    }

    /// <summary>派生特徴量で絞る</summary>
    public bool MatchesDerived(JvMlKeiba.Domain.Entities.RaceUmaDerived? d)
    {
        if (!UsesDerived) return true;
        if (d == null) return false;
        if (TanshukuShocker && d.TanshukuShocker != 1) return false;
        if (ChokyoshiChanged && d.ChokyoshiChanged != 1) return false;
        // A null GradeJoukenChanged fails once any change values are selected.
        if (GradeJoukenChanged.Count > 0
            && (d.GradeJoukenChanged is not int gj || !GradeJoukenChanged.Contains(gj))) return false;
        if (IntervalFrom is int a && !(d.DaysSinceLastRace >= a)) return false;
        if (IntervalTo is int b && !(d.DaysSinceLastRace <= b)) return false;
        return true;
    }

    /// <summary>
    /// Formats each bound with D and the digit count in invariant culture, so 5 with 2 digits gives
    /// "05", then compares ordinally; this follows numeric order only when value has the same
    /// width.
    /// </summary>
    private static bool InRange(string value, int? from, int? to, int digits)
    {
        if (from is int f && string.CompareOrdinal(value, f.ToString("D" + digits, System.Globalization.CultureInfo.InvariantCulture)) < 0) return false;
        if (to is int t && string.CompareOrdinal(value, t.ToString("D" + digits, System.Globalization.CultureInfo.InvariantCulture)) > 0) return false;
        return true;
    }
}
