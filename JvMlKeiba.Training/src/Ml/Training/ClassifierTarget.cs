/*
 * Defines the fixed set of classifier targets. Each pairs a yes/no label test with a population
 * test over rows of a TrainingTable. Callers look a target up by name with Of, keep the rows that
 * pass InPopulation, and turn Label into 1 or 0 for those rows. LabelColumns names the columns
 * these tests and the callers' track filter read, so callers load them together with the features.
 * None of the five targets defined here passes a population test, so each of them accepts every
 * row.
 */
using JvMlKeiba.Training.Data;

namespace JvMlKeiba.Training;

/// <summary>
/// 分類のモデルで何を対象にして何の正解にするか（モデルごとに違う）。
/// </summary>
public sealed class ClassifierTarget
{
    public string Name { get; }
    public string Description { get; }
    /// <summary>1段目のモデルかどうか。</summary>
    public bool IsStage1 { get; }
    /// <summary>
    /// Both delegates take the table and a row index, so a target reads the columns it needs by
    /// name.
    /// </summary>
    private readonly Func<TrainingTable, int, bool> _label;
    private readonly Func<TrainingTable, int, bool> _population;

    private ClassifierTarget(string name, string description, bool isStage1,
        Func<TrainingTable, int, bool> label, Func<TrainingTable, int, bool>? population = null)
    {
        Name = name;
        Description = description;
        IsStage1 = isStage1;
        _label = label;
        // With no population test, every row is in the population.
        _population = population ?? ((_, _) => true);
    }

    public bool InPopulation(TrainingTable table, int row) => _population(table, row);
    public bool Label(TrainingTable table, int row) => _label(table, row);

    /// <summary>着順。学習用データでは current_chakujun の列に入っている。</summary>
    private static double Chaku(TrainingTable t, int r) => t[r, "current_chakujun"];

    /// <summary>
    /// ランキングの正解の段階。1着を3、2着を2、3着を1、他を0にする。
    /// </summary>
    public static float RankingLabel(TrainingTable t, int r)
        => Chaku(t, r) switch { 1 => 3, 2 => 2, 3 => 1, _ => 0 };

    /// <summary>
    /// 対象と正解を決めるのに読む列の名前。
    /// </summary>
    public static readonly string[] LabelColumns =
        ["current_track", "current_chakujun", "current_corner3", "current_corner4", "current_ninki"];

    /// <summary>逃げ: 3角1位かつ4角1位。</summary>
    public static readonly ClassifierTarget Nige = new(
        "nige", "逃げ（3角1位かつ4角1位）", true,
        (t, r) => t[r, "current_corner3"] == 1 && t[r, "current_corner4"] == 1);

    /// <summary>先行: 3角5位以内かつ4角5位以内。</summary>
    public static readonly ClassifierTarget Senko = new(
        "senko", "先行（3角5位以内かつ4角5位以内）", true,
        (t, r) => t[r, "current_corner3"] <= 5 && t[r, "current_corner4"] <= 5);

    /// <summary>複勝: 1〜3着。</summary>
    public static readonly ClassifierTarget Fukusho = new(
        "fukusho", "複勝（1〜3着）", false, (t, r) => Chaku(t, r) is 1 or 2 or 3);

    /// <summary>単勝: 1着。</summary>
    public static readonly ClassifierTarget Tansho = new(
        "tansho", "単勝（1着）", false, (t, r) => Chaku(t, r) == 1);

    /// <summary>連対: 1・2着。</summary>
    public static readonly ClassifierTarget Rentai = new(
        "rentai", "連対（1・2着）", false, (t, r) => Chaku(t, r) is 1 or 2);

    /// <summary>
    /// Of searches this list, so a target that is not added here cannot be found by name.
    /// </summary>
    public static readonly IReadOnlyList<ClassifierTarget> All = [Nige, Senko, Fukusho, Tansho, Rentai];

    /// <summary>
    /// The name must match exactly, including case. An unknown name throws ArgumentException, which
    /// Main turns into exit code 1.
    /// </summary>
    public static ClassifierTarget Of(string name)
        => All.FirstOrDefault(t => t.Name == name)
            ?? throw new ArgumentException("分類のモデルがありません: " + name);
}
