/*
 * Runs each model in the catalog over the entries that have features and stores a raw score per
 * model name in each entry's Predictions. Features are flattened once into name-to-value
 * dictionaries. Each stage-1 model's scores are summarized within the race, written back into the
 * entry features and recopied into those dictionaries, so later stage-1 models and the stage-2
 * models read them. Metrics are then computed per model from the stored scores.
 */
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Features;
using JvMlKeiba.Ml.Stage1;

namespace JvMlKeiba.Domain.Ml;

/// <summary>
/// 予想画面の推論本体。
/// </summary>
public static class RacePredictor
{
    /// <summary>名前でそのモデル一式の推論を省く。</summary>
    public static readonly ISet<string> Unsupported = new HashSet<string> { "stable_comment" };

    public static void Predict(ModelCatalog catalog, Race race, IReadOnlyList<RaceUma> entries)
    {
        // Returns before anything is cleared, so predictions from an earlier call stay on the
        // entries.
        if (race == null) return;

        foreach (var e in entries) e.Predictions = null;
        // Entries without features keep Predictions null from the loop above and are never scored.
        var active = entries.Where(r => r.Features != null).ToList();
        if (active.Count == 0) return;
        foreach (var u in active) u.Predictions = new Dictionary<string, ModelPrediction>();

        var flats = active.Select(r => r.Features!.Flatten()).ToArray();

        // ステージ1 の出力をレース内集計して特徴量に戻し、ステージ2 の入力にする。
        foreach (var m in catalog.OfStage(1).Where(m => !Unsupported.Contains(m.Name)))
        {
            var preds = Run(m, race, active, flats);
            Inject(m.Name, preds, active);
            // Recopying after every model lets the next model read this one's outputs; without it
            // flats would keep the values from before stage 1.
            for (var i = 0; i < active.Count; i++) active[i].Features!.CopyStage1To(flats[i]);
        }

        foreach (var m in catalog.OfStage(2)) Run(m, race, active, flats);

        foreach (var m in catalog.Models.Where(m => !Unsupported.Contains(m.Name)))
            ModelPrediction.CalculateMetrics(m.Name, m.Kind == "classifier", active);
    }

    private static double[] Run(ModelEntry m, Race race, IReadOnlyList<RaceUma> rows, Dictionary<string, double?>[] flats)
    {
        var model = m.For(race.Track);
        var x = new double[model.FeatureNames.Count];
        var preds = new double[rows.Count];
        for (var i = 0; i < rows.Count; i++)
        {
            var flat = flats[i];
            for (var f = 0; f < x.Length; f++)
                x[f] = flat.TryGetValue(model.FeatureNames[f], out var v) && v.HasValue ? v.Value : double.NaN;
            preds[i] = model.Predict(x);
            rows[i].Predictions![m.Name] = new ModelPrediction { Raw = preds[i] };
        }
        return preds;
    }

    private static void Inject(string name, double[] preds, IReadOnlyList<RaceUma> rows)
    {
        var agg = IntraRaceAggregation.Compute(preds.Select(p => (double?)p).ToList());
        for (var i = 0; i < rows.Count; i++)
        {
            var f = rows[i].Features!;
            f.SetStage1(name, "probability", preds[i]);
            f.SetStage1(name, "rank", agg.Ranks[i]);
            f.SetStage1(name, "hensachi", agg.Hensachi[i]);
            f.SetStage1(name, "max_diff", agg.MaxDiff[i]);
            // Counts and ratios describe the whole race, so every row gets the same value.
            f.SetStage1(name, "hensachi_over_70_count", agg.HensachiOver70Count);
            f.SetStage1(name, "hensachi_over_70_ratio", agg.HensachiOver70Ratio);
            f.SetStage1(name, "hensachi_over_60_count", agg.HensachiOver60Count);
            f.SetStage1(name, "hensachi_over_60_ratio", agg.HensachiOver60Ratio);
        }
    }
}
