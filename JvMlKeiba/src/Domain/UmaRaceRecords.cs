/*
 * Gathers, for one horse's current race, finish tallies under several matching conditions from its
 * past races, the days since its last run, and a list of note labels. Only Build fills the fields;
 * it returns an empty record when the current race is null. Two tallies come from
 * TrackPerformanceCalculator.Aggregate, and the others are counted directly from past runs that
 * pass CountsInChakudosu. The labels then reuse the same past list. IsIntervalWarning is computed
 * from DaysSinceLastRace on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Derived;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Features;

namespace JvMlKeiba.Domain;

/// <summary>
/// 馬の今走についての過去走集計（条件別の着度数・前走からの間隔）と注記ラベル。
/// </summary>
public sealed class UmaRaceRecords
{
    public Chakudosu SamePlaceTrack;
    public Chakudosu SameTrackKyori;
    public Chakudosu SameDirection;
    public Chakudosu SameJoukenOrAbove;
    public Chakudosu SameKishu;

    /// <summary>前走からの日数。</summary>
    public int? DaysSinceLastRace;

    /// <summary>
    /// 注記ラベル。計算は<see cref="Build"/>にある。
    /// </summary>
    public List<string> Labels = [];

    public bool IsIntervalWarning =>
        DaysSinceLastRace is {} d && Warning.OfDaysSinceLastRace(d);

    public static UmaRaceRecords Build(RaceUma current)
    {
        var rec = new UmaRaceRecords();
        var race = current.Race;
        // A null PastRaces is treated as no history.
        var past = current.PastRaces ?? [];
        // When the race is null the record keeps default tallies, null days and no labels.
        if (race is null) return rec;

        var stats = TrackPerformanceCalculator.Aggregate(past, race, null);
        rec.SamePlaceTrack = Of(stats["same_place_same_track"]);
        rec.SameJoukenOrAbove = Of(stats["same_jouken"]);

        // Only past runs that pass CountsInChakudosu feed the three direct tallies below.
        var counted = past.Where(p => p.Chakujun.CountsInChakudosu).ToList();
        // Matches on surface type and distance; if the current race has no distance, this tally is
        // empty.
        rec.SameTrackKyori = Count(counted.Where(p => p.Race is not null && race.Kyori.HasValue
                                            && p.Race.Track.TypeCode == race.Track.TypeCode
                                            && p.Race.Kyori.ToI == race.Kyori.ToI));
        // Only past runs at places where IsJra holds are compared by direction.
        rec.SameDirection = Count(counted.Where(p => p.Race is not null && p.RaceCode!.Place.IsJra
                                            && p.Race.Track.Direction == race.Track.Direction));
        // Past runs with an empty rider code are excluded before comparing with the current rider.
        rec.SameKishu = Count(counted.Where(p => p.KishuCode is not "" && p.KishuCode == current.KishuCode));

        // The gap runs from the last run found in the past list up to the current race date.
        rec.DaysSinceLastRace = PreviousRace.DaysSince(PreviousRace.FindLastRan(past), race.RaceCode!.RaceDate);

        rec.Labels = BuildLabels(current, past, IsFirstKishu(current, past));
        return rec;
    }

    /// <summary>
    /// 着度数に数える過去走に、今走と同じ騎手がいないかどうか。
    /// </summary>
    public static bool IsFirstKishu(RaceUma current, IReadOnlyList<RaceUma> past) =>
        current.KishuCode is not ""
        && !past.Any(p => p.Chakujun.CountsInChakudosu && p.KishuCode == current.KishuCode);

    private static List<string> BuildLabels(RaceUma current, List<RaceUma> past, bool firstKishu)
    {
        var list = new List<string>();

        var cb = current.Blinker;
        // Checked in order, so only one blinker label is added: worn now but in no past run; worn
        // now but not in past[0]; or not worn now but worn in past[0]. Here past[0] serves as the
        // previous run.
        if (cb.IsBlinker && !past.Any(p => p.Blinker.IsBlinker))
            list.Add("ブリンカー初装着");
        else if (cb.IsBlinker && past.Count > 0 && !past[0].Blinker.IsBlinker)
            list.Add("ブリンカー新装着");
        else if (!cb.IsBlinker && past.Count > 0 && past[0].Blinker.IsBlinker)
            list.Add("ブリンカー除去");

        if (current.Derived?.ChokyoshiChanged == 1)
            list.Add("転厩初戦");

        // Keeps the index of each past run flagged Deokure, so recency can be checked below.
        var start = past
            .Select((p, i) => (i, tag: p.CommentFlags?.Deokure ?? false))
            .Where(x => x.tag).ToList();
        int jraCount = past.Count(p => p.RaceCode!.Place.IsJra);
        // Needs three or more flags, at least one among the first five entries, and a nonzero JRA
        // count to divide by. For example, 3 flags over 10 JRA runs gives 出遅れ癖（3回 / 30%）.
        if (start.Count >= 3 && start.Any(x => x.i < 5) && jraCount > 0)
            list.Add($"出遅れ癖（{start.Count}回 / {(double)start.Count / jraCount * 100:0}%）");

        if (past.Count > 0 && past[0].CommentFlags is { } f
            && (f.StartDisadvantage || f.Disadvantage))
            list.Add("前走不利あり");

        // Compares the sex code with that of past[0] only, not with older runs.
        if (past.Count > 0 && RaceUmaDerivedCalculator.IsSexChanged(current.Sex.Code, past[0].Sex.Code))
            list.Add("去勢明け");

        if (firstKishu)
            list.Add("騎手初騎乗");

        // The derived flags are compared with 1, so a null Derived adds none of these labels.
        if (current.Derived?.IsFirstPlace == 1)
            list.Add("初競馬場");
        if (current.Derived?.IsFirstKyoriOnTrack == 1)
            list.Add("初距離");

        if (current.Derived?.HinbaOnlyToMixed == 1) list.Add("牝馬限定→混合");
        if (current.Derived?.MixedToHinbaOnly == 1) list.Add("混合→牝馬限定");

        return list;
    }

    /// <summary>
    /// Null counts become 0 before the tally is built.
    /// </summary>
    private static Chakudosu Of(AnalyticsStats s) =>
        Chakudosu.Of(s.Chaku1 ?? 0, s.Chaku2 ?? 0, s.Chaku3 ?? 0, s.Chakugai ?? 0);

    /// <summary>
    /// Tallies each run by its finishing position as an integer, then copies the four counts into a
    /// Chakudosu.
    /// </summary>
    private static Chakudosu Count(IEnumerable<RaceUma> races)
    {
        var c = ChakuCount.Of(races.Select(p => p.Chakujun.ToI));
        return Chakudosu.Of(c.Chaku1, c.Chaku2, c.Chaku3, c.Chakugai);
    }
}
