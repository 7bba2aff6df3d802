/*
 * Defines a fixed list of attention and danger patterns, each made of a display name, validation
 * figures and a predicate over EntryWatchInput. Evaluate runs every predicate in All against one
 * horse and returns those that match, in list order. Some patterns test the previous finish
 * together with the opponents getting stronger, and others require a given previous-race signal,
 * sometimes with an extra condition.
 */
namespace JvMlKeiba.Domain;

/// <summary>
/// 出走馬の注意・警戒シグナル。前走の着順・相手関係の変化・前走シグナルから判定し、
/// 検証時の頭数と単勝・複勝の回収率（比較対象の回収率つき）を持つ。
/// </summary>
public sealed class EntryWatchSignal
{
    /// <summary>
    /// The rule for this pattern; it is fixed when All is built and never changes.
    /// </summary>
    private readonly Func<EntryWatchInput, bool> _matches;

    private EntryWatchSignal(EntryWatchKind kind, string name, int count,
        double tanRoi, double baselineTanRoi, double fukuRoi, double baselineFukuRoi,
        Func<EntryWatchInput, bool> matches, NextRaceSignal? prevSignal = null) =>
        (Kind, Name, Count, TanRoi, BaselineTanRoi, FukuRoi, BaselineFukuRoi, _matches, PrevSignal) =
        (kind, name, count, tanRoi, baselineTanRoi, fukuRoi, baselineFukuRoi, matches, prevSignal);

    public EntryWatchKind Kind { get; }
    public string Name { get; }
    public int Count { get; }
    public double TanRoi { get; }
    public double BaselineTanRoi { get; }
    public double FukuRoi { get; }
    public double BaselineFukuRoi { get; }

    /// <summary>
    /// この条件の元になった前走シグナル。前走シグナルに依らない条件は null。
    /// </summary>
    public NextRaceSignal? PrevSignal { get; }

    /// <summary>
    /// Only delegates to the stored predicate, so a pattern matches only what its lambda tests.
    /// </summary>
    public bool Matches(EntryWatchInput input) => _matches(input);

    /// <summary>「単勝63.9%（相手 73.7%）・複勝84.2%（相手 79.3%）・428頭」表示用テキスト。</summary>
    public string RoiText => string.Create(System.Globalization.CultureInfo.InvariantCulture,
        $"単勝 {TanRoi:0.0}%（相手 {BaselineTanRoi:0.0}%）・複勝 {FukuRoi:0.0}%（相手 {BaselineFukuRoi:0.0}%）・{Count:#,0}頭");

    /// <summary>
    /// True only for a change in (-10, -5], so -7 matches while -10 and -4 do not; a null change
    /// compares false and never matches.
    /// </summary>
    private static bool Stronger(EntryWatchInput i) => i.AbilityChange > -10 && i.AbilityChange <= -5;

    /// <summary>前走シグナルが付いていて追加条件を満たすパターンを作る。</summary>
    private static EntryWatchSignal FromPrev(EntryWatchKind kind, NextRaceSignal prev,
        int count, double tan, double bt, double fuku, double bf,
        Func<EntryWatchInput, bool>? extra = null) =>
        new(kind, "前走 " + prev.Name, count, tan, bt, fuku, bf,
            i => i.PrevSignals.Contains(prev) && (extra?.Invoke(i) ?? true), prev);

    /// <summary>
    /// Order here is the order of Evaluate's result; the numbers passed are the shown count and the
    /// single-win and place returns with their comparison returns, and RoiText formats them.
    /// </summary>
    public static readonly IReadOnlyList<EntryWatchSignal> All = new List<EntryWatchSignal>
    {
        // 前走着順 × 今回は相手が強くなる。
        new(EntryWatchKind.Danger, "前走2〜3着で、今回は相手が強くなる", 347, 51.1, 75.7, 85.3, 80.6,
            i => i.PrevChakujun is 2 or 3 && Stronger(i)),
        new(EntryWatchKind.Danger, "前走4〜5着で、今回は相手が強くなる", 290, 51.1, 75.5, 69.1, 72.6,
            i => i.PrevChakujun is 4 or 5 && Stronger(i)),
        new(EntryWatchKind.Danger, "前走6〜9着で、今回は相手が強くなる", 569, 38.4, 67.9, 53.6, 73.3,
            i => i.PrevChakujun is >= 6 and <= 9 && Stronger(i)),
        // 以下は前走シグナルから作る条件
        FromPrev(EntryWatchKind.Danger, NextRaceSignal.WeakMemberLoss, 220, 47.6, 73.0, 52.7, 71.0),
        // 今回人気薄の場合に限る。
        FromPrev(EntryWatchKind.Danger, NextRaceSignal.RiOverAbilityLoss, 334, 30.0, 69.1, 46.6, 72.4,
            i => !Ninki.IsPopular(i.Ninki)),
        FromPrev(EntryWatchKind.Attention, NextRaceSignal.Corner4Outside, 1075, 89.7, 72.5, 83.5, 71.7),
        FromPrev(EntryWatchKind.Attention, NextRaceSignal.StrongFastTop3, 268, 89.6, 75.8, 83.3, 80.0),
        FromPrev(EntryWatchKind.Attention, NextRaceSignal.DisadvantageLoss, 733, 128.4, 74.4, 92.6, 69.5),
    };

    /// <summary>入力値に合致するシグナルを返す。</summary>
    public static List<EntryWatchSignal> Evaluate(EntryWatchInput input) =>
        All.Where(s => s.Matches(input)).ToList();
}
