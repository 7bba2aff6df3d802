/*
 * Keeps per-key baselines for four race-level metrics and turns measured race values into
 * differences from those baselines. Measure computes a RaceLevel from finishing order and
 * per-horse RI. Fit groups many such levels by the condition key from KeyOf and the age key from
 * AgeKeyOf to build the Kijuns dictionary. KijunOf, Apply and MemberLevelOf then look baselines
 * up, preferring the age key and falling back to the condition key. The table round-trips through
 * JSON via Save and Load, and Rows lists the age-keyed baselines for display.
 */
using System.Text.Json;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Ri;

/// <summary>
/// 馬力(RI)で測った **レースレベル** の基準テーブル。
/// キーは **馬場(芝/ダ) + 条件**、およびそれに **年齢区分** を付けたもの。
///
/// 基準は 4 メトリック:
/// **勝ち馬** / **3 着内平均** / **出走前の上位馬力平均** / **結果上位平均**。
/// </summary>
public sealed class RaceLevelTable
{
    /// <summary>出走前馬力の平均に使う上位頭数。</summary>
    public const int MemberCount = 5;

    /// <summary>結果上位平均に使う頭数。</summary>
    public const int BestCount = 3;

    /// <summary>年齢別の基準を条件全体の基準へ縮めるときの尺 (<c>n / (n + 尺)</c>)。</summary>
    public const int ShrinkRaces = 30;

    /// <summary>条件の表示名。</summary>
    public static readonly IReadOnlyList<(string Key, string Name)> JoukenNames = new (string, string)[]
    {
        ("701", "新馬"),
        ("703", "未勝利"),
        ("005", "1勝クラス"),
        ("010", "2勝クラス"),
        ("016", "3勝クラス"),
        ("999", "オープン"),
        ("c", "G3"),
        ("b", "G2"),
        ("a", "G1"),
    };

    /// <summary>年齢区分。</summary>
    public static readonly IReadOnlyList<string> Ages = new[] { "2歳", "3歳", "3歳上", "4歳上" };

    /// <summary>
    /// Get reads a metric from a RaceLevel, and GetK and Set read and write the same metric on a
    /// Kijun. Fit loops over these so all four metrics share one code path, and the med arrays it
    /// builds are indexed in this same order.
    /// </summary>
    private static readonly (Func<RaceLevel, double?> Get, Func<Kijun, double?> GetK, Action<Kijun, double?> Set)[] Values =
    {
        (l => l.WinnerRi, k => k.WinnerRi, (k, v) => k.WinnerRi = v),
        (l => l.Top3Ri, k => k.Top3Ri, (k, v) => k.Top3Ri = v),
        (l => l.MemberAbility, k => k.MemberAbility, (k, v) => k.MemberAbility = v),
        (l => l.ResultRi, k => k.ResultRi, (k, v) => k.ResultRi = v),
    };

    /// <summary>
    /// Shared options so Save writes indented JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>表示用の行。馬場 × 条件 × 年齢の順に、基準があるものだけ。</summary>
    public List<Row> Rows()
    {
        var rows = new List<Row>();
        // Only age-keyed entries are listed, in track, JoukenNames and Ages order, e.g. key
        // "芝703/3歳"; condition-only keys and codes absent from JoukenNames are skipped.
        foreach (var p in new[] { "芝", "ダ" })
        {
            foreach (var (anal, label) in JoukenNames)
            {
                foreach (var age in Ages)
                {
                    if (Kijuns.TryGetValue(p + anal + "/" + age, out var k))
                        rows.Add(new Row(p, label, age, k));
                }
            }
        }
        return rows;
    }

    /// <summary>集計開始年度</summary>
    public int FromYear { get; set; }

    /// <summary>集計終了年度</summary>
    public int ToYear { get; set; }

