/*
 * Fits and applies a linear model that turns the FI ability values of a race's runners into a pace
 * difference in seconds against a reference median, then sorts that difference into five levels.
 * Fit builds the normal equations from feature rows, solves them with Solve, and sets Cuts from
 * quantiles of its own in-sample predictions. Predict chains FeaturesOf, DiffOf and LevelOf. Save
 * and Load keep the whole table, Beta and Cuts included, as indented JSON, so a loaded table
 * predicts like the fitted one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Speed;

namespace JvMlKeiba.Domain.Ri;

/// <summary>出走馬の FI 由来の能力指標からレースのペースを見積もる重回帰の係数表.
///
/// 入力は6つの特徴 (FeatureNames), 出力は基準との差(秒).
///
/// 使い方:
///   var t = PaceTable.Load(path);                 // なければ Fit で作る
///   var p = t.Predict(fiAbil, rpciKijun);
///   var level = t.LevelOf(p.DiffSeconds);          // 超ハイペース/ハイ/ミドル/スロー/超スロー
///
/// 入力が足りなければ null を返す(頭数 < 5 など).</summary>
public sealed class PaceTable
{
    /// <summary>
    /// The order matters: FeaturesOf emits values in this order and Beta[i + 1] weights feature i,
    /// so the length of this array also sets Beta's length, which is this count plus one.
    /// </summary>
    public static readonly string[] FeatureNames =
    [
        "FI 1位", "FI 上位3頭の平均", "FI +10 以上の頭数", "FI +5 以上の頭数",
        "FI 上位5頭の標準偏差", "FI 全体の平均"
    ];

    /// <summary>列は FeatureNames と同じ順. Beta[0] が切片.</summary>
    public double[] Beta { get; set; } = new double[FeatureNames.Length + 1];

    /// <summary>LevelOf で使う境目 (秒).
    /// Cuts[0] 以下が「超ハイペース」, Cuts[1] 以下が「ハイ」, Cuts[3] 以上が「超スロー」, Cuts[2] 以上が「スロー」, その間が「ミドル」.</summary>
    public double[] Cuts { get; set; } = [-2.0, -1.0, +1.0, +2.0];

    public int FromYear { get; set; }
    public int ToYear { get; set; }
    public int RaceCount { get; set; }
    public string CreatedAt { get; set; } = "";

    public const int MinUmas = 5;

    /// <summary>特徴量. fiAbilities は能力指標の列. 5頭に満たなければ null.</summary>
    public static double[]? FeaturesOf(IEnumerable<double> fiAbilities)
    {
        // Sorting in descending order puts the top FI at index 0, so Take(3) and Take(5) pick the
        // strongest runners; below MinUmas there would be no fifth value for the standard
        // deviation.
        var sorted = fiAbilities.OrderByDescending(v => v).ToList();
        if (sorted.Count < MinUmas) return null;
        var top = sorted.Take(5).ToList();
        return
        [
            sorted[0],                                   // FI 1位
            PyMath.Mean(sorted.Take(3).ToList()),         // FI 上位3頭の平均
            sorted.Count(v => v >= 10),                   // FI +10 以上の頭数
            sorted.Count(v => v >= 5),                    // FI +5 以上の頭数
            PyMath.Pstdev(top),                           // FI 上位5頭の標準偏差
            PyMath.Mean(sorted),                          // FI 全体の平均
        ];
    }

    /// <summary>差 d を Cuts で5つの水準に分ける.</summary>
    public PaceLevel LevelOf(double d)
    {
        // The fast end is checked first, so with the default Cuts -1.5 gives High, 2.0 gives
        // VerySlow, 1.5 gives Slow and 0.3 falls through to Middle; this assumes Cuts is
        // ascending, as Fit's quantiles are.
        if (d <= Cuts[0]) return PaceLevel.VeryHigh;
        if (d <= Cuts[1]) return PaceLevel.High;
        if (d >= Cuts[3]) return PaceLevel.VerySlow;
        if (d >= Cuts[2]) return PaceLevel.Slow;
        return PaceLevel.Middle;
    }

    /// <summary>特徴量に係数を掛けて切片と足した値 (秒).</summary>
    public double DiffOf(double[] x)
    {
        var y = Beta[0];
        // x must hold no more entries than Beta minus the intercept; for example, with Beta[0] =
        // 0.5, Beta[1] = -0.1 and x[0] = 12, the running sum is 0.5 - 1.2 before the other terms
        // are added.
        for (var i = 0; i < x.Length; i++) y += Beta[i + 1] * x[i];
        return y;
    }

    /// <summary>基準の中央値に予測した差を足したタイム, その差, 水準を返す.
    /// kijun が無いか頭数が足りないときは null.</summary>
    public PacePrediction? Predict(IEnumerable<double> fiAbilities, RpciKijun? kijun)
    {
        if (kijun is not { } k) return null;
        var x = FeaturesOf(fiAbilities);
        if (x == null) return null;
        var d = DiffOf(x);
        // The same d gives both the shifted time and the level, so a negative difference always
        // maps to the high-pace levels.
        return new(k.Median + d, d, LevelOf(d));
    }

    /// <summary>正規方程式を解いて係数を求め, 学習データでの予測差の 5/15/85/95% 点を Cuts にする.</summary>
    public static PaceTable Fit(IReadOnlyList<double[]> xs, IReadOnlyList<double> ys)
    {
        var p = FeatureNames.Length + 1;
        var a = new double[p, p];
        var b = new double[p];
        for (var i = 0; i < xs.Count; i++)
        {
            var row = new double[p];
            // Column 0 is the constant 1 that carries the intercept; each xs row must hold at
            // least p - 1 values or Array.Copy throws.
            row[0] = 1; Array.Copy(xs[i], 0, row, 1, p - 1);
            for (var m = 0; m < p; m++)
            {
                // Adds X'X into a and X'y into b in one pass, without ever building the full
                // design matrix.
                b[m] += row[m] * ys[i];
                for (var n = 0; n < p; n++) a[m, n] += row[m] * row[n];
            }
        }
        for (var i = 0; i < p; i++) a[i, i] += 1e-6; // 対角に小さな値を足して解を安定させる
        var t = new PaceTable { Beta = Solve(a, b), RaceCount = xs.Count };

        // Cuts は学習データでの予測差の分位点 (5%点など).
        var pred = xs.Select(t.DiffOf).OrderBy(v => v).ToList();
        // The index is floor(q * count), capped at the last element: with 40 races, Q(0.05) reads
        // pred[2] and Q(0.95) reads pred[38]. An empty xs leaves pred empty, and the index -1
        // throws.
        double Q(double q) => pred[(int)Math.Min(pred.Count - 1, q * pred.Count)];
        t.Cuts = [Q(0.05), Q(0.15), Q(0.85), Q(0.95)];
        return t;
    }

    /// <summary>正規方程式 A x = b を Gauss消去で解く.</summary>
    private static double[] Solve(double[,] a, double[] b)
    {
        // Gauss-Jordan with partial pivoting, done on copies so the caller's arrays are left as
        // they were: for each column i, the row with the largest absolute entry is swapped up
        // together with r, then column i is cleared from every other row.
        var n = b.Length;
        var m = (double[,])a.Clone();
        var r = (double[])b.Clone();
        for (var i = 0; i < n; i++)
        {
            var pivot = i;
            for (var j = i + 1; j < n; j++)
                if (Math.Abs(m[j, i]) > Math.Abs(m[pivot, i])) pivot = j;
            for (var j = 0; j < n; j++) (m[i, j], m[pivot, j]) = (m[pivot, j], m[i, j]);
            (r[i], r[pivot]) = (r[pivot], r[i]);
            for (var j = 0; j < n; j++)
            {
                if (j == i) continue;
                var f = m[j, i] / m[i, i];
                for (var k = 0; k < n; k++) m[j, k] -= f * m[i, k];
                r[j] -= f * r[i];
            }
        }
        // Only the diagonal is left, so each unknown is its right-hand side divided by its pivot.
        for (var i = 0; i < n; i++) r[i] /= m[i, i];
        return r;
    }

    public void Save(string path)
    {
        // Creates any missing parent folders before the file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }

    /// <summary>
    /// Returns null when the file is absent, so the caller can fit a new table instead.
    /// </summary>
    public static PaceTable? Load(string path)
        => File.Exists(path) ? JsonSerializer.Deserialize<PaceTable>(File.ReadAllText(path)) : null;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
