/*
 * Holds race search criteria as public fields, tests races against them in Matches, and renders
 * them as display text. SameAs and SameName build preset conditions from a race. ApplyPeriod turns
 * the Period choice into the two date fields. CopyTo carries every field into a
 * RaceUmaSearchCondition. Empty strings, empty sets and null distances mean no restriction.
 */
using System.Globalization;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// <summary>
/// レースの検索条件。
/// </summary>
public sealed class RaceSearchCondition
{
    /// <summary>同条件のレースを探す期間（年）</summary>
    public const int SameAsYears = 2;

    /// <summary>同名のレースを探す期間（年）</summary>
    public const int SameNameYears = 10;

    public string RaceName = "";
    /// <summary>レース名の指定方法: false = 部分一致、true = 完全一致</summary>
    public bool RaceNameExact;
    public string RaceCode = "";
    /// <summary>
    /// Dates are yyyyMMdd strings compared ordinally in InDateRange; an empty end leaves that side
    /// open.
    /// </summary>
    public string RaceDateFrom = "";
    public string RaceDateTo = "";
    /// <summary>期間ボタンの値。<see cref="ApplyPeriod"/> で日付欄へ展開される</summary>
    public string Period = "";
    /// <summary>
    /// Neither flag means any track; one or both restrict races to the chosen kinds.
    /// </summary>
    public bool TrackShiba;
    public bool TrackDirt;
    /// <summary>
    /// Compared only when exactly one track flag is set, since that decides whether ShibaBaba or
    /// DirtBaba is read.
    /// </summary>
    public HashSet<string> BabaCodes = [];
    public int? KyoriFrom;
    public int? KyoriTo;
    public bool Hinba;
    public HashSet<string> PlaceCodes = [];
    public HashSet<string> Joukens = [];
    public HashSet<string> ShubetsuCodes = [];

    /// <summary>期間を日付欄へ展開する（期間が解決できなければ日付欄はそのまま）</summary>
    public void ApplyPeriod(DateTime baseDate)
    {
        // Only a resolved pair overwrites the dates; Matches and HasAny never read Period itself.
        if (SearchPeriod.Resolve8(Period, baseDate) is (var from, var to))
        {
            RaceDateFrom = from;
            RaceDateTo = to;
        }
    }

    /// <summary>
    /// 同条件のレースを探す条件（過去 2 年、同じトラック・距離・牝馬限定・競馬場・条件）
    /// </summary>
    public static RaceSearchCondition SameAs(Race race)
    {
        var d = Date8.Parse(race.RaceCode.RaceDate);
        // RaceDateTo stays empty, so the range has no upper end.
        var condition = new RaceSearchCondition
        {
            RaceDateFrom = Date8.ToDate8(d.AddYears(-2)),
            TrackShiba = race.Track.IsShiba,
            TrackDirt = race.Track.IsDirt,
            KyoriFrom = race.Kyori.ToI,
            KyoriTo = race.Kyori.ToI,
            Hinba = race.Kigo.IsHinba,
        };
        condition.PlaceCodes.Add(race.RaceCode.Place.Code);
        // Same group test as Matches: the jouken code must match, and the grade must too when the
        // group lists grades.
        var group = RaceUmaSearchCondition.JoukenGroups.FirstOrDefault(g => race.Joken.JokenCode == g.Joken
            && (g.Grade == null || g.Grade.Contains(race.Joken.GradeCode)));
        // With no match FirstOrDefault yields the default entry, whose Name is null, so no
        // condition is added.
        if (group.Name != null) condition.Joukens.Add(group.Name);
        return condition;
    }

    /// <summary>
    /// 同名のレースを探す条件（本題の完全一致、過去 10 年）。本題が無ければ null
    /// </summary>
    public static RaceSearchCondition? SameName(Race? race)
    {
        // Without a Hondai there is nothing to match exactly, so no condition is built.
        if (race == null || race.Hondai == "") return null;
        var d = Date8.Parse(race.RaceCode.RaceDate);
        return new RaceSearchCondition
        {
            RaceName = race.Hondai,
            RaceNameExact = true,
            RaceDateFrom = Date8.ToDate8(d.AddYears(-10)),
        };
    }

    /// <summary>
    /// レース馬の検索条件へ変換する
    /// </summary>
    public RaceUmaSearchCondition ToRaceUmaCondition()
    {
        var c = new RaceUmaSearchCondition();
        CopyTo(c);
        return c;
    }

    /// <summary>各項目をレース馬の検索条件へ写す（集合は複製する）</summary>
    public void CopyTo(RaceUmaSearchCondition c)
    {
        c.RaceName = RaceName;
        c.RaceNameExact = RaceNameExact;
        c.RaceCode = RaceCode;
        c.RaceDateFrom = RaceDateFrom;
        c.RaceDateTo = RaceDateTo;
        c.Period = Period;
        c.TrackShiba = TrackShiba;
        c.TrackDirt = TrackDirt;
        // The collection expressions create new sets, so later edits to either condition's sets
        // leave the other unchanged.
        c.BabaCodes = [.. BabaCodes];
        c.KyoriFrom = KyoriFrom;
        c.KyoriTo = KyoriTo;
        c.Hinba = Hinba;
        c.PlaceCodes = [.. PlaceCodes];
        c.Joukens = [.. Joukens];
        c.ShubetsuCodes = [.. ShubetsuCodes];
    }

    /// <summary>条件が一つでも指定されているか</summary>
    public bool HasAny => RaceName != "" || RaceCode != "" || RaceDateFrom != "" || RaceDateTo != ""
        || TrackShiba || TrackDirt || BabaCodes.Count > 0
        || KyoriFrom != null || KyoriTo != null || Hinba
        || PlaceCodes.Count > 0 || Joukens.Count > 0 || ShubetsuCodes.Count > 0;