    /// <summary>
    /// 年齢区分付きのキー (<c>馬場 + 条件 + "/" + 年齢</c>)。対象外のレースは null。
    /// </summary>
    public static string AgeKeyOf(Race race)
    {
        // A race without a condition key also gets no age key, so KijunOf finds nothing for it.
        var btk = KeyOf(race);
        if (btk == null) return null;
        var shu = race.Shubetsu;
        // Checks run in order, so a race flagged both Is2sai and Is3sai becomes 2歳; Shubetsu codes
        // "13" or "23" give 3歳上, and every other code falls through to 4歳上.
        var age = shu.Is2sai ? "2歳"
            : shu.Is3sai ? "3歳"
            : shu.Code is "13" or "23" ? "3歳上"
            : "4歳上";
        return btk + "/" + age;
    }

    /// <summary>
    /// レースの基準。年齢別が無ければ条件全体の基準、それも無ければ null。
    /// </summary>
    public Kijun KijunOf(Race race)
    {
        var ageKey = AgeKeyOf(race);
        // The age-specific baseline wins; the condition-wide one is only a fallback.
        if (ageKey != null && Kijuns.TryGetValue(ageKey, out var byAge)) return byAge;
        var key = KeyOf(race);
        return key != null && Kijuns.TryGetValue(key, out var k) ? k : null;
    }

    /// <summary>
    /// 条件コードをクラス帯にまとめる。年齢別の差はこの帯ごとに集める。
    /// </summary>
    private static string TierOf(string jouken)
    {
        // Groups condition codes so Fit can pool age differences across related classes; "010" and
        // "016" share one tier, and every other code, including "999", "c", "b" and "a", lands in
        // the last one.
        switch (jouken)
        {
            case "701": return "新馬";
            case "703": return "未勝利";
            case "005": return "1勝";
            case "010":
            case "016": return "2勝3勝";
            default: return "オープン以上";
        }
    }

    /// <summary>
    /// 条件全体のキー (<c>馬場 + 条件</c>)。JRA の芝・ダート以外、または条件キーが無ければ null。
    /// </summary>
    public static string KeyOf(Race race)
    {
        // A null race is treated like an excluded race rather than throwing.
        if (race == null || !race.IsJraShibaDirt) return null;
        var anal = race.Joken.AnalyticsKey;
        // Keys look like "芝703"; TrackOf and the Substring(1) calls in Fit rely on the first
        // character being the track.
        if (anal != null) return (race.Track.IsShiba ? "芝" : "ダ") + anal;
        return null;
    }

    /// <summary>確定着順と各馬の馬力からレースレベルを測る。勝ち馬がいなければ null。</summary>
    /// <param name="umas">出走馬。</param>
    /// <param name="ris">馬コードごとの馬力。</param>
    public static RaceLevel Measure(Race race, IEnumerable<RaceUma> umas, IReadOnlyDictionary<string, RaceUmaRi> ris)
    {
        // Only horses with a finishing order and an RI entry count toward the winner and top-3
        // metrics.
        var rows = umas.Where(h => h.Chakujun.OrderOrNull.HasValue && ris.ContainsKey(h.UmaCode)).ToList();
        // Max handles dead heats: with two winners, the higher RI is kept.
        var winners = rows.Where(h => h.Chakujun.IsWin).Select(h => ris[h.UmaCode].Ri).ToList();
        if (winners.Count == 0) return null;
        // Top3Ri needs at least three such horses; if a dead heat lets more than three in, all of
        // them are averaged.
        var top3 = rows.Where(h => h.Chakujun.ToI <= 3).Select(h => ris[h.UmaCode].Ri).ToList();
        // ResultRi takes the three highest RI values across every entry in ris, regardless of
        // finishing order or the umas list.
        var all = ris.Values.Select(r => r.Ri).OrderByDescending(v => v).Take(3).ToList();
        return new RaceLevel
        {
            RaceCode = race.RaceCode,
            WinnerRi = winners.Max(),
            Top3Ri = top3.Count >= 3 ? top3.Average() : null,
            ResultRi = all.Count >= 3 ? PyMath.Mean(all) : null,
            MemberAbility = MemberAbilityOf(ris.Values.Select<RaceUmaRi, RiState?>(r => r.Before))
        };
    }

