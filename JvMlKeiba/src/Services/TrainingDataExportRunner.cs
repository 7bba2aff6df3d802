using System.Globalization;
using JvMlKeiba.Ml.Training;

namespace JvMlKeiba.Services;

/// <summary>
/// 学習用データの書き出しを、1単位（1年分）ごとに子プロセス（<see cref="TrainingDataExportWorker"/>）で並行に走らせる。
/// 子プロセスは一時ファイルに書いて、できあがってから置き換えるので、止めた単位の元のファイルは残る。
/// </summary>
public sealed class TrainingDataExportRunner(string program, string dataRoot)
{
    /// <summary>既定の並行数（コアの半分、1〜8）。</summary>
    public static int DefaultParallelism => Math.Clamp(Environment.ProcessorCount / 2, 1, 8);

    private sealed class Part(TrainingDataExportPart part)
    {
        public readonly TrainingDataExportPart Spec = part;
        public WorkerProcess? Worker;
        public volatile string? Day;
        public volatile int Races;
        public volatile int Rows;
        public bool Done;
    }

    public TrainingDataResult Run(IReadOnlyList<TrainingDataExportPart> parts, int parallelism, Action<string> progress, Func<bool> cancelled)
    {
        var all = parts.Select(p => new Part(p)).ToList();
        var pending = new Queue<Part>(all);
        var running = new List<Part>();
        var result = new TrainingDataResult();
        try
        {
            while (pending.Count > 0 || running.Count > 0)
            {
                if (cancelled())
                {
                    result.Cancelled = true;
                    break;
                }
                while (running.Count < Math.Max(1, parallelism) && pending.Count > 0)
                {
                    var part = pending.Dequeue();
                    part.Worker = new WorkerProcess(program,
                        [TrainingDataExportWorker.Command, dataRoot, part.Spec.From, part.Spec.To, part.Spec.File],
                        line =>
                        {
                            if (TrainingDataExportProgress.TryParseDay(line, out var day, out var races, out var rows))
                                (part.Day, part.Races, part.Rows) = (day, races, rows);
                            else if (TrainingDataExportProgress.TryParseDone(line, out races, out rows))
                                (part.Races, part.Rows) = (races, rows);
                        });
                    running.Add(part);
                }

                foreach (var part in running.Where(p => p.Worker!.HasExited).ToList())
                {
                    var code = part.Worker!.Wait();
                    if (code != 0)
                        throw new InvalidOperationException($"{part.Spec.Label}の学習データを作れませんでした（終了コード {code}）: {part.Worker.Error}");
                    part.Done = true;
                    result.RaceCount += part.Races;
                    result.RowCount += part.Rows;
                    running.Remove(part);
                    part.Worker.Dispose();
                }

                progress(Describe(all));
                if (running.Count > 0) Thread.Sleep(200);
            }
        }
        finally
        {
            foreach (var part in running)
            {
                part.Worker!.Kill();
                part.Worker.Wait();
                part.Worker.Dispose();
                try { File.Delete(part.Spec.File + ".tmp"); }
                catch (IOException) { }
            }
        }
        return result;
    }

    /// <summary>「済んだ数/全体」と、動いている単位ごとの進み具合。</summary>
    private static string Describe(List<Part> parts)
    {
        var done = parts.Count(p => p.Done);
        var busy = parts.Where(p => !p.Done && p.Worker != null)
            .Select(p => p.Day is { Length: 8 } d
                ? FormattableString.Invariant($"{p.Spec.Label} {d[..4]}/{d.Substring(4, 2)}/{d[6..]}まで {p.Races:#,0}レース")
                : $"{p.Spec.Label} 準備中");
        return FormattableString.Invariant($"学習データを作成しています（{done}/{parts.Count} 済み）: ") + string.Join("・", busy);
    }
}
