/*
 * Fills ability-estimate features for each runner of one race. For each RiKind, the private
 * Calculate gathers per-runner values: known ability, expected value, last-race value, the maximum
 * over the last three races, aptitude, and ability plus aptitude. It ranks each list across
 * runners with RankedValue.RankDescending and writes the results by index into features, which
 * must line up with rows. The public Calculate then adds race-level values: predicted pace, the
 * predicted first-half 3f difference, member level, and this race's ability minus the previous
 * race's member ability.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Ri;

namespace JvMlKeiba.Domain.Features;

/// <summary>
/// 能力推定値の集約特徴量を計算する。
///
/// 状態は **そのレース直前** のものを使う。状態を持たない馬は値を設定しない (null のまま)。
/// 系列特徴量は出走馬間 Rank (RankedValue) にして渡す。
/// </summary>
public static class RiFeatureCalculator
{
    /// <summary>
    /// Yields the per-kind keys for every kind in RiKinds.All, then the race-level keys set by the
    /// public Calculate.
    /// </summary>
    public static IEnumerable<string> Names() =>
        RiKinds.All.SelectMany(Names).Concat(new[] { "predicted_rpci", "predicted_rpci_diff", "predicted_zenhan3f_diff", "race_level_member", "race_ability_vs_last1race_race_ability_diff" });

    public static IEnumerable<string> Names(RiKind kind)
    {
        var key = RiKinds.Key(kind);
        return RaceUmaFeatures.RankedKeys(key + "_ability")
            .Concat(RaceUmaFeatures.RankedKeys(key + "_expected"))
            .Concat(new[] { key + "_ability_sd", key + "_runs" })
            .Concat(RaceUmaFeatures.RankedKeys("last1race_" + key))
            .Concat(RaceUmaFeatures.RankedKeys("last3race_" + key + "_max"))
            .Concat(RaceUmaFeatures.RankedKeys(key + "_aptitude"))
            .Concat(RaceUmaFeatures.RankedKeys(key + "_ability_apt"));
    }

    public static void Calculate(IReadOnlyList<RaceUma> rows, Race race, IReadOnlyList<RaceUmaFeatures> features)
    {
        foreach (var kind in RiKinds.All) Calculate(rows, features, kind);
        // A null race skips every race-level feature, but the per-kind features are still set
        // because they do not use race.
        if (race?.PredictedPace is { } p)
            foreach (var f in features)
            {
                f.Set("predicted_rpci", p.Rpci);
                f.Set("predicted_rpci_diff", p.Diff);
            }
        if (race?.PredictedZenhan3f is { } z)
            foreach (var f in features)
                f.Set("predicted_zenhan3f_diff", z.Diff);

        if (race?.PreRaceMemberLevel is { } memberLevel)
            foreach (var f in features)
                f.Set("race_level_member",  memberLevel);

        // この日の race_ability
        if (race?.PreRaceAbility is { } raceAbility)
            for (var i = 0; i < rows.Count; i++)
            {
                // Index 0 of PastRaces is the race used for the last1race features. A runner with
                // no past races, or with no member ability for that race, keeps this feature
                // unset.
                var last = rows[i].PastRaces;
                // For example, a raceAbility of 52.0 and a last1Ability of 48.5 give 3.5.
                if (last is { Count: > 0 } && last[0].Race?.Level?.MemberAbility is { } last1Ability)
                    features[i].Set("race_ability_vs_last1race_race_ability_diff", raceAbility - last1Ability);
            }
    }

    private static void Calculate(IReadOnlyList<RaceUma> rows, IReadOnlyList<RaceUmaFeatures> features,
        RiKind kind)
    {
        var key = RiKinds.Key(kind);
        // Every list is built from all runners in row order, so index i means the same runner in
        // rows, features and each ranking.
        var ability = RankedValue.RankDescending(rows.Select(r => RiState.KnownAbility(r.PreRaceOf(kind))).ToList());
        var expected = RankedValue.RankDescending(rows.Select(r => r.ExpectedOf(kind).Item1).ToList());
        var last1 = RankedValue.RankDescending(rows.Select(r =>
            r.PastRaces is { Count: > 0 } p ? p[0].RiOf(kind)?.Ri : null).ToList());
        // The aptitude values are also kept unranked so they can be added to ability when building
        // adjusted.
        var apt = rows.Select(r => RiAptitude.Of(r, kind)).ToList();
        var aptRank = RankedValue.RankDescending(apt);
        var adjusted = RankedValue.RankDescending(rows.Select((r, i) =>
        {
            var c = RiState.KnownAbility(r.PreRaceOf(kind));
            // Missing aptitude counts as 0, so an ability of 60 with no aptitude gives 60. Missing
            // ability gives null whatever the aptitude.
            return c is { } cc ? cc + (apt[i] ?? 0) : (double?)null;
        }).ToList());
        var past3Max = RankedValue.RankDescending(rows.Select(r =>
        {
            // A null PastRaces is handled as a runner with no past races.
            var runs = r.PastRaces ?? new List<RaceUma>();
            var pastRi = runs.Take(3).Select(p => p.RiOf(kind)).Where(v => v != null)
                .Select(v => v!.Ri).ToList();
            // The first three past races are used, skipping those with no value for this kind. For
            // example, values 55, none and 58 give 58, and no values at all give null.
            return pastRi.Count > 0 ? pastRi.Max() : (double?)null;
        }).ToList());

        for (var i = 0; i < rows.Count; i++)
        {
            var st = rows[i].PreRaceOf(kind);
            // Ability, expected, sd and runs are written only when the runner has a pre-race
            // state. The past-race and aptitude rankings below are written for every runner.
            if (st is { } s)
            {
                features[i].Set(key + "_ability", ability[i]);
                features[i].Set(key + "_expected", expected[i]);
                features[i].Set(key + "_ability_sd", s.Sd);
                features[i].Set(key + "_runs", s.Runs);
            }
            features[i].Set("last1race_" + key, last1[i]);
            features[i].Set("last3race_" + key + "_max", past3Max[i]);
            features[i].Set(key + "_aptitude", aptRank[i]);
            features[i].Set(key + "_ability_apt", adjusted[i]);
        }
    }
}