    /// <summary>
    /// 出走前の馬力 (<see cref="RiState.KnownAbility"/>) の上位 <see cref="MemberCount"/> 頭の平均。
    /// 値のある馬がそれより少なければ null。
    /// </summary>
    public static double? MemberAbilityOf(IEnumerable<RiState?> preRace)
    {
        // Example: known values 80, 75, 70, 65, 60, 55 give the mean of the top five, 70; with
        // only four known values the result is null.
        var v = preRace.Select(s => RiState.KnownAbility(s)).Where(x => x.HasValue).Select(x => x.Value)
            .OrderByDescending(x => x).Take(MemberCount).ToList();
        return v.Count < MemberCount ? null : PyMath.Mean(v);
    }

    /// <summary>
    /// 出走前の上位馬力平均を、そのレースの基準との差で返す。
    /// </summary>
    public double? MemberLevelOf(Race race, double? memberAbility)
    {
        var k = KijunOf(race);
        // Same difference that Apply computes for MemberLevel, but for a value not stored in a
        // RaceLevel.
        return memberAbility.HasValue && k != null && k.MemberAbility.HasValue ? memberAbility - k.MemberAbility : null;
    }

    /// <summary>
    /// 基準との差で <c>*Level</c> を埋める。基準が無ければ何もしない。
    /// </summary>
    public void Apply(RaceLevel level, Race race)
    {
        var k = KijunOf(race);
        // Returning early leaves any existing *Level values untouched; otherwise each is
        // recomputed and set to null when either side is missing.
        if (k == null) return;
        level.WinnerLevel = level.WinnerRi.HasValue && k.WinnerRi.HasValue ? level.WinnerRi - k.WinnerRi : null;
        level.Top3Level = level.Top3Ri.HasValue && k.Top3Ri.HasValue ? level.Top3Ri - k.Top3Ri : null;
        level.MemberLevel = level.MemberAbility.HasValue && k.MemberAbility.HasValue
            ? level.MemberAbility - k.MemberAbility : null;
        level.ResultLevel = level.ResultRi.HasValue && k.ResultRi.HasValue ? level.ResultRi - k.ResultRi : null;
    }

    /// <summary>
    /// 測ったレースレベルから基準を作る。<br/>
    /// 条件全体の基準は各値の中央値。年齢別の基準は、馬場/クラス帯/年齢ごとの
    /// 条件基準との差の中央値を条件基準に足した値を、そのキーのレース数で重み付けして中央値と混ぜる。
    /// </summary>
    public static RaceLevelTable Fit(IEnumerable<(string Key, string AgeKey, RaceLevel Level)> levels)
    {
        // Entries lacking either key are dropped so every row counts toward both a condition
        // baseline and an age group.
        var rows = levels.Where(x => x.Key != null && x.AgeKey != null).ToList();
        // まず条件全体(年齢なし)の基準。
        var table = new RaceLevelTable();
        foreach (var g in rows.GroupBy(x => x.Key).OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            // RaceCount counts every race in the group, even where some metric is null, and each
            // metric is its median over all ages.
            var k = new Kijun { RaceCount = g.Count() };
            foreach (var (get, _, set) in Values) set(k, Median(g.Select(x => get(x.Level))));
            table.Kijuns[g.Key] = k;
        }
        // 馬場/クラス帯/年齢ごとの、条件基準との差の中央値。
        var yearMedians = new Dictionary<string, double?[]>();
        // The group key is track/tier/age, e.g. "ダ/2勝3勝/3歳上". Each race contributes its value
        // minus its own condition baseline, skipped when either is null, and the median of those
        // deltas is kept per metric.
        foreach (var g in rows.GroupBy(x => $"{TrackOf(x.Key)}/{TierOf(x.Key.Substring(1))}/{AgeOf(x.AgeKey)}"))
            yearMedians[g.Key] = Values.Select(v => Median(
                g.Select(x => { var cj = v.Get(x.Level); var cvalue = v.GetK(table.Kijuns[x.Key]); return cj != null && cvalue != null ? cj - cvalue.Value : (double?)null; }))).ToArray();
        var byAge = rows.GroupBy(x => x.AgeKey).ToDictionary(g => g.Key, g => g.ToList());
        // ToList snapshots the keys because the loop adds age keys to Kijuns, and adding while
        // enumerating the dictionary would throw.
        foreach (var k in table.Kijuns.Keys.ToList())
            foreach (var age in Ages)
            {
                // An age baseline is made whenever the track/tier/age group has data, even if this
                // exact condition had no races of that age.
                if (!yearMedians.TryGetValue($"{TrackOf(k)}/{TierOf(k.Substring(1))}/{age}", out var med)) continue;
                // With no races for the exact age key, cls is empty, RaceCount is 0 and each
                // metric takes the prior.
                var cls = byAge.GetValueOrDefault(k + "/" + age) ?? new List<(string, string, RaceLevel)>();
                var kk = table.Kijuns[k];
                var item = new Kijun { RaceCount = cls.Count };
                for (int idx = 0; idx < Values.Length; idx++)
                {
                    var (get, getK, set) = Values[idx];
                    // The prior is the condition baseline shifted by the group median delta; it is
                    // null if either part is null.
                    var prior = getK(kk) + med[idx];
                    var m = Median(cls.Select(x => get(x.Level)));
                    // Blend example: y = 10, m = 2.0, prior = 4.0 gives (2.0*10 + 4.0*30) / 40 =
                    // 3.5, so the prior outweighs the observed median while y is below
                    // ShrinkRaces.
                    var y = cls.Count(x => get(x.Level).HasValue);
                    set(item, m == null ? prior : prior == null ? m
                        : (m.Value * y + prior.Value * ShrinkRaces) / (y + ShrinkRaces));
                }
                table.Kijuns[k + "/" + age] = item;
            }
        return table;
    }

