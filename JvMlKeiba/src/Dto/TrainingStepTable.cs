/*
 * Keeps one row per planned training step and updates the rows from the trainer's events. Plan
 * rebuilds the rows, Start marks a step as running, Iteration updates its tree count, Result
 * stores its final figures, and Finish closes any step still running. Step numbers are 1-based row
 * positions, and numbers outside the rows are ignored. The first time passed to Plan or Start
 * becomes StartedAt.
 */
using JvMlKeiba.Ml.Training;

namespace JvMlKeiba.Dto;
/// <summary>
/// 学習ウィンドウの工程一覧。計画・開始・進捗・結果を受けて各行を更新し、基準モデルとの指標の差を出す。
/// </summary>
public sealed class TrainingStepTable
{
    readonly ModelGeneration? _baseline;

    public DateTime? StartedAt
    {
        get;
        private set;
    }

    public List<TrainingStepRow> Rows {get;} = [];

    /// <summary>基準モデルと比べる指標名。ランキングは NDCG@3、ほかは AUC。</summary>
    public static string ScoreKey(bool ranker) => ranker ? "ndcg@3" : "auc";

    public TrainingStepTable(ModelGeneration? baseline) => _baseline = baseline;

    /// <summary>現行の世代が同じ年の分割で学習されていれば基準モデルとして返す。バンドル版は除く。</summary>
    public static ModelGeneration? BaselineOf(IEnumerable<ModelGeneration> generations, TrainingJob job)
    {
        var current = generations.FirstOrDefault(g => g.IsCurrent);
        // No baseline is returned when there is no current generation, when it has no job, or when
        // it is bundled. Otherwise all four years must match.
        if (current?.Job is not {} cj || current.IsBundled) return null;
        return cj.TrainFromYear == job.TrainFromYear && cj.TrainToYear == job.TrainToYear
            && cj.ValidYear == job.ValidYear && cj.TestYear == job.TestYear ? current : null;
    }

    /// <summary>基準モデルがあるか。</summary>
    public bool HasBaseline => _baseline is not null;
    public string BaselineName => _baseline?.Name ?? "";

    public void Plan(IReadOnlyList<TrainingStepInfo> steps, DateTime now)
    {
        Rows.Clear();
        for (var n = 0; n < steps.Count; n++) Rows.Add(new TrainingStepRow {Number = n + 1, Info = steps[n]});
        // ??= keeps the first time, so replanning does not reset the overall clock.
        StartedAt ??= now;
    }

    public void Start(int step, DateTime now)
    {
        StartedAt ??= now;
        // 始められた工程のほかに動いている工程は終わったものとして閉じる。
        foreach (var r in Rows.Where(r => r.State == TrainingStepState.Running && r.Number != step)) Complete(r, now);
        var row = Row(step);
        if (row is null) return;
        row.State = TrainingStepState.Running;
        row.StartedAt = now;
        // Model steps restart the tree count at 0 so that progress can show. Other steps have no
        // count.
        row.Trees = row.IsModelStep ? 0 : null;
    }

    public void Iteration(int trees)
    {
        var running = Rows.FirstOrDefault(r => r.State == TrainingStepState.Running);
        if (running is not null && running.IsModelStep) running.Trees = trees;
    }

    public void Result(TrainingStepResult result, DateTime now)
    {
        var row = Row(result.Step);
        if (row is null) return;
        row.State = TrainingStepState.Done;
        row.Trees = result.Trees;
        row.Seconds = result.Seconds;
        row.TrainRows = result.TrainRows;
        row.TestRows = result.TestRows;
        row.Test = result.Test;
        // The baseline is looked up by model, track and the same metric key. Diff is set only when
        // both scores exist, so 0.712 against 0.705 gives 0.007.
        row.BaselineScore = _baseline?.Metric(result.Model, result.Track, ScoreKey(row.IsRanker));
        if (result.Test.TryGetValue(ScoreKey(row.IsRanker), out var score))
        {
            row.Score = score;
            if (row.BaselineScore is {} b) row.Diff = score - b;
        }
    }

    public void Finish(bool ok, DateTime now)
    {
        // A failed run leaves running steps unchanged.
        if (!ok) return;
        foreach (var r in Rows.Where(r => r.State == TrainingStepState.Running)) Complete(r, now);
    }

    /// <summary>動いている工程。</summary>
    public TrainingStepRow? Running => Rows.FirstOrDefault(r => r.State == TrainingStepState.Running);

    /// <summary>
    /// Step n maps to Rows[n - 1]. Zero, negative numbers and numbers past the end give null.
    /// </summary>
    TrainingStepRow? Row(int step) => step >= 1 && step <= Rows.Count ? Rows[step - 1] : null;

    /// <summary>秒を残したうえで工程を終えたと書く。</summary>
    static void Complete(TrainingStepRow row, DateTime now)
    {
        row.State = TrainingStepState.Done;
        // A time already measured by Result is kept, and only untimed rows take the clock
        // difference. A model step that never reported a tree goes from 0 back to null.
        if (row.Seconds is null && row.StartedAt is { } s) row.Seconds = (now - s).TotalSeconds;
        if (row.IsModelStep && row.Trees == 0) row.Trees = null;
    }

}
