/*
 * Splits a list of race codes into chunks and runs each chunk in a worker process, with at most
 * the given number of workers running at once. Each chunk's codes are written to a temp file. The
 * method then polls every 100 ms: it reaps workers that have exited, passes their output file to
 * onFile, and reports progress. Progress is the sum of per-chunk counters that each worker raises
 * through its "@@race" lines. Temp files are deleted after each worker, and the finally block
 * kills and cleans any workers still running after a cancel or an exception.
 */
namespace JvMlKeiba.Services;

/// <summary>
/// バックテストのレースを小分けにして、ワーカー（このプログラムの2つ目のコピー）で並行に走らせる。
/// ワーカーの引数は「コマンド 保存先 世代|- レースコードのファイル 出力ファイル 追加の引数…」。
/// 出力ファイルは受け取り（<c>onFile</c>）も進み具合の表示も呼び出し側のスレッドで行う。
/// </summary>
public sealed class BacktestRunner(string program, string dataRoot, string command, IReadOnlyList<string> extraArgs)
{
    /// <summary>
    /// すべて走らせたら true、途中で止めたら false。ワーカーが失敗したら <see cref="InvalidOperationException"/>。
    /// </summary>
    /// <param name="parallelism">同時に動かすワーカーの数。</param>
    /// <param name="chunkCount">レースを分ける数（速いワーカーが次の分を取れるよう並行数より多く）。</param>
    public bool Run(
        IReadOnlyList<string> raceCodes,
        string generation,
        int parallelism,
        int chunkCount,
        Action<string> onFile,
        Action<int, int>? progress = null,
        Func<bool>? cancelled = null)
    {
        // Chunk size is the ceiling of count/chunkCount, and is at least 1. For example, 10 codes
        // with chunkCount 4 give size 3, which makes 4 chunks of 3, 3, 3 and 1. With no codes
        // there are no chunks, the loop never runs, and the method returns true.
        var size = Math.Max(1, (raceCodes.Count + Math.Max(1, chunkCount) - 1) / Math.Max(1, chunkCount));
        var chunks = Enumerable.Range(0, (raceCodes.Count + size - 1) / size)
            .Select(i => raceCodes.Skip(i * size).Take(size).ToList()).ToList();
        // done[i] is the number of finished races in chunk i. The worker's line callback writes
        // it, so the values are read and written with Volatile.
        var done = new int[chunks.Count];
        var pending = new Queue<int>(Enumerable.Range(0, chunks.Count));
        var running = new List<(int Index, WorkerProcess Worker, string Codes, string Output)>();
        // A Guid in the stem keeps the temp file names of separate runs apart.
        var stem = Path.Combine(Path.GetTempPath(), $"JvMlKeiba-backtest-{Guid.NewGuid():N}");
        try
        {
            while (pending.Count > 0 || running.Count > 0)
            {
                // Cancellation is checked once per polling pass. Returning here still goes through
                // the finally block, which kills the running workers.
                if (cancelled?.Invoke() == true) return false;
                while (running.Count < Math.Max(1, parallelism) && pending.Count > 0)
                {
                    var i = pending.Dequeue();
                    var codes = $"{stem}-{i}.txt";
                    var output = $"{stem}-{i}.out";
                    File.WriteAllLines(codes, chunks[i]);
                    // An empty generation is passed as "-" so that the positional arguments after
                    // it keep their places.
                    string[] args = [command, dataRoot, generation == "" ? "-" : generation, codes, output, .. extraArgs];
                    var worker = new WorkerProcess(program, args, line =>
                    {
                        // i is local to the inner loop, so each callback updates only its own
                        // chunk's counter.
                        if (BacktestWorkerProgress.TryParseRace(line, out var n)) Volatile.Write(ref done[i], n);
                    });
                    running.Add((i, worker, codes, output));
                }

                // ToList copies the exited workers first, because running is changed inside the
                // loop.
                foreach (var r in running.Where(r => r.Worker.HasExited).ToList())
                {
                    var code = r.Worker.Wait();
                    // A non-zero exit throws. The finally block then kills and cleans every other
                    // running worker.
                    if (code != 0)
                        throw new InvalidOperationException(
                            $"バックテストのワーカーが失敗しました（終了コード {code}）: {r.Worker.Error}");
                    if (File.Exists(r.Output)) onFile(r.Output);
                    // A chunk counts as fully done once its worker exits, even if its last
                    // progress line reported fewer races.
                    Volatile.Write(ref done[r.Index], chunks[r.Index].Count);
                    running.Remove(r);
                    // Clean deletes the output file, so onFile must have consumed it by the time
                    // it returns.
                    Clean(r.Worker, r.Codes, r.Output);
                }

                progress?.Invoke(Enumerable.Range(0, done.Length).Sum(i => Volatile.Read(ref done[i])), raceCodes.Count);
                if (running.Count > 0) Thread.Sleep(100);
            }
            return true;
        }
        finally
        {
            foreach (var r in running) Clean(r.Worker, r.Codes, r.Output);
        }
    }

    /// <summary>
    /// Kills and disposes the worker, then deletes its codes file, its output file and output +
    /// ".tmp". IOException on a delete is ignored so the other deletes still run.
    /// </summary>
    private static void Clean(WorkerProcess worker, string codes, string output)
    {
        worker.Kill();
        worker.Dispose();
        foreach (var f in new[] { codes, output, output + ".tmp" })
        {
            try { File.Delete(f); }
            catch (IOException) { }
        }
    }
}
