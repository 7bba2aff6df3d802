/*
 * Saves one or more tables to Excel or CSV through a save dialog. The grid overload turns each
 * grid into a Table with its fixed rows as header rows. The Table overload drops tables holding
 * only header rows and reports when none remain. The private overload asks for a path and reports
 * it on success.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Services;
using static JvMlKeiba.Services.TableExport;

namespace JvMlKeiba.App;

/// <summary>表を Excel / CSV に保存する。
/// <see cref="OddsGrid.ToRows"/> でそのまま表にし、固定行（<see cref="OddsGrid.FixedRows"/> 行）は見出し行として扱う。</summary>
internal static class GridExport
{
    /// <summary>グリッドの表を保存する。見出し行だけの表は載せず、載せる表がなければ保存しない。</summary>
    public static void Save(Form owner, FormMain main, bool excel, string title,
        IReadOnlyList<string> condition, string fileName, params (string Name, OddsGrid Grid)[] grids)
        => Save(owner, main, excel, title, condition, fileName,
            grids.Select(g => new Table(g.Name, g.Grid.ToRows(), g.Grid.FixedRows)).ToArray());

    /// <summary>値が最初から分かっている表を保存するときはこちら。
    /// 見出し行は表ごとに <see cref="Table.HeaderRows"/> に持つ。見出し行だけの表は載せない。</summary>
    public static void Save(Form owner, FormMain main, bool excel, string title,
        IReadOnlyList<string> condition, string fileName, params Table[] tables)
    {
        // Keeps a table only if it has a body row, e.g. one header row and one row total is
        // dropped.
        var all = tables.Where(t => t.Rows.Count > t.HeaderRows).ToList();
        if (all.Count == 0)
        {
            main.SetStatus("出力する表がありません");
            return;
        }
        Save(owner, main, excel, title, condition, fileName, all);
    }

    private static void Save(Form owner, FormMain main, bool excel, string title,
        IReadOnlyList<string> condition, string fileName, List<Table> tables)
    {
        var name = FileNames.Safe(fileName);
        var path = excel
            ? ExcelSave.Run(owner, title + "を保存", name + ".xlsx", f => TableExport.SaveExcel(f, condition, tables))
            : OutputFileSave.Run(owner, title + "を保存", "CSV (*.csv)|*.csv", "Excel", name + ".csv", f => TableExport.SaveCsv(f, condition, tables[0]), null);

        // Nothing is reported when no path comes back.
        if (path != null)
        {
            main.SetStatus(path + " に保存しました");
        }
    }
}
