/*
 * Builds the JSON strings for a race-reading tool: a day's race list, the entry table with past
 * runs, per-horse SHAP factor breakdowns, odds, and confirmed results. Each public Build method
 * gets its facts from the injected services. The methods that need model output first build the
 * entry table with DenmaService and then call PredictionService.Predict on it, which fills the
 * Predictions that later steps read. Every method assembles a JsonObject/JsonArray tree and
 * serializes it once at the end with the shared JsonOptions. The private static helpers turn a
 * result race, its refunds, its horses and single SHAP factors into sub-objects.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ml;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Dto;
using JvMlKeiba.Jv;

namespace JvMlKeiba.Services;

/// <summary>
/// <c>競馬読解</c> ツールのサービス。
///
/// 事実の取得（DB）→ 予測 → JSON の組み立て。
/// 出力の JSON は 非 ASCII をそのまま（\uXXXX にしない）・null は null・数値はそのまま。
/// </summary>
public sealed class RaceReadingService
{
    /// <summary>
    /// Shared by every ToJsonString call in this class, so all the Build methods escape and
    /// serialize the same way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver() }; // System.Text.Json 8 は JsonArray.Add<T> の値を書くのにこれが要る

    /// <summary>結果の JSON に載せるモデル（テーブルに出る並び順）。</summary>
    private static readonly (string Model, string Key)[] ResultModels =
    [
        ("tansho", "1着"), ("rentai", "1-2着"), ("fukusho", "1-3着"),
        ("fukusho_ranking", "ランキング"), ("nige", "逃げ"), ("senko", "先行"),
    ];

    private readonly RaceService _races;
    private readonly DenmaService _denma;
    private readonly PredictionService _prediction;
    private readonly PredictionBreakdownService _breakdown;
    private readonly DenmaTextService _text;
    private readonly OddsService _odds;

    public RaceReadingService(RaceService races, DenmaService denma, PredictionService prediction,
        PredictionBreakdownService breakdown, DenmaTextService text, OddsService odds)
    {
        _odds = odds;
        _races = races;
        _denma = denma;
        _prediction = prediction;
        _breakdown = breakdown;
        _text = text;
    }

    /// <summary>
    /// その日のレースの一覧（レースコード順）。予想は要らない — これでレースを選ぶ。
    /// </summary>
    public string BuildRaceListJson(string raceDate)
    {
        var races = new JsonArray();
        // Sorting uses ordinal comparison on the race-code string, so the order follows character
        // codes and never depends on the current culture.
        foreach (var r in _races.GetByRaceDate(raceDate, true)
            .OrderBy(x => x.RaceCode.Value, StringComparer.Ordinal))
        {
            races.Add(new JsonObject
            {
                ["レースコード"] = r.RaceCode.Value,
                ["競馬場"] = r.RaceCode.Place.ToS(),
                ["R"] = r.RaceCode.RaceNumber,
                ["競走名"] = r.RaceName,
                ["条件"] = r.Joken.ToS(),
                ["距離"] = r.Course,
                ["発走"] = r.HassoTime.ToS(),
                ["頭数"] = r.Tosu,
            });
        }

        var output = new JsonObject { ["日付"] = raceDate, ["レース"] = races };
        return output.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// 出馬表と指数の JSON。過去走は <paramref name="pastRaces"/> 走までに絞り、各過去走に馬場・条件・
    /// タイム差を足す（無いものは null）。
    /// </summary>
    public string BuildDenmaJson(RaceCode raceCode, int pastRaces)
    {
        var denma = _denma.Build(raceCode);
        // Predict runs before the past runs are cut, so predictions see each horse's full
        // past-race list and only the output is shortened. With pastRaces 3, a horse with 7 past
        // runs keeps its first 3. With 0 or a negative value, every non-empty list becomes empty.
        _prediction.Predict(denma);
        foreach (var h in denma.RaceUmaList)
            if (h.PastRaces != null && h.PastRaces.Count > pastRaces)
                h.PastRaces = h.PastRaces.Take(pastRaces).ToList();

        // The text service's JSON is parsed back into a node tree so fields can be added to each
        // past run. This relies on that JSON holding an "出走馬" array whose items each hold a "過去走"
        // array.
        var output = JsonNode.Parse(_text.BuildJson(denma))!.AsObject();
        var horses = output["出走馬"]!.AsArray();
        // Horses and past runs are matched by index, which relies on the JSON arrays being in the
        // same order as RaceUmaList and PastRaces. Checking both counts keeps a length mismatch
        // from indexing out of range.
        for (var i = 0; i < horses.Count && i < denma.RaceUmaList.Count; i++)
        {
            var pasts = denma.RaceUmaList[i].PastRaces ?? [];
            var jsonPasts = horses[i]!["過去走"]!.AsArray();
            for (var j = 0; j < jsonPasts.Count && j < pasts.Count; j++)
            {
                var p = pasts[j];
                var race = p.Race;
                // The going is taken from the dirt or turf field according to the track. With no
                // race, baba is the type's default value, and the next line writes null whenever
                // HasValue is false.
                var baba = race == null ? default : race.Track.IsDirt ? race.DirtBaba : race.ShibaBaba;
                var jp = jsonPasts[j]!.AsObject();
                jp["馬場"] = baba.HasValue ? baba.ToS() : null;
                // An empty condition text and a missing race both become null rather than "".
                jp["条件"] = race?.Joken.ToS() is { Length: > 0 } j2 ? j2 : null;
                jp["タイム差"] = p.TimeDiff.ToF;
            }
        }

        return output.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// SHAP の因数分解。指定モデル（空なら既定のモデル）の偏差値の降順に出走馬を並べ、
    /// 各馬を上げている材料・下げている材料を返す。
    /// </summary>
    public string BuildBreakdownJson(RaceCode raceCode, string model, int topFactors, int topFeatures)
    {
        var denma = _denma.Build(raceCode);
        _prediction.Predict(denma);

        var models = _breakdown.GetModels();
        // When nothing matches, FirstOrDefault yields the default element, whose Name is null. The
        // check below uses that to reject an unknown model, and its message lists every available
        // model name.
        var chosen = string.IsNullOrEmpty(model)
            ? models.FirstOrDefault(m => m.IsDefault)
            : models.FirstOrDefault(m => m.Name == model);
        if (chosen.Name == null)
            throw new ArgumentException($"モデルがありません: {model}（あるのは {string.Join("・", models.Select(m => m.Name))}）");

        // Only horses with Features take part. From here on, every index i refers to umas, not
        // RaceUmaList, and the same list is passed to BuildRace so that race.Raw[i] and
        // race.Shap[i] line up with umas[i].
        var umas = denma.RaceUmaList.Where(e => e.Features != null).ToList();
        if (umas.Count == 0)
            throw new InvalidOperationException("特徴量のある出走馬がいません（出馬表がまだ無いか、地方・障害のレース）");

        var race = _breakdown.BuildRace(denma, umas, chosen.Name);
        var labels = _breakdown.GetFeatureLabels();

        double R(double v, int digits) => PyMath.Round(v, digits);

        // Falls back to the raw feature name when the label table has no entry or only an empty
        // one.
        string LabelOf(string name) => labels.TryGetValue(name, out var lb) && lb != "" ? lb : name;

        // 馬の並びは偏差値の降順（選んだモデルの順）
        var order = Enumerable.Range(0, umas.Count)
            .OrderByDescending(i => umas[i].Predictions?.GetValueOrDefault(chosen.Name)?.Hensachi ?? double.MinValue).ToList();

        // 上位 1 位と 2 位の偏差値の差
        var hs = order.Select(i => umas[i].Predictions?.GetValueOrDefault(chosen.Name)?.Hensachi)
            .Where(v => v.HasValue).ToList();

        // Takes the first topFactors rows in the order FactorRows returned them. The caller has
        // already split the rows by the sign of RaceDiff, and a RaceDiff of exactly 0 lands in
        // neither list.
        JsonArray FactorsJson(IEnumerable<FactorRow> rows, int i)
        {
            var arr = new JsonArray();
            foreach (var f in rows.Take(topFactors))
                arr.Add(FactorJson(race, i, f, topFeatures, LabelOf));
            return arr;
        }

        var umaArr = new JsonArray();
        // Horses without a prediction for the chosen model sort with double.MinValue, so they come
        // last and are also left out of hs.
        foreach (var i in order)
        {
            var h = umas[i];
            var pred = h.Predictions?.GetValueOrDefault(chosen.Name);
            // FactorRows gets the umas index, not the display position, so the factors stay tied
            // to the right horse after reordering.
            var rows = race.FactorRows(i);
            umaArr.Add(new JsonObject
            {
                ["馬番"] = h.Umaban.HasValue ? h.Umaban.ToI : null,
                ["馬名"] = h.UmaName,
                ["偏差値"] = pred?.Hensachi,
                ["順位"] = pred?.Rank,
                ["予測"] = pred == null ? null : R(pred.DisplayRaw, 4),
                ["レースの中での差"] = R(race.Raw[i] - race.MeanRaw, 4),
                // race_diff が正のものが「この馬を押し上げるもの」、負のものが「押し下げるもの」
                ["上げている材料"] = FactorsJson(rows.Where(f => f.RaceDiff > 0), i),
                ["下げている材料"] = FactorsJson(rows.Where(f => f.RaceDiff < 0), i),
            });
        }

        // hs holds only the present deviations, in descending order, so hs[0] - hs[1] is never
        // negative. With 65.3 and 61.8 it gives 3.5. With fewer than two predicted horses the
        // value is null.
        var output = new JsonObject
        {
            ["レース"] = new JsonObject
            {
                ["レースコード"] = raceCode.Value,
                ["レース"] = raceCode.ToDisplay(),
                ["競走名"] = denma.Race?.RaceName,
                ["条件"] = denma.Race?.Joken.ToS(),
                ["距離"] = denma.Race?.Course,
            },
            ["モデル"] = chosen.DisplayName,
            ["偏差値1位と2位の差"] = hs.Count < 2 ? null : R(hs[0]!.Value - hs[1]!.Value, 2),
            ["読み方"] = "値は SHAP 値（モデルの raw score の単位）の、出走馬の平均からの差。"
                         + "正はこの馬の予測を上げている、負は下げている。"
                         + "「特徴量」はその材料の中でレースの中での差が大きいもので、値はその特徴量の値（無いものは null）。",
            ["出走馬"] = umaArr,
        };
        return output.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// オッズの JSON。単複（単勝・複勝。発表の区分と時刻が付く）→ 馬連 → ワイド。
    /// 発売が無い段は空配列。
    /// </summary>
    public string BuildOddsJson(RaceCode raceCode)
    {
        // Maps missing odds to null instead of a number.
        static double? F(Odds z) => z.HasValue ? z.ToF : null;

        var bundle = _odds.Build(raceCode);
        var output = new JsonObject { ["レースコード"] = raceCode.Value, ["レース"] = raceCode.ToDisplay() };

        var single = bundle.TanpukuWakuren;
        // TrimEnd drops the trailing space when the time text is empty. This key is always
        // present, holding null when there is no data, while the umaren and wide announcement keys
        // are simply left out.
        output["単複の発表"] = single == null ? null : $"{single.DataKubun.ToS()} {single.HappyoTime.ToS()}".TrimEnd();
        var tansho = new JsonArray();
        var fukusho = new JsonArray();
        if (single != null)
        {
            // Only entries with odds are listed. Place entries are filtered on OddsLow alone, so
            // the upper value can still be null through F.
            foreach (var t in single.Tansho.Where(t => t.Odds.HasValue))
                tansho.Add(new JsonObject { ["馬番"] = t.Umaban.ToI, ["オッズ"] = F(t.Odds), ["人気"] = t.Ninki.HasValue ? t.Ninki.ToI : null });
            foreach (var f in single.Fukusho.Where(f => f.OddsLow.HasValue))
                fukusho.Add(new JsonObject { ["馬番"] = f.Umaban.ToI, ["下限"] = F(f.OddsLow), ["上限"] = F(f.OddsHigh) });
        }

        output["単勝"] = tansho;
        output["複勝"] = fukusho;

        var umaren = new JsonArray();
        if (bundle.Umaren != null)
        {
            // The announcement key is added only when umaren data exists, while the "馬連" array
            // below is always written, empty if there is nothing.
            output["馬連の発表"] = $"{bundle.Umaren.DataKubun.ToS()} {bundle.Umaren.HappyoTime.ToS()}".TrimEnd();
            foreach (var k in bundle.Umaren.Umaren.Where(x => x.Odds.HasValue))
                umaren.Add(new JsonObject { ["組"] = $"{k.Kumi.Item(0)}-{k.Kumi.Item(1)}", ["オッズ"] = F(k.Odds) });
        }

        output["馬連"] = umaren;

        var wide = new JsonArray();
        if (bundle.Wide != null)
        {
            output["ワイドの発表"] = $"{bundle.Wide.DataKubun.ToS()} {bundle.Wide.HappyoTime.ToS()}".TrimEnd();
            foreach (var v in bundle.Wide.Wide.Where(w => w.OddsLow.HasValue))
                wide.Add(new JsonObject { ["組"] = $"{v.Kumi.Item(0)}-{v.Kumi.Item(1)}", ["下限"] = F(v.OddsLow), ["上限"] = F(v.OddsHigh) });
        }

        output["ワイド"] = wide;

        return output.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// 結果の JSON。確定していないレースは止める。<c>出走馬</c> は着順の昇順（着順の無い馬は最後）。
    /// レースの情報・時計・コーナー通過順・払戻（無ければ null）と、各馬の成績・指数・
    /// 現行モデル（<see cref="ResultModels"/>）の偏差値と RPR・RI を載せる。
    /// </summary>
    public string BuildResultJson(RaceCode raceCode)
    {
        var denma = _denma.Build(raceCode);
        // A missing race throws ArgumentException. The result check comes before Predict, so an
        // unconfirmed race never reaches prediction.
        var race = denma.Race ?? throw new ArgumentException($"レースがありません: {raceCode.Value}");
        if (!race.DataKubun.HasResult)
            throw new InvalidOperationException($"このレースはまだ確定していません: {raceCode.ToDisplay()}");

        _prediction.Predict(denma);

        // The date is formatted from the first four, the next two and the next two characters,
        // joined with slashes. A code shorter than eight characters throws
        // ArgumentOutOfRangeException.
        var dataDate = race.RaceCode.RaceDate;
        var trackBaba = race.Track.IsDirt ? race.DirtBaba : race.ShibaBaba;

        var output = new JsonObject
        {
            ["レース"] = new JsonObject
            {
                ["レースコード"] = raceCode.Value,
                ["競馬場"] = race.RaceCode.Place.ToS(),
                ["R"] = race.RaceCode.RaceNumber,
                ["レース名"] = (race.Hondai + " " + race.Fukudai).Trim(),
                ["条件"] = race.Joken.ToS(),
                ["トラック"] = race.Track.ToS(),
                ["距離"] = race.Kyori.ToI,
                ["使用コース"] = race.CourseKubun.HasValue ? race.CourseKubun.ToS() : null,
                ["天候"] = race.Tenko.HasValue ? race.Tenko.ToS() : null,
                ["馬場"] = trackBaba.HasValue ? trackBaba.ToS() : null,
                ["日付"] = $"{dataDate[..4]}/{dataDate[4..6]}/{dataDate[6..8]}",
                ["発走"] = race.HassoTime.ToS(),
                ["種別"] = race.Shubetsu.ToS(),
                ["重量"] = race.Juryo.ToS(),
                ["競走記号"] = race.Kigo.KeibaWebName,
                ["出走頭数"] = race.ShussoTosu,
                ["成績の区分"] = race.DataKubun.ToS(),
            },
            ["時計"] = TimeJson(race),
            ["コーナー通過順"] = CornerJson(race),
            ["払戻"] = HaraimodoshiJson(denma.Haraimodoshi),
            ["読み方"] = "コーナー通過順の隊列は先頭から。( ) は集団、= は大差、- は小差、* は先頭集団の先頭。本賞金は万円。"
                         + "各馬のモデルは偏差値と RPR（予測。1着・1-2着・1-3着はレースの合計が 1・2・3）。過去走RI は1走前から。",
        };
        var uma = new JsonArray();
        // Horses with a finishing position of 0 or less sort as int.MaxValue, so they come last.
        // OrderBy is stable, so ties keep their RaceUmaList order.
        foreach (var h in denma.RaceUmaList.OrderBy(e => e.Chakujun.ToI > 0 ? e.Chakujun.ToI : int.MaxValue))
            uma.Add(ResultUmaJson(h));
        output["出走馬"] = uma;

        return output.ToJsonString(JsonOptions);
    }

    /// <summary>前半・後半のハロンタイム（秒）とラップタイム。</summary>
    private static JsonObject TimeJson(Race race)
    {
        double? Sec(Haron h) => h.HasValue ? h.ToSec : null;
        var lap = new JsonArray();
        // Lap entries without a value are skipped, not written as null, so the array can be
        // shorter than the lap list.
        foreach (var h in race.LapTimes.Select(c => new Haron(c)))
            if (h.HasValue) lap.Add(h.ToSec);
        return new JsonObject
        {
            ["前半3F"] = Sec(race.HaronS3),
            ["前半4F"] = Sec(race.HaronS4),
            ["後半3F"] = Sec(race.HaronL3),
            ["後半4F"] = Sec(race.HaronL4),
            ["ラップタイム"] = lap,
        };
    }

    /// <summary>コーナーごとの通過順。</summary>
    private static JsonArray CornerJson(Race race)
    {
        var arr = new JsonArray();
        foreach (var c in race.CornerOrders)
        {
            var item = new JsonObject
            {
                ["コーナー"] = c.Label,
                ["隊列"] = c.Juni,    // 先頭から（集団ごと）
            };
            // The "通過せず" key appears only for corners whose NotPassed text is non-empty.
            if (c.NotPassed != "")
                item["通過せず"] = c.NotPassed;
            arr.Add(item);
        }

        return arr;
    }

    /// <summary>
    /// 払戻。券種ごとに <c>馬番</c>（馬番で表す券種）か <c>組</c>・<c>払戻</c>・<c>人気</c> を並べる。
    /// 返還の馬番・不成立・特払の券種は別のキー。無ければ null。
    /// </summary>
    private static JsonObject? HaraimodoshiJson(HaraimodoshiData? data)
    {
        // Returns null when there is no data, or when the data has neither values nor flags. A
        // refund with flags but no values still yields an object.
        if (data == null || (!data.HasValue && !data.HasFlags))
            return null;

        var output = new JsonObject();
        foreach (var (type, items) in data.Groups())
        {
            var rows = new JsonArray();
            foreach (var h in items)
            {
                // Items whose text is empty are skipped. A ticket type left with no rows gets no
                // key at all.
                var sign = h.ToS(type);
                if (sign == "") continue;
                var row = new JsonObject();
                // Ticket types that refund by horse number turn the item's code into a number.
                // Every other type writes its combination text.
                if (type.ByUmaban) row["馬番"] = new Umaban(h.Code).ToI;
                else row["組"] = sign;
                row["払戻"] = h.Pay;
                row["人気"] = h.Ninki.HasValue ? h.Ninki.ToI : null;
                rows.Add(row);
            }

            if (rows.Count > 0) output[type.Name] = rows;
        }

        if (data.HenkanUmaban.Count > 0)
            output["返還の馬番"] = new JsonArray(data.HenkanUmaban.OrderBy(u => u).Select(u => (JsonNode?)u).ToArray());

        var groups = data.Groups().Select(g => g.type).ToList();
        // IsFuseiritsu and IsTokubarai are checked against every type that Groups returns, so a
        // flag can name a type that had no payout rows above.
        var fusei = groups.Where(data.IsFuseiritsu).Select(t => (JsonNode?)t.Name).ToArray();
        if (fusei.Length > 0) output["不成立"] = new JsonArray(fusei);

        var toku = groups.Where(data.IsTokubarai).Select(t => (JsonNode?)t.Name).ToArray();
        if (toku.Length > 0) output["特払"] = new JsonArray(toku);

        return output;
    }

    /// <summary>結果の馬の行。数値に読めるものは数値にする。</summary>
    private static JsonObject ResultUmaJson(RaceUma h)
    {
        // Turns text into a JSON int or double when TableExport.ValueOf reads it as one. Text it
        // cannot read as a number stays a string, and null stays null.
        JsonNode? Value(string? text)
        {
            switch (TableExport.ValueOf(text))
            {
                case null: return null;
                case int i: return JsonValue.Create(i);
                case double d: return JsonValue.Create(d);
                default: return JsonValue.Create(text);
            }
        }

        var o = new JsonObject { ["着順"] = Value(h.Chakujun.ToS()) };
        o["枠"] = h.Wakuban.HasValue ? h.Wakuban.ToI : null;
        o["馬番"] = h.Umaban.HasValue ? h.Umaban.ToI : null;
        o["馬名"] = h.UmaName;
        o["馬記号"] = Value(h.UmaKigou.ToShort());
        // With blinkers, a first-time blinker is "初" and any other is "B". Without blinkers the
        // value is null.
        o["ブリンカー"] = h.Blinker.IsBlinker ? (h.IsFirstBlinker ? "初" : "B") : null;
        o["性齢"] = h.SexAge;
        o["斤量"] = Value(h.Kinryo.ToS());
        o["見習"] = Value(MinaraiKigou.Of(h.MinaraiCode));
        o["騎手"] = h.Kishu;
        // An empty jockey code gives a null rank instead of whatever the rank text would hold. The
        // trainer rank below follows the same rule.
        o["騎手ランク"] = h.KishuCode == "" ? null : Value(h.KishuRank.ToS());
        o["調教師"] = h.Chokyoshi;
        o["調教師ランク"] = h.ChokyoshiCode == "" ? null : Value(h.ChokyoshiRank.ToS());
        o["タイム"] = h.Time.HasValue ? h.Time.ToS() : null;
        // The time difference is written only when the horse has a time, so horses without a time
        // get null and not a zero difference.
        o["タイム差"] = h.Time.HasValue ? h.TimeDiff.ToF : null;
        o["着差"] = Value(h.Chakusa.ToS());
        o["単勝オッズ"] = h.Odds.HasValue ? h.Odds.ToF : null;
        o["人気"] = h.Ninki.HasValue ? h.Ninki.ToI : null;
        o["馬体重"] = Value(h.Bataiju.BataijuToS());
        o["馬体重増減"] = h.Bataiju.ZougenToI;
        // A prize of 0 is written as null.
        o["本賞金"] = h.Honshoukin.ToI == 0 ? null : h.Honshoukin.ToI;
        // Positions is read at indexes 0 to 3, one per corner. A position of 0 or less becomes
        // null.
        o["1角通過順位"] = PositionOrNull(h.Corner.Positions[0]);
        o["2角通過順位"] = PositionOrNull(h.Corner.Positions[1]);
        o["3角通過順位"] = PositionOrNull(h.Corner.Positions[2]);
        o["4角通過順位"] = PositionOrNull(h.Corner.Positions[3]);
        o["上がり3F"] = h.Agari.HasValue ? h.Agari.ToSec : null;

        // PCI と、そのペースの短い表記（無しは空文字）
        o["PCI"] = Value(Pci.Text(h.Derived?.Pci));
        // A missing PaceShort is passed as "", which goes through Value like any other text.
        o["PCIのペース"] = Value(h.Derived?.PaceShort ?? "");

        // 指数（この馬の今のレーティング）と PageRank（特徴量 graph_pagerank_score）
        o["レーティング"] = RoundOrNull(h.Features?.Ranked("pre_race_rating")?.Value, 2);
        o["PageRank"] = RoundOrNull(h.Features?.Ranked("graph_pagerank_score")?.Value, 2);

        // Each pair adds two keys. For example, ("rentai", "1-2着") adds "1-2着モデル偏差値", rounded to 2
        // digits, and "1-2着モデルRPR", rounded to 3 digits. Both are null when that model has no
        // prediction.
        foreach (var (name, key) in ResultModels)
        {
            var pred = h.Predictions?.GetValueOrDefault(name);
            o[key + "モデル偏差値"] = pred == null ? null : PyMath.Round(pred.Hensachi, 2);
            o[key + "モデルRPR"] = pred == null ? null : PyMath.Round(pred.DisplayRaw, 3);
        }

        foreach (var kind in RiKinds.All)
            o[RiKinds.Name(kind)] = h.RiOf(kind) is { } v ? PyMath.Round(v.Ri, 0) : null;

        var past = (h.PastRaces ?? new List<RaceUma>()).Take(10).ToList();      // 新しい順
        // pastMax is null when none of the first ten past runs has an RI. The flag is true only
        // when the current RI is strictly higher: 105 against 103 is true, while a tie or no past
        // RI is false.
        var pastMax = past.Where(p => p.Ri != null).Max(p => (double?)p.Ri!.Ri);
        o["RI過去10走最高更新"] = h.Ri != null && pastMax.HasValue && h.Ri.Ri > pastMax.Value;
        var riArr = new JsonArray();
        foreach (var p in past)
            riArr.Add(p.Ri is { } r ? (JsonNode?)PyMath.Round(r.Ri, 0) : null);
        o["過去走RI"] = riArr;

        return o;
    }

    /// <summary>通過順位。0 以下は null。</summary>
    private static int? PositionOrNull(int pos) => pos > 0 ? pos : null;

    /// <summary>丸めた値。無ければ null。</summary>
    private static double? RoundOrNull(double? v, int digits) => v.HasValue ? PyMath.Round(v.Value, digits) : null;

    /// <summary>1 頭の SHAP の材料 1 つ。</summary>
    private static JsonObject FactorJson(RaceShap race, int uma, FactorRow factor, int topFeatures, Func<string, string> labelOf)
    {
        // Factors is indexed like the feature columns. This keeps the columns belonging to the
        // factor and ranks them by how far this horse's SHAP value lies from the race mean. For
        // example, 0.12 against a mean of 0.02 (a gap of 0.10) ranks above -0.05 against 0.01 (a
        // gap of 0.06). The first topFeatures columns are then written with their input values,
        // and NaN becomes null.
        var features = new JsonArray();
        var names = race.Model.FeatureNames;
        var shap = race.Shap[uma];
        var ifs = Enumerable.Range(0, race.Factors.Count)
            .Where(f => race.Factors[f].FactorKey == factor.Key)
            .OrderByDescending(f => Math.Abs(shap[f] - race.MeanShap[f]));
        foreach (var takenF in ifs.Take(topFeatures))
        {
            var value = race.Inputs[uma][takenF];
            features.Add(new JsonObject
            {
                ["名前"] = labelOf(names[takenF]),
                ["値"] = double.IsNaN(value) ? null : PyMath.Round(value, 4),
            });
        }

        return new JsonObject
        {
            ["材料"] = factor.Label,
            ["グループ"] = factor.GroupLabel,
            ["レースの中での差"] = PyMath.Round(factor.RaceDiff, 4),
            ["特徴量"] = features,
        };
    }
}
