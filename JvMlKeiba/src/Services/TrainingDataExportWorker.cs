/*
 * Runs the training-data export in a child process: it checks the arguments, opens both stores at
 * the given path, exports the date range to the output file while printing one progress line per
 * day, then a done line, and reports by exit code: 0 success, 1 exception, 2 usage error.
 */
using System.Text;
using LightningDB;

namespace JvMlKeiba.Services;

/// <summary>学習用データ書き出し子プロセスの本体。進捗は標準出力に行で書く。</summary>
public static class TrainingDataExportWorker
{
    public const string Command = "--export-training";

    public static bool IsRequested(string[] args) => args.Length > 0 && args[0] == Command;

    public static int Run(string[] args)
    {
        // No byte-order mark, so the first line the parent reads begins with the progress prefix.
        Console.OutputEncoding = new UTF8Encoding(false);
        // Args: command, store path, two eight-character dates, output file.
        if (args.Length != 5 || args[2].Length != 8 || args[3].Length != 8)
        {
            Console.Error.WriteLine("使用方法: --export-training <保存先> <開始日 YYYYMMDD> <終了日 YYYYMMDD> <出力ファイル>");
            return 2;
        }
        try
        {
            using var store = new JvMlKeiba.Store.JvDataStore(args[1], true);
            using var computed = new JvMlKeiba.Store.ComputedStore(args[1], true);
            var result = AppServices.Create(store, computed)
                .TrainingData.ExportFile(args[2], args[3], args[4],
                    (date, races, rows) => Console.Out.WriteLine(TrainingDataExportProgress.FormatDay(date, races, rows)));
            Console.Out.WriteLine(TrainingDataExportProgress.FormatDone(result.RaceCount, result.RowCount));
            Console.Out.Flush();
            return 0;
        }
        catch (Exception ex)
        {
            // 例外の種別をそのまま出し、LMDB の例外なら状態コードを添える。
            var lmdb = ex is LightningException lx ? $"（LMDB の状態 {lx.StatusCode}）" : "";
            Console.Error.WriteLine($"{ex.GetType().Name}: {ex.Message}{lmdb}");
            Console.Error.WriteLine(ex.StackTrace);
            return 1;
        }
    }
}
