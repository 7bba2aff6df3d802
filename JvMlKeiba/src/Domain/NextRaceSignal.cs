/*
 * Defines fixed previous-race patterns that flag a horse for its next race as either a target or a
 * caution. Each pattern has a predicate over the previous result and stored return figures to show
 * beside it. Evaluate tests one input against every signal in All and returns those that match, in
 * list order. The constructor is private, so the signals are only the static instances defined
 * here.
 */
using System.Globalization;
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.Domain;

public sealed class NextRaceSignalInput
{
    /// <summary>
    /// A place of 0 means not finished. It counts as a loss but not as a finish.
    /// </summary>
    public int Chakujun;

    public double? TimeDiff;

    public int? Corner4InnerOrder;

    public int? Corner4AbreastCount;

    public bool Disadvantage;

    public double? MemberLevel;

    public double? ResultLevel;

    public double? WinnerLevel;

    public double? RiOverAbility;

    /// <summary>
    /// 0 is included so that a horse that did not finish counts as a loss.
    /// </summary>
    public bool Lost => Chakujun is >= 4 or 0;

    public bool Finished => Chakujun > 0;

    public bool InTop3 => Chakujun is >= 1 and <= 3;

    /// <summary>
    /// Requires a real finish within 1.0 of the winner, and a null TimeDiff never qualifies.
    /// </summary>
    public bool CloseLoss => Lost && Finished && TimeDiff is { } diff && diff <= 1.0;
}

/// <summary>
/// 前走の成績から、次走の狙い目・注意を示すシグナル。
/// 次走の単勝回収率と、似た立場の馬の単勝回収率を添えて出す。
/// </summary>
public sealed class NextRaceSignal
{
    private readonly Func<NextRaceSignalInput, bool> _matches;
    private readonly Func<NextRaceSignalInput, string>? _detail;

    private NextRaceSignal(
        NextRaceSignalKind kind,
        string name,
        int? count,
        double tanRoi,
        double baselineTanRoi,
        Func<NextRaceSignalInput, bool> matches,
        Func<NextRaceSignalInput, string>? detail = null)
    {
        Kind = kind;
        Name = name;
        Count = count;
        TanRoi = tanRoi;
        BaselineTanRoi = baselineTanRoi;
        _matches = matches;
        _detail = detail;
    }

    public NextRaceSignalKind Kind { get; }

    public string Name { get; }

    /// <summary>
    /// The sample size shown with the rates. When it is null, RoiText leaves it out.
    /// </summary>
    public int? Count { get; }

    public double TanRoi { get; }

    public double BaselineTanRoi { get; }

    public bool Matches(NextRaceSignalInput input) => _matches(input);

    /// <summary>
    /// Signals built without a detail function give an empty string.
    /// </summary>
    public string Detail(NextRaceSignalInput input) => _detail?.Invoke(input) ?? "";

    public string RoiText
    {
        get
        {
            // For example, Count 21106 gives ・21,106頭, appended after 次走 82.0%（似た立場 75.1%）.
            string count = Count is { } n ? n.ToString("・#,0頭", CultureInfo.InvariantCulture) : "";
            return string.Create(CultureInfo.InvariantCulture, $"次走 {TanRoi:0.0}%（似た立場 {BaselineTanRoi:0.0}%）") + count;
        }
    }

    /// <summary>
    /// Missing values print as empty text rather than a number.
    /// </summary>
    private static string Signed(double? v) => v is { } x ? PyMath.FormatSigned(x, 1) : "";

    /// <summary>
    /// Matches only the outermost of at least three horses abreast at the fourth corner, meaning
    /// the inner order equals the abreast count.
    /// </summary>
    public static readonly NextRaceSignal Corner4Outside = new(
        NextRaceSignalKind.Target,
        "4角で大外を回って1.0秒以内の負け",
        21106,
        82.0,
        75.1,
        i => i.CloseLoss && i.Corner4AbreastCount is >= 3 && i.Corner4InnerOrder == i.Corner4AbreastCount,
        i => $"4角 {i.Corner4AbreastCount}頭の横並びの外");

    /// <summary>
    /// Both levels must be present and at least 5, so a null level fails the test.
    /// </summary>
    public static readonly NextRaceSignal StrongFastTop3 = new(
        NextRaceSignalKind.Target,
        "強く速いレースで好走（ELV・RLV とも +5 以上）",
        null,
        88.6,
        73.3,
        i => i.InTop3 && i.MemberLevel is >= 5 && i.ResultLevel is >= 5,
        i => "ELV " + Signed(i.MemberLevel) + "・RLV " + Signed(i.ResultLevel));

    /// <summary>
    /// Only 2nd or 3rd place matches, and a win does not count.
    /// </summary>
    public static readonly NextRaceSignal FastSecondThird = new(
        NextRaceSignalKind.Target,
        "速いレースで2〜3着（RLV +10 以上）",
        null,
        97.9,
        73.7,
        i => i.Chakujun is 2 or 3 && i.ResultLevel is >= 10,
        i => "RLV " + Signed(i.ResultLevel));

    /// <summary>
    /// This signal has no detail function, so Detail returns an empty string.
    /// </summary>
    public static readonly NextRaceSignal DisadvantageLoss = new(
        NextRaceSignalKind.Target,
        "道中の不利で負け（複勝向き）",
        10631,
        89.1,
        71.8,
        i => i.Disadvantage && i.Lost);

    /// <summary>
    /// Place 6 or worse, which excludes 0 (not finished), unlike Lost.
    /// </summary>
    public static readonly NextRaceSignal RiOverAbilityLoss = new(
        NextRaceSignalKind.Caution,
        "自分の力より速く走って6着以下（RI が力より +10 以上）",
        6956,
        65.7,
        74.9,
        i => i.Chakujun >= 6 && i.RiOverAbility is >= 10,
        i => "RI が力より " + Signed(i.RiOverAbility));

    /// <summary>
    /// The result level must lie strictly between -5 and 5.
    /// </summary>
    public static readonly NextRaceSignal WeakMemberLoss = new(
        NextRaceSignalKind.Caution,
        "弱い相手に負け（ELV −5 以下・RLV ±5）",
        null,
        53.0,
        73.0,
        i => i.Lost && i.MemberLevel is <= -5 && i.ResultLevel is > -5 and < 5,
        i => "ELV " + Signed(i.MemberLevel) + "・RLV " + Signed(i.ResultLevel));

    public static readonly NextRaceSignal LowLevelTop3 = new(
        NextRaceSignalKind.Caution,
        "低レベル戦で好走（勝ち馬のレベル −10 以下）",
        5131,
        62.5,
        73.5,
        i => i.InTop3 && i.WinnerLevel is <= -10,
        i => "勝ち馬のレベル " + Signed(i.WinnerLevel));

    /// <summary>
    /// Evaluate keeps this order, so targets come out before cautions.
    /// </summary>
    public static readonly IReadOnlyList<NextRaceSignal> All =
    [
        Corner4Outside,
        StrongFastTop3,
        FastSecondThird,
        DisadvantageLoss,
        RiOverAbilityLoss,
        WeakMemberLoss,
        LowLevelTop3,
    ];

    /// <summary>
    /// Builds a new list on each call, and an input matching nothing gives an empty list.
    /// </summary>
    public static List<NextRaceSignal> Evaluate(NextRaceSignalInput input) =>
        [.. All.Where(s => s.Matches(input))];
}
