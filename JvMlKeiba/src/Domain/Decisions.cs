/*
 * Holds workflow status display helpers and the rules deciding whether a race gets a prediction.
 * YosouEligibilityRule is a mutable settings object with defaults. Describe renders it as text,
 * and RejectReason applies it to a race, a runner count and a past-run total. RejectReason returns
 * the first failing check's message, or null when the race qualifies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// <summary>
/// ワークフロー状態の表示（記号・背景色）と、作業が必要かの判定。
/// </summary>
public static class WorkStatusView
{
    public static string Mark(this WorkStatus s) => s switch
    {
        WorkStatus.Done => "済",
        WorkStatus.Missing => "未",
        WorkStatus.Stale => "古",
        _ => "－"
    };

    public static Color BackColor(this WorkStatus s) => s switch
    {
        WorkStatus.Missing => Warning.BackColor,
        WorkStatus.Stale => Rank.Back3,
        _ => Color.Empty
    };

    /// <summary>
    /// Covers the same two statuses that BackColor highlights.
    /// </summary>
    public static bool IsNeeded(this WorkStatus s) => s is WorkStatus.Missing or WorkStatus.Stale;
}

/// <summary>除外ルールの選択肢（コードと名称）。</summary>
public sealed record YosouEligibilityChoice(string Code, string Name);

public sealed class YosouEligibilityRule
{
    /// <summary>
    /// An excluded joken code missing from this list is still rejected, labelled with the raw code,
    /// but Describe omits it.
    /// </summary>
    public static readonly IReadOnlyList<YosouEligibilityChoice> JokenChoices =
    [
        new("701", "新馬"), new("702", "未出走"), new("703", "未勝利"),
        new("005", "1勝クラス"), new("010", "2勝クラス"), new("016", "3勝クラス"), new("999", "オープン"),
    ];

    /// <summary>
    /// An excluded shubetsu code missing from this list is never rejected, since RejectReason
    /// returns only when a choice matches.
    /// </summary>
    public static readonly IReadOnlyList<YosouEligibilityChoice> ShubetsuChoices =
    [
        new("1", "2歳限定"), new("2", "3歳限定"), new("3", "3歳以上"), new("4", "4歳以上"),
    ];

    public string[] ExcludedJokenCodes { get; set; } = ["701", "702", "703", "999"];
    public string[] ExcludedShubetsu { get; set; } = ["1", "2"];
    public bool ExcludeShougai { get; set; } = true;
    public bool ExcludeChokusen { get; set; } = true;
    public bool ExcludeShiba { get; set; } = true;
    public bool ExcludeDirt { get; set; }
    public int MinTosu { get; set; } = 8;
    public bool ExcludeFewPastRaces { get; set; } = true;
    public bool ExcludeHandicap { get; set; } = true;
    public bool ExcludeWakate { get; set; } = true;
    public bool ExcludeHinbaOnly { get; set; }

    public string Describe()
    {
        var parts = new List<string>();
        // Names follow choice-list order, not the order of the excluded arrays.
        parts.AddRange(JokenChoices.Where(x => ExcludedJokenCodes.Contains(x.Code)).Select(x => x.Name));
        parts.AddRange(ShubetsuChoices.Where(x => ExcludedShubetsu.Contains(x.Code)).Select(x => x.Name));
        if (ExcludeShougai) parts.Add("障害");
        if (ExcludeChokusen) parts.Add("直線");
        if (ExcludeShiba) parts.Add("芝");
        if (ExcludeDirt) parts.Add("ダート");
        // A MinTosu of zero or below adds no entry.
        if (MinTosu > 0) parts.Add($"{MinTosu}頭未満");
        if (ExcludeFewPastRaces) parts.Add("過去走の少ないレース");
        if (ExcludeHandicap) parts.Add("ハンデ戦");
        if (ExcludeWakate) parts.Add("若手騎手競走");
        if (ExcludeHinbaOnly) parts.Add("牝馬限定");
        return parts.Count > 0 ? string.Join("・", parts) : "（なし）";
    }
}

/// <summary>
/// レースを予想の対象とするか否かの判定。
/// </summary>
public static class YosouEligibility
{
    /// <summary>対象外レースに付ける印。</summary>
    public const string RejectedMark = "除外";

    /// <summary>1頭あたり数える過去走の上限（直近3走）。</summary>
    public const int PastRaceLimit = 3;

    /// <summary>
    /// Counts qualifying runs across the whole sequence, then caps the count; for example, five
    /// qualifying runs give 3. Entries with a race defer to PreviousRace.CountsAsRan, and the
    /// others need a result and no scratch. A null sequence gives 0.
    /// </summary>
    public static int PastRaceCountOf(IEnumerable<RaceUma>? pastNewestFirst) =>
        Math.Min(PastRaceLimit, (pastNewestFirst ?? []).Count(p => p.Race != null
            ? PreviousRace.CountsAsRan(p, p.Race)
            : p.HasResult && !p.IsScratched));

    /// <summary>
    /// Needs two past runs per runner: with 10 runners a total of 19 is too few and 20 is enough.
    /// </summary>
    public static bool HasFewPastRaces(int tosu, int pastRaceTotal) => pastRaceTotal < tosu * 2;

    /// <summary>
    /// 除外理由。null なら対象。
    /// </summary>
    public static string? RejectReason(YosouEligibilityRule rule, Race race, int tosu, int pastRaceTotal)
    {
        // Checks run in a fixed order and the first hit wins.
        var joken = race.Joken.JokenCode;
        if (rule.ExcludedJokenCodes.Contains(joken))
            return (YosouEligibilityRule.JokenChoices.FirstOrDefault(c => c.Code == joken)?.Name ?? joken) + "は対象外";
        // Only a two-character code is used, compared by its second character, so "12" gives "2".
        var shu = race.Shubetsu.Code.Length == 2 ? race.Shubetsu.Code[1..] : "";
        if (rule.ExcludedShubetsu.Contains(shu))
        {
            var c = YosouEligibilityRule.ShubetsuChoices.FirstOrDefault(x => x.Code == shu);
            if (c != null) return c.Name + "は対象外";
        }

        // A race that is neither turf nor dirt is what ExcludeShougai rejects.
        var dartRace = race.Track.IsShiba || race.Track.IsDirt;
        if (rule.ExcludeShougai && !dartRace) return "障害は対象外";
        if (rule.ExcludeChokusen && race.Track.IsChokusen) return "直線は対象外";
        if (rule.ExcludeShiba && race.Track.IsShiba) return "芝は対象外";
        if (rule.ExcludeDirt && race.Track.IsDirt) return "ダートは対象外";
        // Non-JRA races are rejected regardless of the rule, because no setting controls this
        // check.
        if (!race.RaceCode.Place.IsJra) return "地方競馬";
        if (tosu < rule.MinTosu) return $"出走頭数不足({tosu}頭)";
        if (rule.ExcludeFewPastRaces && HasFewPastRaces(tosu, pastRaceTotal)) return "過去レース数不十分";
        if (rule.ExcludeHandicap && race.Juryo.IsHandicap) return "ハンデ戦は対象外";
        if (rule.ExcludeWakate && race.Kigo.IsWakate) return "若手騎手競走は対象外";
        if (rule.ExcludeHinbaOnly && race.Kigo.IsHinba) return "牝馬限定は対象外";
        return null;
    }
}
