/*
 * Stores the fitted coefficients and variances of the RI, FI and LI model and saves or loads them
 * as indented JSON. ToScale and FromScale are inverses: with base 50 and factor 10, a Y of 1.5
 * maps to 65. Adjustment adds the age-season effect (0 when the index is out of range), the mare
 * term, and the slope times the weight minus 55 kg, so 57 kg adds twice the slope. Fixed adds the
 * course effect and returns null for an unknown course, and Load returns null when the file does
 * not exist. RiRun carries one run's inputs, and AgeSeasonOf builds its age-season index.
 */
using System.Text.Json;

namespace JvMlKeiba.Domain.Ri;

/// <summary>
/// RI・FI・LI の表。1走の値 Y（秒を負にしたもの。大きいほど速い）を
/// コース・年齢季節・牝馬・斤量の固定効果と、レース効果と、馬の能力とに分けるための係数と分散。
/// 能力は <see cref="ToScale"/> で表示の尺度（点）に直して持つ。
/// </summary>
public sealed class RiTable
{
    /// <summary>年齢季節の区分の数（2〜6歳以上 × 季節 4）。</summary>
    public const int AgeSeasonCount = 20;

    /// <summary>斤量の基準（kg）。</summary>
    public const double KinryoBase = 55.0;

    /// <summary>
    /// One shared options instance is used for every save.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>コースキーごとの効果。</summary>
    public Dictionary<string, double> Course { get; set; } = new(StringComparer.Ordinal);

    /// <summary>年齢季節ごとの効果（<see cref="RiRun.AgeSeasonOf"/> の添字）。</summary>
    public double[] AgeSeason { get; set; } = new double[AgeSeasonCount];

    /// <summary>牝馬の差。</summary>
    public double Hinba { get; set; }

    /// <summary>斤量 1kg あたりの傾き（<see cref="KinryoBase"/> からの差に掛ける）。</summary>
    public double KinryoSlope { get; set; }

    /// <summary>1走の誤差の標準偏差。</summary>
    public double SigmaE { get; set; }

    /// <summary>レース効果の標準偏差。</summary>
    public double SigmaR { get; set; }

    /// <summary>馬の能力の標準偏差（初出走の事前分布）。</summary>
    public double SigmaA { get; set; }

    /// <summary>能力の 1 年あたりの揺らぎ（標準偏差）。</summary>
    public double DriftPerYear { get; set; }

    /// <summary>Y の 1 単位あたりの点。</summary>
    public double ScaleFactor { get; set; } = 1.0;

    /// <summary>Y の 0（平均的な馬）に当たる点。</summary>
    public double ScaleBase { get; set; }

    /// <summary>表を作るのに使った走りの数。</summary>
    public int RunCount { get; set; }

    /// <summary>作成日時。種ファイルとの照合に使う。</summary>
    public string CreatedAt { get; set; } = "";

    /// <summary>Y の尺度から表示の尺度へ。</summary>
    public double ToScale(double y) => ScaleBase + ScaleFactor * y;

    /// <summary>表示の尺度から Y の尺度へ。</summary>
    public double FromScale(double value) => (value - ScaleBase) / ScaleFactor;

    /// <summary>コースを除く固定効果（年齢季節・牝馬・斤量）。</summary>
    public double Adjustment(in RiRun run)
        => (run.AgeSeason >= 0 && run.AgeSeason < AgeSeason.Length ? AgeSeason[run.AgeSeason] : 0.0)
           + (run.Hinba ? Hinba : 0.0) + KinryoSlope * (run.Kinryo - KinryoBase);

    /// <summary>1走の固定効果。表に無いコースなら null。</summary>
    public double? Fixed(in RiRun run)
        => run.CourseKey != null && Course.TryGetValue(run.CourseKey, out var c) ? c + Adjustment(in run) : null;

    /// <summary>JSON で保存する。</summary>
    public void Save(string path)
    {
        // The full path always has a directory part, even for a bare file name, so the folder is
        // created before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Overwrites any file already at the path.
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }

    /// <summary>JSON から読む。ファイルが無ければ null。</summary>
    public static RiTable Load(string path)
        => File.Exists(path) ? JsonSerializer.Deserialize<RiTable>(File.ReadAllText(path))! : null!;
}

/// <summary>1走の入力。コースキー・年齢季節・牝馬・斤量と、その指標の値 Y（秒を負にしたもの）。</summary>
public readonly record struct RiRun(string UmaCode, string CourseKey, int AgeSeason, bool Hinba, double Kinryo, double Y)
{
    /// <summary>年齢（2〜6 以上）と月から年齢季節の添字（0〜19）。</summary>
    public static int AgeSeasonOf(int barei, string raceDate)
    {
        // Age is clamped to 2 to 6 and then shifted to 0 to 4, so an 8-year-old counts as 4.
        var age = Math.Min(Math.Max(barei, 2), 6) - 2;
        // The month comes from characters 4 and 5 of yyyyMMdd. A shorter string counts as January,
        // and non-digits make int.Parse throw.
        var month = raceDate.Length >= 6 ? int.Parse(raceDate.Substring(4, 2), System.Globalization.CultureInfo.InvariantCulture) : 1;
        // Three-month seasons: January to March is 0, and so on. A 3-year-old in May gives 1 × 4 +
        // 4 / 3 = 5. The largest index is 19.
        return age * 4 + (Math.Min(Math.Max(month, 1), 12) - 1) / 3;
    }
}