    private static double? Median(IEnumerable<double?> values)
    {
        // Nulls are ignored; 1, 3, 5 gives 3, and 1, 3, 5, 7 gives (3 + 5) / 2 = 4; no values
        // gives null.
        var v = values.Where(x => x.HasValue).Select(x => x.Value).OrderBy(x => x).ToList();
        return v.Count == 0 ? null : v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2;
    }

    /// <summary>JSON で保存する。</summary>
    public void Save(string path)
    {
        // Creates the parent folder first so writing into a new directory does not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Public properties are written, so FromYear, ToYear, Kijuns and CreatedAt are saved; Rows
        // is a method and is not.
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }

    /// <summary>JSON から読む。ファイルが無ければ null。</summary>
    public static RaceLevelTable Load(string path)
        => File.Exists(path) ? JsonSerializer.Deserialize<RaceLevelTable>(File.ReadAllText(path)) : null;

    /// <summary>キーごとの基準。</summary>
    public Dictionary<string, Kijun> Kijuns { get; set; } = new();

    /// <summary>作成日時</summary>
    public string CreatedAt { get; set; } = "";

    /// <summary>キー先頭の馬場 (芝/ダ)。</summary>
    internal static string TrackOf(string key) => key[0].ToString();

    /// <summary>年齢区分付きキーの年齢部分。</summary>
    internal static string AgeOf(string ageKey) => ageKey[(ageKey.IndexOf('/') + 1)..];

    /// <summary>1 キー分の基準値。</summary>
    public sealed class Kijun
    {
        /// <summary>勝ち馬の馬力の基準</summary>
        public double? WinnerRi { get; set; }

        /// <summary>3 着内平均の基準</summary>
        public double? Top3Ri { get; set; }

        /// <summary>出走前の上位馬力平均の基準</summary>
        public double? MemberAbility { get; set; }

        /// <summary>結果上位平均の基準</summary>
        public double? ResultRi { get; set; }

        /// <summary>基準に使ったレース数</summary>
        public int RaceCount { get; set; }
    }

    /// <summary>
    /// 表示用の 1 行。
    /// </summary>
    /// <param name="Track">馬場 (芝/ダ)</param>
    /// <param name="Jouken">条件の表示名</param>
    /// <param name="Age">年齢区分</param>
    /// <param name="Kijun">基準値</param>
    public sealed record Row(string Track, string Jouken, string Age, RaceLevelTable.Kijun Kijun);
}