    /// <summary>表示用の条件の一覧。条件が無ければ空の一覧</summary>
    public IReadOnlyList<string> DescribeItems()
    {
        // Eight-character dates show as yyyy/MM/dd and others as given, so an empty end prints
        // blank beside 〜.
        static string Date(string d) => d.Length == 8 ? $"{d[..4]}/{d[4..6]}/{d[6..]}" : d;
        List<string> items = [];
        void Codes(string name, IEnumerable<string> codes, Func<string, string> label)
        {
            // Codes are sorted ordinally before labelling; an empty set adds no item.
            var vals = codes.OrderBy(c => c, StringComparer.Ordinal).Select(label).ToList();
            if (vals.Count > 0) items.Add(name + "＝" + string.Join("・", vals));
        }
        // A known period shows its name, plus the range once ApplyPeriod has filled the dates.
        if (SearchPeriod.IsKnown(Period))
            items.Add(RaceDateFrom == "" && RaceDateTo == "" ? "期間＝" + Period : $"期間＝{Period}（{Date(RaceDateFrom)}〜{Date(RaceDateTo)}）");
        else if (RaceDateFrom != "" || RaceDateTo != "")
            items.Add("レース日＝" + Date(RaceDateFrom) + "〜" + Date(RaceDateTo));
        if (RaceName != "") items.Add("レース名＝" + RaceName + (RaceNameExact ? "（完全一致）" : ""));
        if (RaceCode != "") items.Add("レースコード＝" + RaceCode);
        Codes("競馬場", PlaceCodes, c => new Place(c).ToS());
        if (TrackShiba || TrackDirt)
            items.Add("トラック＝" + string.Join("・", new[] { TrackShiba ? "芝" : null, TrackDirt ? "ダート" : null }.Where(t => t != null)));
        // Unknown baba codes are shown as they are.
        Codes("馬場", BabaCodes, c => c switch { "1" => "良", "2" => "稍重", "3" => "重", "4" => "不良", _ => c });
        if (KyoriFrom != null || KyoriTo != null)
            items.Add("距離＝" + KyoriFrom?.ToString(CultureInfo.InvariantCulture) + "〜" + KyoriTo?.ToString(CultureInfo.InvariantCulture));
        Codes("種別", ShubetsuCodes, c => new Shubetsu(c).ToS());
        // Listed in JoukenGroups order; names not in any group are left out.
        if (Joukens.Count > 0)
            items.Add("条件＝" + string.Join("・", RaceUmaSearchCondition.JoukenGroups.Select(g => g.Name).Where(Joukens.Contains)));
        if (Hinba) items.Add("牝馬限定");
        return items;
    }

    /// <summary>レース日（yyyyMMdd）が期間内か</summary>
    public bool InDateRange(string raceDate)
        => (RaceDateFrom == "" || string.CompareOrdinal(raceDate, RaceDateFrom) >= 0)
        && (RaceDateTo == "" || string.CompareOrdinal(raceDate, RaceDateTo) <= 0);

    /// <summary>
    /// 条件を満たすか
    /// </summary>
    public bool Matches(Race? race)
    {
        if (race == null) return false;
        if (RaceCode != "" && race.RaceCode.Value != RaceCode) return false;
        if (!InDateRange(race.RaceCode.RaceDate)) return false;
        if (!NameMatches(race, RaceName, RaceNameExact)) return false;
        // With both flags set a race passes if it is shiba or dirt; with one flag set it must be
        // that kind.
        if ((TrackShiba || TrackDirt) && !(TrackShiba && race.Track.IsShiba) && !(TrackDirt && race.Track.IsDirt)) return false;
        // Example: TrackShiba alone with BabaCodes {"1"} keeps shiba races whose ShibaBaba code is
        // 1, while with both flags the codes are ignored.
        if (BabaCodes.Count > 0 && TrackShiba != TrackDirt)
        {
            var baba = TrackShiba ? race.ShibaBaba : race.DirtBaba;
            if (!BabaCodes.Contains(baba.Code)) return false;
        }
        // Distance bounds are inclusive.
        if (KyoriFrom is { } kf && race.Kyori.ToI < kf) return false;
        if (KyoriTo is { } kt && race.Kyori.ToI > kt) return false;
        if (Hinba && !race.Kigo.IsHinba) return false;
        if (PlaceCodes.Count > 0 && !PlaceCodes.Contains(race.RaceCode.Place.Code)) return false;
        if (Joukens.Count > 0 && !RaceUmaSearchCondition.JoukenGroups.Any(g => Joukens.Contains(g.Name)
            && race.Joken.JokenCode == g.Joken
            && (g.Grade == null || g.Grade.Contains(race.Joken.GradeCode))))
            return false;
        if (ShubetsuCodes.Count > 0 && !ShubetsuCodes.Contains(race.Shubetsu.Code)) return false;
        return true;
    }

    /// <summary>
    /// レース名の一致（完全一致は本題、部分一致は本題・レース名・正式名・副題のいずれか）
    /// </summary>
    public static bool NameMatches(Race race, string? name, bool exact)
    {
        // A null or empty name matches every race.
        if (string.IsNullOrEmpty(name)) return true;
        var n = NameText.Normalize(name).Trim();
        // Exact matching looks only at Hondai, with both sides normalized and trimmed.
        if (exact) return NameText.Normalize(race.Hondai).Trim() == n;
        // Partial matching trims only the search text, and succeeds if any of the four normalized
        // names contains it ordinally.
        return new[] { race.Hondai, race.RaceName, race.RaceNameFull, race.Fukudai }
            .Any(x => NameText.Normalize(x).Contains(n, StringComparison.Ordinal));
    }
}
