/*
 * Turns a Denma (a race plus its runner list) into either a tab-separated text report or an
 * indented JSON document. Both outputs get race-level strings from RaceInfoOf and each runner's
 * cells from Row, so the label arrays and Row's yield order must stay in step. The text output
 * runs as follows: the race block, the runner table, a stable-comment table, then a past-race
 * table for each runner, capped at ten races. The JSON output nests the same data under レース and
 * 出走馬, turning cells that TableExport.ValueOf reads as int or double into JSON numbers.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Features;
using JvMlKeiba.Domain.Ml;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Dto;

namespace JvMlKeiba.Services;

/// <summary>
/// 出馬表データ (レース情報と出走馬) を txt/json 形式の文字列へ変換するサービス。
/// </summary>
public sealed class DenmaTextService
{
    /// <summary>
    /// Column labels for the text runner table. Each label matches by position the value Row
    /// yields, so inserting or reordering a column means changing Header, JsonKeys and Row
    /// together.
    /// </summary>
    internal static readonly string[] Header = new[]
    {
        "枠", "番", "馬名", "B", "性齢", "斤量", "習", "騎手",
        "R", "勝", "調教師", "R", "勝", "体重", "±", "オッズ", "単期待値", "人", "着",
        "RA", "1着偏", "1着RPR", "1-2着偏", "1-2着RPR", "1-3着偏", "1-3着RPR",
        "ランク偏", "ランクRPR", "逃偏", "逃RPR", "先偏", "先RPR",
        "騎連", "騎計", "条", "計", "間", "叩", "初", "変", "距差", "同回", "同人", "同着",
        "3C", "4C", "脚1", "脚2", "脚3", "脚4", "脚5",
        "RI力", "順", "補正RI", "順", "FI力", "順", "LI力", "順", "ΔELV",
    };

    /// <summary>
    /// JSON keys in the same positions as Header. ToJson pairs keys with values by index and stops
    /// at the shorter list, so a missing key drops the last cells and a misplaced one shifts every
    /// later field.
    /// </summary>
    internal static readonly string[] JsonKeys = new[]
    {
        "枠", "馬番", "馬名", "ブリンカー", "性齢", "斤量", "見習", "騎手",
        "騎手ランク", "騎手勝利数", "調教師", "調教師ランク", "調教師勝利数",
        "馬体重", "馬体重増減", "単勝オッズ", "単期待値", "人気", "着順",
        "レーティング",
        "1着モデル偏差値", "1着モデルRPR", "1-2着モデル偏差値", "1-2着モデルRPR",
        "1-3着モデル偏差値", "1-3着モデルRPR", "ランキングモデル偏差値", "ランキングモデルRPR",
        "逃げモデル偏差値", "逃げモデルRPR", "先行モデル偏差値", "先行モデルRPR",
        "騎手連続騎乗数", "騎手騎乗数", "条件変更", "出走数", "出走間隔日数",
        "休み明け何走目", "初トラック", "トラック変更", "距離差",
        "同条件出走数", "同条件3番人気以内数", "同条件複勝数",
        "3角平均位置", "4角平均位置", "脚質1走前", "脚質2走前", "脚質3走前", "脚質4走前", "脚質5走前",
        "RIレース前の力", "RIレース前の力順位", "補正RI", "補正RI順位",
        "FIレース前の力", "FIレース前の力順位", "LIレース前の力", "LIレース前の力順位", "ΔELV",
    };

    /// <summary>
    /// Labels for PastRaceCells in the text output, in cell order; PastJsonKeys below uses the same
    /// positions for JSON.
    /// </summary>
    internal static readonly string[] PastHeader = new[]
    {
        "日付", "場所", "R", "レース名", "距離", "使", "頭", "馬", "オッズ", "人", "着",
        "B", "通1", "通2", "通3", "通4", "RI", "FI", "LI", "ELV", "RLV",
    };

    internal static readonly string[] PastJsonKeys = new[]
    {
        "日付", "場所", "R", "レース名", "距離", "使用コース", "頭数", "馬番", "単勝オッズ", "人気", "着順",
        "ブリンカー", "通過1角", "通過2角", "通過3角", "通過4角",
        "RI", "FI", "LI", "ELV", "RLV",
    };

    /// <summary>
    /// Race-level strings computed once and shared by the text and JSON renderers. For most
    /// nullable fields, null means the renderers leave that line or key out.
    /// </summary>
    private sealed class RaceInfo
    {
        public string Place = "";
        public string RaceNumber = "";
        public string RaceName = "";
        public string Jouken = "";
        public string Title = "";
        public string Track = "";
        public string Kyori = "";
        public string CourseKubun = "";
        public string Baba = "";
        public string Date = "";
        public string HassoTime = "";
        public string Shubetsu = "";
        public string Juryo = "";
        public string Kigo = "";
        public string? RatingP80;
        public string? RatingP50;
        public string? RatingP20;
        public string? CourseFeature;
        public string? PredictedPace;
        public string? TopAptitudeRi;
        public string? PredictedPosition;
        public string? PredictedHana;
        public string? CourseComment;
        public string? ExternalOdds;
    }

    /// <summary>
    /// Builds display strings from the race record. Title adds the condition in parentheses when a
    /// main title exists: main "A", sub "" gives "A(cond)". With no main title, Title is just the
    /// condition and RaceName is empty. Date slices an eight-character yyyyMMdd value into
    /// yyyy/MM/dd.
    /// </summary>
    private static RaceInfo RaceInfoOf(Race race, List<RaceUma> rows)
    {
        var jouken = race.Joken.ToS();
        // Trim drops the joining space when the subtitle is empty, so "A " becomes "A".
        var title = $"{race.Hondai} {race.Fukudai}".Trim();
        var raceDate = race.RaceCode.RaceDate;
        // The going shown follows the track type: dirt going for dirt tracks, turf going
        // otherwise.
        var baba = race.Track.IsDirt ? race.DirtBaba : race.ShibaBaba;
        var ratingPercentiles = race.RatingPercentiles;
        var courseCharacteristics = race.CourseCharacteristics;
        return new RaceInfo
        {
            Place = race.RaceCode.Place.ToS(),
            RaceNumber = race.RaceCode.Value[^2..],
            RaceName = race.Hondai != "" ? title : "",
            Jouken = jouken,
            Title = race.Hondai != "" ? title + "(" + jouken + ")" : jouken,
            Track = race.Track.ToS(),
            Kyori = race.Kyori.ToI.ToString(System.Globalization.CultureInfo.InvariantCulture),
            CourseKubun = race.CourseKubun.HasValue ? race.CourseKubun.ToS() : "---",
            Baba = baba.ToS() is { Length: > 0 } bb ? bb : "---",
            Date = $"{raceDate[..4]}/{raceDate.Substring(4, 2)}/{raceDate.Substring(6, 2)}",
            HassoTime = race.HassoTime.ToS(),
            Shubetsu = race.Shubetsu.ToS(),
            Juryo = race.Juryo.ToS(),
            Kigo = race.Kigo.KeibaWebName,
            RatingP80 = ratingPercentiles.HasValue ? PyMath.Format(ratingPercentiles.Value.P80, 1) : null,
            RatingP50 = ratingPercentiles.HasValue ? PyMath.Format(ratingPercentiles.Value.P50, 1) : null,
            RatingP20 = ratingPercentiles.HasValue ? PyMath.Format(ratingPercentiles.Value.P20, 1) : null,
            CourseFeature = CourseCharacteristics.FeatureText(courseCharacteristics),
            PredictedPace = race.PredictedZenhan3f?.LevelText,
            TopAptitudeRi = race.TopAptitudeRi?.Text,
            PredictedPosition = race.PredictedPosition?.Text,
            PredictedHana = race.PredictedPosition?.Hana is { Count: > 0 }
                ? PositionPrediction.Join(race.PredictedPosition.Hana) : null,
            CourseComment = string.IsNullOrWhiteSpace(race.CourseDescription)
                ? null
                : race.CourseDescription,
            ExternalOdds = race.ExternalOdds is { } odds
                ? $"単勝オッズ・人気は{odds.Kind}（{odds.DetailText}。JRA-VAN の発売のオッズではない）"
                : null,
        };
    }

    /// <summary>
    /// Rule opens the race block; Separator divides the later sections of the text report.
    /// </summary>
    private const string Rule = "============================================================";
    private const string Separator = "------------------------------------------------------------";

    /// <summary>
    /// Writes the race block only when a race is present. The runner table and stable-comment table
    /// always list every runner, using an empty cell when there is no comment. Runners without past
    /// races get no past-race section.
    /// </summary>
    public string Build(Denma denma)
    {
        var sb = new StringBuilder();
        var race = denma.Race;
        var rows = denma.RaceUmaList;

        if (race is not null)
            AppendRace(sb, race, rows);

        // The header and each row are joined with tabs in the same order, so the columns line up
        // by index.
        sb.AppendLine(string.Join("\t", Header));
        foreach (var h in rows)
            sb.AppendLine(string.Join("\t", Row(h)));

        sb.AppendLine(Separator);
        const string commentHeader = "厩舎コメント";
        sb.AppendLine(commentHeader);
        sb.AppendLine("枠\t番\t馬名\t厩舎コメント");
        foreach (var h in rows)
            sb.AppendLine($"{h.Wakuban.ToS()}\t{h.Umaban.ToS()}\t{h.UmaName}\t{h.Comment?.StableComment ?? ""}");

        foreach (var h in rows)
        {
            // A runner is skipped when PastRaces is null or empty; otherwise the pattern binds the
            // list to past.
            if (h.PastRaces is not { Count: > 0 } past)
                continue;
            sb.AppendLine(Separator);
            sb.AppendLine($"{h.Umaban.ToS()} {h.UmaName}  過去走コメント");
            sb.AppendLine(string.Join("\t", PastHeader));
            // Only the first ten entries of the list are written, in the order they are stored.
            foreach (var p in past.Take(10))
                AppendPastRace(sb, p);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Builds the same content as Build, as one JSON object. 出走馬 is always an array, and every
    /// runner always has 厩舎コメント and 過去走 keys, even when they are empty.
    /// </summary>
    public string BuildJson(Denma denma)
    {
        var output = new JsonObject();

        if (denma.Race is not null)
        {
            var r = RaceInfoOf(denma.Race, denma.RaceUmaList);
            output["レース"] = RaceJson(r);
        }

        var umaArray = new JsonArray();
        foreach (var h in denma.RaceUmaList)
        {
            // The runner object gets its keys from JsonKeys and its values from Row. The stable
            // comment is added afterwards as an extra string key.
            var uma = ToJson(JsonKeys, Row(h).ToList());
            uma["厩舎コメント"] = h.Comment?.StableComment ?? "";
            var pastArray = new JsonArray();
            // A null past-race list is treated as empty, so 過去走 becomes [] instead of being left
            // out.
            var pastRaces = h.PastRaces ?? new();
            foreach (var p in pastRaces.Take(10))
            {
                var pastObj = ToJson(PastJsonKeys, PastRaceCells(p));
                // Only non-empty past-race comments become extra keys next to the past-race cells.
                foreach (var (key, value) in PastRaceComments(p))
                    pastObj[key] = value;
                pastArray.Add(pastObj);
            }
            uma["過去走"] = pastArray;
            umaArray.Add(uma);
        }
        output["出走馬"] = umaArray;

        return output.ToJsonString(new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = true,
        });
    }

    /// <summary>
    /// Pairs keys and values by index, up to the shorter of the two lists. When TableExport.ValueOf
    /// returns an int or a double, the cell is stored as a JSON number. Anything else is stored as
    /// the original string, with null stored as "".
    /// </summary>
    private static JsonObject ToJson(IReadOnlyList<string> keys, IReadOnlyList<string> values)
    {
        var obj = new JsonObject();
        for (var i = 0; i < keys.Count && i < values.Count; i++)
        {
            obj[keys[i]] = TableExport.ValueOf(values[i]) switch
            {
                int intValue => JsonValue.Create(intValue),
                double doubleValue => JsonValue.Create(doubleValue),
                _ => JsonValue.Create(values[i] ?? ""),
            };
        }
        return obj;
    }

    /// <summary>
    /// Each model name produces two columns in Row, a deviation value and a raw value. The order
    /// here must match the 1着偏 … 先RPR labels in Header and JsonKeys.
    /// </summary>
    private static readonly string[] Models = { "tansho", "rentai", "fukusho", "fukusho_ranking", "nige", "senko" };

    /// <summary>
    /// Fixed race fields go through ToJson first. Optional sections are then added only when
    /// present, mirroring the lines AppendRace writes.
    /// </summary>
    private static JsonObject RaceJson(RaceInfo r)
    {
        var obj = ToJson(
            new[] { "競馬場", "R", "レース名", "条件", "トラック", "距離", "使用コース", "馬場", "日付", "発走", "種別", "重量", "競走記号" },
            new[]
            {
                r.Place, r.RaceNumber, r.RaceName, r.Jouken, r.Track, r.Kyori, r.CourseKubun,
                r.Baba, r.Date, r.HassoTime, r.Shubetsu, r.Juryo, r.Kigo,
            });
        // Overwrites R with the raw string so a race number such as "01" stays text, instead of
        // any numeric value ToJson produced.
        obj["R"] = r.RaceNumber;
        if (r.TopAptitudeRi is not null)
            obj["上位の適性RI"] = r.TopAptitudeRi;
        if (r.PredictedPace is not null)
            obj["予想ペース"] = r.PredictedPace;
        if (r.PredictedPosition is not null)
        {
            obj["予想位置"] = r.PredictedPosition;
            if (r.PredictedHana is not null)
                obj["ハナ候補"] = r.PredictedHana;
        }
        // RaceInfoOf sets all three percentiles together, so checking P80 alone is enough to
        // decide on the nested object.
        if (r.RatingP80 is not null)
            obj["基準RA"] = ToJson(new[] { "P80", "P50", "P20" }, new[] { r.RatingP80, r.RatingP50, r.RatingP20 });
        // Written even when null, which gives a JSON null value.
        obj["競馬場特徴量"] = r.CourseFeature;
        if (r.CourseComment is not null)
            obj["競馬場コメント"] = r.CourseComment;
        if (r.ExternalOdds is not null)
            obj["オッズ"] = r.ExternalOdds;
        return obj;
    }

    /// <summary>
    /// Writes the race header lines framed by Rule. Optional lines appear only when their RaceInfo
    /// field is non-null, and the predicted pace is appended to the 種別 line instead of getting its
    /// own line.
    /// </summary>
    private static void AppendRace(StringBuilder sb, Race race, List<RaceUma> rows)
    {
        var r = RaceInfoOf(race, rows);
        sb.AppendLine(Rule);
        sb.AppendLine($"{r.Place} {r.RaceNumber}R  {r.Title}");
        sb.AppendLine($"{r.Track}{r.Kyori}m  使用コース:{r.CourseKubun}  馬場:{r.Baba}  {r.Date} {r.HassoTime}");
        sb.AppendLine($"種別:{r.Shubetsu}  重量:{r.Juryo}  競走記号:{r.Kigo}"
            + (r.PredictedPace is not null ? "  予想ペース:" + r.PredictedPace : ""));
        if (r.PredictedPosition is not null)
            sb.AppendLine("予想位置: " + r.PredictedPosition
                + (r.PredictedHana is not null ? "  ハナ候補: " + r.PredictedHana : ""));
        if (r.RatingP80 is not null)
            sb.AppendLine($"基準RA: P80:{r.RatingP80} / P50:{r.RatingP50} / P20:{r.RatingP20}");
        if (r.TopAptitudeRi is not null)
            sb.AppendLine($"上位の適性RI: {r.TopAptitudeRi}");
        sb.AppendLine($"競馬場特徴量: {r.CourseFeature}");
        if (r.CourseComment is not null)
            sb.AppendLine($"競馬場コメント: {r.CourseComment}");
        if (r.ExternalOdds is not null)
            sb.AppendLine($"オッズ: {r.ExternalOdds}");
    }

    /// <summary>
    /// 1馬分の横持ちの行を組み立てる (<see cref="Header"/>/<see cref="JsonKeys"/> の順)。
    /// </summary>
    private static IEnumerable<string> Row(RaceUma h)
    {
        // f is declared before the local function F so that F can capture it. Because Row is an
        // iterator, the assignment and the first lookup run only when enumeration starts.
        RaceUmaFeatures? f;

        double? F(string name) => f?.Get(name);

        f = h.Features;
        yield return h.Wakuban.ToS();      // 枠
        yield return h.Umaban.ToS();       // 番
        yield return h.UmaName;            // 馬名
        yield return BlinkerText(h, true); // B (当該走のブリンカー)
        yield return h.SexAge;             // 性齢
        yield return h.Kinryo.ToS();       // 斤量
        yield return MinaraiKigou.Of(h.MinaraiCode); // 習
        yield return h.Kishu;              // 騎手

        // The rank cell is left blank when there is no jockey code, instead of showing a rank for
        // a missing jockey.
        yield return h.KishuCode == "" ? "" : h.KishuRank.ToS(); // R (騎手ランク)
        yield return h.KishuAnalytics?.All.Chaku1.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""; // 勝 (騎手今年1着回数)

        yield return h.Chokyoshi; // 調教師

        yield return h.ChokyoshiCode == "" ? "" : h.ChokyoshiRank.ToS(); // R (調教師ランク)
        yield return h.ChokyoshiAnalytics?.All.Chaku1.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""; // 勝 (調教師今年1着回数)

        yield return h.Bataiju.BataijuToS();       // 体重
        yield return h.Bataiju.ZougenToS();        // ±

        // An empty odds string is shown as "-" so the column is never blank.
        yield return h.Odds.ToS() is { Length: > 0 } odds ? odds : "-"; // オッズ
        yield return h.TanshoEx is { } tanshoEx ? PyMath.Format(tanshoEx, 2) : ""; // 単期待値
        yield return h.Ninki.ToS();        // 人
        yield return h.Chakujun.ToS();     // 着
        yield return PyMath.FormatFloat(f?.Ranked("pre_race_rating")?.Value, 2); // RA
        // Each model yields two cells, formatted to two decimals. A missing prediction yields two
        // empty cells, so the column count stays fixed.
        foreach (var model in Models)
        {
            var p = h.Predictions?.GetValueOrDefault(model);
            yield return p is { } ? PyMath.Format(p.Hensachi, 2) : "";
            yield return p is { } ? PyMath.Format(p.DisplayRaw, 2) : "";
        }

        yield return Int(F("kishu_consecutive_race_count")); // 騎連
        yield return Int(F("kishu_total_race_count")); // 騎計
        // Feature value 1 maps to △ and 2 to ▽; any other value or a missing value leaves the cell
        // blank.
        yield return F("grade_jouken_changed") switch { 1 => "△", 2 => "▽", _ => "" }; // 条
        yield return Int(F("num_of_past_races")); // 計
        // A missing or zero day count is shown as 初; otherwise the days are truncated to a whole
        // number.
        yield return F("days_since_last_race") is { } days && days != 0 ? Int(days) : "初"; // 間
        // The 2nd-run flag is checked first, so ② wins if both flags are 1.
        yield return F("yasumiake_2sou") == 1 ? "②" : F("yasumiake_3sou") == 1 ? "③" : ""; // 叩
        yield return F("is_first_track") == 1 ? "初" : ""; // 初
        yield return F("track_changed") == 1 ? "変" : ""; // 変
        yield return PyMath.FormatFloat(F("kyori_diff"), 0); // 距差
        yield return Int(F("same_jouken_count")); // 同回
        yield return Int(F("same_jouken_3ninki_count")); // 同人
        yield return Int(F("same_jouken_fukusho_count")); // 同着
        yield return PyMath.FormatFloat(F("corner3_avg"), 2); // 3C
        yield return PyMath.FormatFloat(F("corner4_avg"), 2); // 4C
        // Always yields exactly five cells, padding with blanks when fewer than five past races
        // exist.
        for (var i = 0; i < 5; i++) // 脚1〜脚5
            yield return h.PastRaces is { } pastRaces && i < pastRaces.Count ? pastRaces[i].Kyakushitsu?.CategoryShort ?? "" : "";
        // Each of the four ranked features yields its value to one decimal, followed by its rank,
        // for eight cells in total.
        string[] rankedNames = { "ri_ability", "ri_expected", "fi_ability", "li_ability" };
        foreach (var ranked in rankedNames)
        {
            var r = f?.Ranked(ranked);
            yield return PyMath.FormatFloat(r?.Value, 1);      // RI力
            yield return r?.Rank?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";       // 順
        }
        yield return PyMath.FormatFloat(F("race_ability_vs_last1race_race_ability_diff"), 1); // ΔELV
    }

    /// <summary>
    /// Writes one tab-joined row of cells, then each non-empty comment on its own indented "label:
    /// value" line.
    /// </summary>
    private static void AppendPastRace(StringBuilder sb, RaceUma p)
    {
        sb.AppendLine(string.Join("\t", PastRaceCells(p)));
        foreach (var (label, value) in PastRaceComments(p))
            sb.AppendLine($"  {label}: {value}");
    }

    /// <summary>表示用のブリンカー記号。</summary>
    private static string BlinkerText(RaceUma h, bool current)
        => h.Blinker.IsBlinker ? (current && h.IsFirstBlinker) ? "初着用" : "着用" : "";

    /// <summary>
    /// Builds the past-race cells in PastHeader order. Missing race data shows as "---",
    /// non-positive corner positions as blank, and RI/FI/LI as whole numbers. The race-name cell
    /// tries the short name, then the condition text, then "---". The distance cell joins the
    /// track's short type and the distance, so with no race record it reads "------".
    /// </summary>
    private static string[] PastRaceCells(RaceUma p)
    {
        static string Or(string? s) => s is { Length: > 0 } ? s : "---";
        static string Index(double? i) => i is { } x ? PyMath.Format(x, 0) : "---";
        // Reads indexes 0 to 3, so Positions must hold at least four entries.
        string Corner(int i) => p.Corner.Positions[i] > 0 ? p.Corner.Positions[i].ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        var rd = p.RaceCode.RaceDate;
        var race = p.Race;
        var dist = race?.Ryakusho6 is { Length: > 0 } rc ? rc
            : race is { Joken: var j } && j.ToS() is { Length: > 0 } js ? js : "---";
        var kyori = race is { Kyori.HasValue: true } ? race.Kyori.ToI.ToString(System.Globalization.CultureInfo.InvariantCulture) : "---";
        return new[]
        {
            $"{rd[..4]}/{rd.Substring(4, 2)}/{rd.Substring(6, 2)}",
            Or(p.RaceCode.Place.ToS()),
            p.RaceCode.Value[^2..],
            dist,
            (race is not null ? Or(race.Track.TypeShort) : "---") + kyori,
            race is { CourseKubun.HasValue: true } ? race.CourseKubun.ToShort() : "---",
            race is { TorokuTosu: > 0 } ? race.TorokuTosu.ToString(System.Globalization.CultureInfo.InvariantCulture) : "---",
            p.Umaban.ToS(),
            p.Odds.ToS(),
            p.Ninki.ToS(),
            p.Chakujun.ToShort(),
            BlinkerText(p, current: false),
            Corner(0), Corner(1), Corner(2), Corner(3),
            Index(p.Ri?.Ri),
            Index(p.Fi?.Ri),
            Index(p.Li?.Ri),
            PFormat(race?.Level?.MemberLevel),
            PFormat(race?.Level?.ResultLevel),
        };
    }

    /// <summary>
    /// Yields nothing when the past race has no comment record. Otherwise it yields the non-empty
    /// comments in a fixed label order, skipping null or empty ones.
    /// </summary>
    private static IEnumerable<(string, string)> PastRaceComments(RaceUma p)
    {
        if (p.Comment is not { } c)
            yield break;

        foreach (var (label, value) in new[]
        {
            ("厩舎コメント", c.StableComment),
            ("結果コメント", c.ResultComment),
            ("次走へのメモ", c.NextRaceComment),
            ("追加メモ1", c.AdditionalComment),
            ("追加メモ2", c.PersonalComment),
        })
        {
            if (!string.IsNullOrEmpty(value))
                yield return (label, value);
        }
    }

    /// <summary>
    /// Null counts as 0, and the cast truncates toward zero: 3.9 gives "3" and -2.7 gives "-2".
    /// </summary>
    private static string Int(double? v) => ((long)(v ?? 0)).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Null shows as "---"; any value is formatted with an explicit sign and one decimal by
    /// PyMath.FormatSigned.
    /// </summary>
    private static string PFormat(double? v) => v switch { double x => PyMath.FormatSigned(x, 1), null => "---" };
}
