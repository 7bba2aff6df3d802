/*
 * Entry point for a backtest worker process, used when args[0] is Command. It builds each race
 * code listed in args[3] with the keys in args[5], using data folder args[1] and model generation
 * args[2] ("-" for none). It writes the races to args[4] and prints progress lines. It returns 2
 * for wrong arguments, 1 on any exception and 0 on success.
 */
using System.Text;
using JvMlKeiba.Domain;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

/// <summary>
/// 予想ロジックのバックテストを別プロセスで走らせる側。
/// 渡されたレースを1件ずつ組み立てて出力ファイルに書き、進み具合を標準出力に出す。
/// </summary>
public static class YosouBacktestWorker
{
    public const string Command = "--yosou-backtest";

    public static bool IsRequested(string[] args) => args.Length != 0 && args[0] == Command;

    public static int Run(string[] args)
    {
        // UTF-8 without a byte-order mark, so no extra bytes come before the first progress line.
        Console.OutputEncoding = new UTF8Encoding(false);
        if (args.Length != 6)
        {
            Console.Error.WriteLine("使用方法: --yosou-backtest <保存先> <世代|-> <レースコードのファイル> <出力ファイル> <項目のファイル>");
            return 2;
        }

        try
        {
            using var store = new JvDataStore(args[1], true);
            using var computed = new ComputedStore(args[1], true);
            var services = AppServices.Create(store, computed, null);
            services.ModelLocation.Use(args[2] == "-" ? "" : args[2]);

            var raceCodes = File.ReadAllLines(args[3]).Where(l => l.Trim() != "").ToList();
            var keys = File.ReadAllLines(args[5]).Where(l => l.Trim() != "").Select(l => l.Trim()).ToList();

            // Output goes to a temporary file first, so args[4] appears only once it is complete.
            var tmp = args[4] + ".tmp";
            using (var writer = new StreamWriter(tmp, false, new UTF8Encoding(false)))
            {
                for (var i = 0; i < raceCodes.Count; i++)
                {
                    var race = services.YosouBacktest.BuildRace(new RaceCode(raceCodes[i].Trim()), keys);
                    if (race is not null) YosouBacktestFile.Write(writer, race);
                    // Progress is reported even for races that could not be built, so the counts
                    // stay in step with the input lines.
                    Console.Out.WriteLine(BacktestWorkerProgress.FormatRace(i + 1));
                }
            }
            File.Move(tmp, args[4], overwrite: true);
            Console.Out.WriteLine(BacktestWorkerProgress.FormatDone(raceCodes.Count));
            Console.Out.Flush();
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.ToString());
            return 1;
        }
    }
}
