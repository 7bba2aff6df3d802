using System.Text;
using JvMlKeiba.Domain;
using JvMlKeiba.Dto;
using JvMlKeiba.Services;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>
/// 一括出力。指定日の全レースを、出力先フォルダへ種別ごとに1レースずつ書き出す。
/// </summary>
internal static class RaceBulkExport
{
    public enum Kind
    {
        Shinbun,
        ShinbunTate,
        Excel,
        Csv,
        Json,
    }

    /// <summary>指定日のレースを場・R番順で（中止レースを除く）。</summary>
    private static List<RaceCode> RacesOf(FormMain main, string date)
    {
        // Place codes are compared ordinally, then races are ordered by number within each place.
        return main.Services.Race.GetByRaceDate(date, true)
            .Where(r => !r.DataKubun.IsCancelled)
            .OrderBy(r => r.RaceCode.Place.Code, StringComparer.Ordinal)
            .ThenBy(r => r.RaceCode.RaceNumber)
            .Select(r => r.RaceCode)
            .ToList();
    }

    /// <summary>
    /// 一括出力を始める（確認はしない）。
    /// </summary>
    public static void Run(FormMain main, IWin32Window owner, string date, Kind kind, string? tab = null)
    {
        var races = RacesOf(main, date);
        // With no races the method stops here, before the output folder is touched.
        if (races.Count == 0)
        {
            MessageBox.Show(owner, "この日のレースがありません。", "一括出力", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        SaveFiles(main, owner, races, kind, tab);
    }

    /// <summary>出力先のフォルダを用意してから、1レースずつ書き出す（出力先を作れないときはここで終わる）。</summary>
    private static void SaveFiles(FormMain main, IWin32Window owner, List<RaceCode> races, Kind kind, string? tab)
    {
        // A null result means the folder could not be created. In that case nothing is written and
        // no progress is shown.
        var dir = AppConfig.Instance.EnsureOutputRoot();
        if (dir == null)
        {
            MessageBox.Show(owner, "出力先のフォルダを作成できませんでした。\n" + AppConfig.Instance.OutputRoot, "一括出力", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var label = kind switch
        {
            Kind.Shinbun => "競馬新聞（PDF）",
            Kind.ShinbunTate => "競馬新聞・縦書き（PDF）",
            Kind.Excel => "Excel（全タブ）",
            Kind.Csv => $"CSV（{tab}）",
            _ => "JSON",
        };

        // These are filled inside the progress callback and read afterwards to build the summary.
        var written = 0;
        var cancelled = false;
        var errors = new List<string>();
        main.RunWithProgress($"{label}の一括出力", (report, isCancelled) =>
        {
            for (var i = 0; i < races.Count; i++)
            {
                // Cancellation is checked only between races, so a race already being written is
                // finished first.
                if (isCancelled()) { cancelled = true; break; }
                var raceCode = races[i];
                report($"{raceCode.ToDisplay()} を出力しています（{i + 1}/{races.Count}）", i, races.Count);
                // Only I/O and access errors are caught per race, and the loop moves on to the
                // next race. Any other exception leaves the loop.
                try
                {
                    if (WriteOne(main, dir, raceCode, kind, tab))
                        written++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    errors.Add($"{raceCode.ToDisplay()}: {ex.Message}");
                }
                report($"{raceCode.ToDisplay()} を出力しました（{i + 1}/{races.Count}）", i + 1, races.Count);
            }
        });

        var summary = $"{dir} に{label}を {written} レースぶん保存しました" +
                      (cancelled ? "（途中で中止しました）" : "") +
                      ((kind == Kind.Shinbun || kind == Kind.ShinbunTate) ? "（PDF は少し遅れてできます）" : "");
        main.SetStatus(summary);
        // The dialog lists at most the first 10 failures, although the summary count covers the
        // whole run.
        if (errors.Count > 0)
            MessageBox.Show(owner, summary + "\n\n保存できなかったレース（Excel などで開いたままなら閉じてください）:\n" + string.Join("\n", errors.Take(10)), "一括出力", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// 指定日の全レースを、PDF（横・縦）・Excel・JSON と CSV（サマリー）で書き出す。書いたファイル数を返す。
    /// </summary>
    internal static int RunForShot(FormMain main, string date, string dir)
    {
        // This path has no message boxes, no cancellation and no per-race error catching. Any
        // exception reaches the caller, and dir is used as given.
        var races = RacesOf(main, date);
        var written = 0;
        foreach (var kind in new[] { Kind.Shinbun, Kind.ShinbunTate, Kind.Excel, Kind.Json })
        {
            foreach (var raceCode in races)
            {
                if (WriteOne(main, dir, raceCode, kind, null)) written++;
            }
        }
        // CSV はテーブルごとに出すので、サマリーのタブだけ出す
        foreach (var raceCode in races)
        {
            if (WriteOne(main, dir, raceCode, Kind.Csv, "サマリー")) written++;
        }
        return written;
    }

    /// <summary>
    /// 1レースを書く（該当データがなければ false）。
    /// </summary>
    private static bool WriteOne(FormMain main, string dir, RaceCode raceCode, Kind kind, string? tab)
    {
        if (kind is Kind.Excel or Kind.Csv)
        {
            // Excel passes a null tab to get every table. CSV passes the chosen tab and saves only
            // the first table returned.
            var (tables, names, fileName) = FormEntries.BuildExport(main, raceCode, kind == Kind.Excel ? null : tab);
            // A race with no tables counts as skipped, not as an error.
            if (tables.Count == 0) return false;
            if (kind == Kind.Excel)
                TableExport.SaveExcel(Path.Combine(dir, fileName + ".xlsx"), names, tables);
            else
                TableExport.SaveCsv(Path.Combine(dir, fileName + ".csv"), names, tables[0]);
            return true;
        }

        var denma = BuildDenma(main, raceCode);
        if (denma.RaceUmaList.Count == 0) return false;

        if (kind is Kind.Shinbun or Kind.ShinbunTate)
        {
            var name = $"{(kind == Kind.ShinbunTate ? "競馬新聞_縦" : "競馬新聞")}_{raceCode.RaceDate}_{raceCode.ToDisplay()}.pdf";
            // Printer failures are rewrapped as IOException so SaveFiles records them against this
            // race instead of aborting the run.
            try
            {
                if (kind == Kind.ShinbunTate)
                    ShinbunTatePrinter.SavePdf(denma, Path.Combine(dir, name));
                else
                    ShinbunPrinter.SavePdf(denma, Path.Combine(dir, name));
            }
            catch (InvalidOperationException ex) { throw new IOException(ex.Message, ex); }
        }
        else
        {
            var name = FileNames.Safe("出馬表_" + raceCode.RaceDate + "_" + raceCode.ToDisplay());
            var text = main.Services.DenmaText.BuildJson(denma);
            var path = Path.Combine(dir, name + ".json");
            // This writes UTF-8 without a byte order mark.
            File.WriteAllText(path, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        return true;
    }

    /// <summary>
    /// 1レースの出馬表を組み立て、予想と印を付ける。
    /// </summary>
    private static Denma BuildDenma(FormMain main, RaceCode raceCode)
    {
        // Predictions and marks are added to the Denma before any output reads it.
        var denma = main.Services.Denma.Build(raceCode);
        main.Services.Prediction.Predict(denma);
        main.Services.UmaMark.ApplyTo(raceCode, denma.RaceUmaList);
        return denma;
    }
}
