/*
 * Holds the catalog of items that yosou logic rules can reference, and turns item keys into
 * labels, descriptions, choices and values. The key's prefix (m:, f:, p<n>:, flop:, race:, res:)
 * decides which branch of DescriptionOf or ValueOf handles it. Build creates the list once, on the
 * first read of All. Find then builds its own dictionary from that list. KeysOf walks every rule's
 * condition tree to collect the keys that need computing, and ValueOf reads one such key from a
 * horse row as a nullable double.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Features;
using JvMlKeiba.Domain.Ml;

namespace JvMlKeiba.Domain.Yosou;

/// <summary>
/// yosou のロジックルールで選べる項目（単純項目）の一覧。
/// 各項目を「どこから取る」・「数値か ◯× か」・「どう読むか」・「どんな選択肢を出すか」の組として持つ。
/// 画面はこの一覧から項目を選ばせ、選ばれた項目の中身はここから定義し直さない。
///
/// 項目キーの規約:
/// <list type="bullet">
///   <item><description><c>m:&lt;モデル名&gt;:hensachi|raw|rank</c> … 予測（種類ごとに直近のバージョンの予測）。<br/>
///   モデル名は <c>tansho</c> <c>rentai</c> <c>fukusho</c> <c>fukusho_ranking</c> <c>nige</c> <c>senko</c>。
///   予測が無い馬では設定しない（◯×）か、比較が ✕ に倒す（数値）</description></item>
///   <item><description><c>odds</c> <c>ninki</c> <c>barei</c> <c>umaban</c> <c>wakuban</c> <c>kinryo</c> … 馬の項目</description></item>
///   <item><description><c>p&lt;n&gt;:chakujun|time_diff|kyakushitsu|elv|rlv</c> … n走前（第6位まで）の項目</description></item>
///   <item><description><c>f:&lt;特徴量名&gt;</c> … <see cref="FeatureDefinitions"/> に出てくる値</description></item>
///   <item><description><c>flop:low_ri_rank</c> <c>flop:stronger_members</c> <c>flop:long_layoff</c> <c>flop:track_change</c> <c>flop:jogai_ake</c>
///   <c>flop:low_model_rank</c> <c>flop:count</c> … 危険な人気馬の条件
///   （<c>flop:count</c> は6つのうち一致した数＝0〜6。人気に関係なく全頭に設定する）</description></item>
///   <item><description><c>race:track|kyori|jouken|place|tosu</c> … 今回の条件（<c>jouken</c> はクラスの記号（<c>A</c>〜<c>Z</c>・<c>E</c>・<c>-</c> …））</description></item>
///   <item><description><c>res:gap12|alive|has_jiku|jiku_score|jiku_odds|jiku_ninki</c> … 出走表の1行（評価の結果）。
///   「点を算出したあと、切った馬を除外した」値。順位・人気・軸の点やオッズを見るとき、列は単勝人気順で並ぶ（点順ではない）ため、
///   点から並べ直して読む（<see cref="JvMlKeiba.Domain.Yosou.YosouRanking"/>）。
///   行に点が付いていないとき（評価していない・呼んだ人がこの列を渡していないとき）は、算出したあとの墓場の点の並びを使う（除外は挟まらない）。
///   どちらも無いときは比較が ✕ に倒れる</description></item>
/// </list>
/// </summary>
public static class YosouLogicItems
{
    /// <summary>
    /// The model codes here become the middle segment of m: keys, and this order fixes the order of
    /// the m: items in All. DescriptionOf looks up the display name here, so a code missing from
    /// this list gets no description.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Label)> Models = new[]
    {
        ("tansho", "1着モデル"),
        ("rentai", "1-2着モデル"),
        ("fukusho", "1-3着モデル"),
        ("fukusho_ranking", "ランキング"),
        ("nige", "逃げモデル"),
        ("senko", "先行モデル"),
    };

    /// <summary>ルール（登録されているもの・設定中のもの）が参照している項目のキー集合（和集合）。<br/>
    /// 計算する項目を絞るときの入力になる。<br/>
    /// race / res の項目はここでは列挙せず、それ以外はその中身に含まれるキー（f: と m: と p: と flop: など）をそのまま出す。</summary>
    public static HashSet<string> KeysOf(IEnumerable<YosouLogic> logics)
    {
        // odds と ninki は「今回の馬の値」をルールに書かなくても使うため、読み込む項目に含める。
        var keys = new HashSet<string>(StringComparer.Ordinal) { "odds", "ninki", PastCountKey };
        // BaseKey is added as is, with no prefix check; only the keys found through Bag have race:
        // and res: filtered out.
        foreach (var logic in logics)
        {
            keys.Add(logic.BaseKey);
            // When may be null; Bag returns at once in that case, so a rule without conditions
            // adds nothing.
            foreach (var r in logic.Rules) Bag(r.When, keys);
        }
        return keys;
    }

    /// <summary>
    /// This key is shared by Build, DescriptionOf and ValueOf. ValueOf answers it with the number
    /// of flop factors present rather than with a 1/0 flag.
    /// </summary>
    public const string FlopCountKey = "flop:count";

    /// <summary>
    /// The result of KeysOf always contains this key, but it is not in All, so Find returns null
    /// for it and LabelOf falls back to the key itself.
    /// </summary>
    public const string PastCountKey = "sys:past3";

    /// <summary>
    /// Recurses into nested groups to any depth. Duplicate items are absorbed by the HashSet, so a
    /// key used by several rules appears once.
    /// </summary>
    private static void Bag(ConditionGroup? g, HashSet<string> keys)
    {
        if (g == null) return;
        foreach (var c in g.Conditions)
        {
            if (c.Item.StartsWith("race:", StringComparison.Ordinal)
                || c.Item.StartsWith("res:", StringComparison.Ordinal)) continue;
            keys.Add(c.Item);
        }
        foreach (var sub in g.Groups) Bag(sub, keys);
    }

    /// <summary>
    /// Build crosses these five fields with runs 1 to 6, which gives 30 p items.
    /// </summary>
    private static readonly (string code, string label)[] PastFields =
    {
        ("chakujun", "着順"),
        ("time_diff", "タイム差"),
        ("kyakushitsu", "脚質"),
        ("elv", "ELV（出走馬のレベル）"),
        ("rlv", "RLV（結果のレベル）"),
    };

    /// <summary>
    /// There are six entries, matching the 0〜6 range of flop:count. ValueOf uses this table to map
    /// a flop: key back to its FlopFactor; flop:count has no entry and is handled separately.
    /// </summary>
    public static readonly IReadOnlyList<(FlopFactor factor, string key)> FlopKeys =
        new (FlopFactor, string)[]
        {
            (FlopFactor.LowRiRank, "flop:low_ri_rank"),
            (FlopFactor.StrongerMembers, "flop:stronger_members"),
            (FlopFactor.LongLayoff, "flop:long_layoff"),
            (FlopFactor.TrackChange, "flop:track_change"),
            (FlopFactor.JogaiAke, "flop:jogai_ake"),
            (FlopFactor.LowModelRank, "flop:low_model_rank"),
        };

    /// <summary>
    /// Filled by Build on the first access to All and reused after that.
    /// </summary>
    private static IReadOnlyList<LogicItem>? _all;

    /// <summary>
    /// Derived from All on the first call to Find.
    /// </summary>
    private static Dictionary<string, LogicItem>? _byKey;

    /// <summary>項目の一覧（画面の並び順そのまま）。</summary>
    public static IReadOnlyList<LogicItem> All => _all ??= Build();

    public static LogicItem? Find(string key)
    {
        // ToDictionary throws on a duplicate key, so every key produced by Build must be unique.
        if (_byKey == null) _byKey = All.ToDictionary(i => i.Key, StringComparer.Ordinal);
        // A null key becomes the empty string, which is never a key in the list, so the result is
        // null instead of an exception.
        return _byKey.GetValueOrDefault(key ?? "");
    }

    /// <summary>項目の名前。一覧に無い項目（読み込んだ登録ファイルが参照する将来版の項目など）はキーで返す。</summary>
    public static string LabelOf(string key) =>
        Find(key)?.Label ?? key;

    /// <summary>項目の選択肢</summary>
    public static ValueChoices? ChoicesOf(string key) => Find(key)?.Choices;

    /// <summary>
    /// 項目がどんな値かの説明。モデルの予測・flop:・race:・res: と n走前の項目の「どんな値か」欄に出す。<br/>
    /// 特徴量（f:）は <see cref="FeatureDescriptions"/> の説明をそのまま出す。<br/>
    /// 見当たらなければ空。
    /// </summary>
    public static string DescriptionOf(string key)
    {
        if (string.IsNullOrEmpty(key)) return "";
        // The feature name is the text after "f:". For example, "f:abc" looks up "abc", and an
        // unknown name gives "".
        if (key.StartsWith("f:", StringComparison.Ordinal)) return FeatureDescriptions.Current.GetValueOrDefault(key[2..], "");
        if (key.StartsWith("m:", StringComparison.Ordinal))
        {
            var p = key.Split(':');
            // For an unknown model code, FirstOrDefault returns the default tuple, whose null
            // Label fails the pattern. That key then drops through to the final switch and gets
            // "".
            if (p.Length == 3 && Models.FirstOrDefault(x => x.Key == p[1]).Label is { } name)
                return p[2] switch
                {
                    "hensachi" => name + "の予測の、そのレースの出走馬の中での偏差値（平均50・標準偏差10）。大きいほど上。",
                    "rank" => name + "の予測の、そのレースの出走馬の中での順位（1がいちばん上）。",
                    "raw" => p[1] switch
                    {
                        "tansho" => "1着モデルが算出した、1着になる確率（0〜1）。",
                        "rentai" => "1-2着モデルが算出した、2着以内に入る確率（0〜1）。",
                        "fukusho" => "1-3着モデルが算出した、3着以内に入る確率（0〜1）。",
                        "fukusho_ranking" => "ランキングモデルが算出した点。大きいほど上で、確率ではない（レースの中で比べる値）。",
                        "nige" => "逃げモデルが算出した、逃げる（3角・4角とも1番手）確率（0〜1）。",
                        "senko" => "先行モデルが算出した、先行する（3角・4角とも5番手以内）確率（0〜1）。",
                        _ => "",
                    },
                    _ => "",
                };
        }
        // Only a single digit is read as the run number, and the key must be longer than "p1:"
        // itself. For example, "p3:rlv" produces the "3走前" text followed by the rlv sentence.
        if (key.Length > 3 && key[0] == 'p' && char.IsAsciiDigit(key[1]) && key[2] == ':')
        {
            var where = $"{key[1]}走前（出馬投票したレースの新しい順。取消・除外も対象）";
            return key[3..] switch
            {
                "chakujun" => where + "の確定着順。取消・除外・競走中止などで着順が無ければ空。",
                "time_diff" => where + "の1着馬とのタイム差（秒）。1着馬は2着馬との差でマイナスになる。",
                "kyakushitsu" => where + "の脚質（逃げ・先行・差し・追い込み・まくり・自在）。",
                "elv" => where + "のレースの出走馬のレベル（ELV）。出走馬のレース前の RI 力の上位5頭の平均と、芝ダ×条件×年齢の基準との差。大きいほど相手が強い。地方のレースは空。",
                "rlv" => where + "のレースの結果のレベル（RLV）。RI の高い3頭の平均と、芝ダ×条件×年齢の基準との差。大きいほど速いレース。地方のレースは空。",
                _ => "",
            };
        }
        // The flop thresholds are written into the text through interpolation, so "{5d:0}" renders
        // as 5 and "{-5d:0}" as -5.
        return key switch
        {
            "odds" => "単勝オッズ。無ければ空。",
            "ninki" => "単勝人気（1が1番人気）。無ければ空。",
            "barei" => "今回のレースの時点の馬齢（歳）。",
            "umaban" => "今回の馬番。",
            "wakuban" => "今回の枠番（1〜8）。",
            "kinryo" => "今回の斤量（kg）。",
            "flop:low_ri_rank" => "出走馬の中で RI のレース前の力が4位以下なら1、それ以外は0。人気に関係なく全頭に設定する。",
            "flop:stronger_members" => $"今回の出走馬の力が、前走の出走馬の力より {5d:0} 以上強ければ1（相手の変化 {-5d:0} 以下）。それ以外は0。",
            "flop:long_layoff" => $"実際に走った直近のレース（地方・障害も含む）から {180} 日以上空いていれば1、それ以外は0。",
            "flop:track_change" => "中央の芝・ダートの前走と、今回の芝・ダートが替わるなら1、それ以外は0。",
            "flop:jogai_ake" => "実際に走った直近のレースから今回までに、締切で除外されていれば1（初出走ならそれより前に）。それ以外は0。",
            "flop:low_model_rank" => "1-3着モデルのレースの中の順位が4位以下なら1、それ以外は0。モデルの予測が無いときは設定しない。",
            FlopCountKey => "危険な人気馬の6つの条件のうち、一致した数（0〜6）。人気に関係なく全頭で集計する。",
            "race:track" => "今回のトラック（芝・ダート・障害）。",
            "race:kyori" => "今回のレースの距離（m）。",
            "race:jouken" => "今回のレースの条件（クラス）。「1勝クラス以下」は新馬・未出走・未勝利・1勝クラスを選択する。",
            "race:place" => "今回のレースの競馬場（中央の10場）。",
            "race:tosu" => "出走頭数（取消は対象外）。",
            "res:gap12" => "点を算出したあと、切った馬を除外した1位と2位の点の差。残りが2頭に満たなければ空。",
            "res:alive" => "切ったあとの残り頭数。",
            "res:has_jiku" => "軸がいれば「はい」、いなければ「いいえ」（残りの馬がすべて「軸にしない」に当たったとき「いいえ」）。",
            "res:jiku_score" => "軸の点（ベースライン＋ルールの点）。",
            "res:jiku_odds" => "軸の単勝オッズ。",
            "res:jiku_ninki" => "軸の単勝人気。",
            _ => "",
        };
    }

    /// <summary>
    /// The list is built in screen order: 18 model items, 6 horse items, 30 past-run items, 6 flop
    /// flags, flop:count, the features, 5 race items, then 6 result items.
    /// </summary>
    private static IReadOnlyList<LogicItem> Build()
    {
        var list = new List<LogicItem>();
        foreach (var (code, name) in Models)
        {
            // Each model gets three keys, and ValueOf's m: switch reads them back from the third
            // segment.
            list.Add(new($"m:{code}:hensachi", $"{name}の偏差値", LogicItemKind.Uma));
            list.Add(new($"m:{code}:raw", $"{name}の予測", LogicItemKind.Uma));
            list.Add(new($"m:{code}:rank", $"{name}の順位", LogicItemKind.Uma));
        }
        list.Add(new("odds", "単勝オッズ", LogicItemKind.Uma));
        list.Add(new("ninki", "人気", LogicItemKind.Uma));
        list.Add(new("barei", "馬齢", LogicItemKind.Uma));
        list.Add(new("umaban", "馬番", LogicItemKind.Uma));
        list.Add(new("wakuban", "枠番", LogicItemKind.Uma));
        list.Add(new("kinryo", "斤量", LogicItemKind.Uma));
        // The run number is the outer loop, so all five fields of p1 come before any field of p2.
        for (var n = 1; n <= 6; n++)
        {
            foreach (var (field, label) in PastFields)
                list.Add(new(
                    $"p{n}:{field}", $"{n}走前の{label}", LogicItemKind.Uma,
                    field == "kyakushitsu" ? Kyakushitsu.CategoryChoices : null));
        }
        foreach (var (factor, key) in FlopKeys)
            list.Add(new(key, $"危険な人気馬の条件: {FlopRisk.NameOf(factor)}", LogicItemKind.Uma, ValueChoices.Flag));
        list.Add(new(FlopCountKey, "危険な人気馬の条件に一致した数（0〜6）", LogicItemKind.Uma));
        // Only the first definition of each feature name is kept, so a repeated name cannot make
        // ToDictionary in Find throw.
        foreach (var d in FeatureDefinitions.Current.GroupBy(d => d.Name).Select(g => g.First()))
            list.Add(new($"f:{d.Name}", d.Label, LogicItemKind.Uma, FeatureChoices.Current.GetValueOrDefault(d.Name)));
        // Race items are tagged LogicItemKind.Race, and RaceValueOf supplies their values; ValueOf
        // returns null for them.
        list.Add(new("race:track", "トラック", LogicItemKind.Race, Track.TypeChoices));
        list.Add(new("race:kyori", "距離", LogicItemKind.Race));
        list.Add(new("race:jouken", "条件（クラス）", LogicItemKind.Race, Joken.CodeChoices));
        list.Add(new("race:place", "競馬場", LogicItemKind.Race, Place.Choices));
        list.Add(new("race:tosu", "出走頭数", LogicItemKind.Race));
        // Result items are tagged LogicItemKind.Result. Neither ValueOf nor RaceValueOf returns a
        // value for res: keys.
        list.Add(new("res:gap12", "1位と2位の点の差", LogicItemKind.Result));
        list.Add(new("res:alive", "切ったあとの残り頭数", LogicItemKind.Result));
        list.Add(new("res:has_jiku", "軸がいる", LogicItemKind.Result, ValueChoices.Flag));
        list.Add(new("res:jiku_score", "軸の点", LogicItemKind.Result));
        list.Add(new("res:jiku_odds", "軸の単勝オッズ", LogicItemKind.Result));
        list.Add(new("res:jiku_ninki", "軸の人気", LogicItemKind.Result));
        return list;
    }

    /// <summary>項目の値（馬行から）。
    /// <c>f:</c> は特徴量（数値）、<c>m:</c> は馬行の予測、無い値は null。
    /// 「馬が予測を持っているか」は予測の有無（<see cref="RaceUma.Predictions"/>）で見る。
    /// flop: は危険な人気馬の条件（◯×）、odds / ninki / barei / umaban / wakuban / kinryo は馬行の項目。</summary>
    public static double? ValueOf(string key, RaceUma? h)
    {
        // An empty key or a missing horse row gives null for every key.
        if (string.IsNullOrEmpty(key) || h == null) return null;
        if (key.StartsWith("f:", StringComparison.Ordinal))
        {
            var f = h.Features;
            if (f is null) return null;
            // 元の特徴量（数値）を返す。無ければ順位付きの値に落とす。
            var raw = f.Get(key[2..]);
            // The raw feature value wins; only when it is null does the code return the ranked
            // value's Value.
            return raw is not null ? raw : f.Ranked(key[2..]).Value;
        }
        if (key.StartsWith("flop:", StringComparison.Ordinal))
        {
            var factors = h.FlopFactors;
            // When the row has no FlopFactors, every flop: key, flop:count included, gives null
            // rather than 0.
            if (factors is null) return null;
            if (key == FlopCountKey) return factors.Count;
            var it = FlopKeys.FirstOrDefault(x => x.key == key);
            // An unknown flop: key finds only the default tuple, whose key is null, so the result
            // is null instead of 0.
            return it.key == null ? null : (factors.Contains(it.factor) ? 1 : 0);
        }
        if (key.StartsWith("m:", StringComparison.Ordinal))
        {
            var p = key.Split(':');
            if (p.Length != 3) return null;
            // Null comes back when there is no prediction map, no entry for this model code, or a
            // null entry. This is how a horse without a prediction ends up with no value.
            if (h.Predictions is null || !h.Predictions.TryGetValue(p[1], out var pred) || pred is null) return null;
            return p[2] switch
            {
                "hensachi" => pred.Hensachi,
                "raw" => pred.Raw,
                "rank" => pred.Rank,
                _ => null,
            };
        }
        // The run number is one ASCII digit, so "p0:" to "p9:" reach this branch. For a key such
        // as "p1:", the field key[3..] is empty and the switch returns null.
        if (key.Length > 2 && key[0] == 'p' && char.IsAsciiDigit(key[1]) && key[2] == ':')
        {
            var n = key[1] - '0';
            var past = h.PastRaces;
            // n must lie between 1 and the number of past races held. For example, "p4:chakujun"
            // with three past races gives null, and "p2:elv" reads past[1].
            if (past is null || n < 1 || n > past.Count) return null;
            var p = past[n - 1];
            return key[3..] switch
            {
                "chakujun" => p.Chakujun.OrderOrNull is { } c ? c : null,
                "time_diff" => p.TimeDiff.ToF,
                "kyakushitsu" => p.Kyakushitsu is { } k ? k.CategoryId : null,
                "elv" => p.Race?.Level?.MemberLevel,
                "rlv" => p.Race?.Level?.ResultLevel,
                _ => null,
            };
        }
        // Each horse field is checked with HasValue first, so a missing odds, popularity, age,
        // number or weight gives null rather than a default number.
        return key switch
        {
            "odds" => h.Odds.HasValue ? h.Odds.ToF : null,
            "ninki" => h.Ninki.HasValue ? h.Ninki.ToI : null,
            "barei" => h.Barei.HasValue ? h.Barei.ToI : null,
            "umaban" => h.Umaban.HasValue ? h.Umaban.ToI : null,
            "wakuban" => h.Wakuban.HasValue ? h.Wakuban.ToI : null,
            "kinryo" => h.Kinryo.HasValue ? h.Kinryo.ToF : null,
            _ => null,
        };
    }

    /// <summary>race: の値（レースの条件と出走頭数）</summary>
    public static double? RaceValueOf(string key, Race? race, int tosu) => key switch
    {
        "race:track" => race == null ? null : race.Track.TypeCode,
        "race:kyori" => race != null && race.Kyori.HasValue ? race.Kyori.ToI : null,
        "race:jouken" => race != null && int.TryParse(race.Joken.JokenCode, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var j) ? j : null,
        "race:place" => race != null && int.TryParse(race.RaceCode.Place.Code, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : null,
        "race:tosu" => tosu,
        _ => null,
    };
}
